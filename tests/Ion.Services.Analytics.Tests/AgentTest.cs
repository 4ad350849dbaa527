using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Ion.Framework.Core;
using Ion.Framework.Http;
using Ion.Framework.Service;
using Ion.Services.Analytics;
using Ion.Services.Core;
using Ion.Services.Video;
using Ion.Services.Web;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ion.Services.Analytics.Tests
{
  // Each test gets fresh framework singletons and its own data store, and registers services as the agent does.
  public abstract class AgentTest : IDisposable
  {
    /// <summary>
    /// A GUID in "N" format (32 hex digits, no hyphens) keeps each test instance's store apart
    /// under the temp folder; the constructor points ION_DATA_STORE here.
    /// </summary>
    protected readonly string m_DataStore = Path.Combine(Path.GetTempPath(), "ion-analytics-tests", Guid.NewGuid().ToString("N"));
    /// <summary>
    /// One input, "videoinput_1", with 4 ROIs, so its ROI paths run from videoinput_1.roi_1 to
    /// videoinput_1.roi_4.
    /// </summary>
    protected readonly VideoInputManagerService m_VideoInputs = new VideoInputManagerService(4, "videoinput_1");

    /// <summary>
    /// xUnit builds a new instance for each test, so this reset runs before every test and before
    /// any service is registered.
    /// </summary>
    protected AgentTest()
    {
      ServiceManager.Reset();
      EventManager.Reset();
      HealthCheckManager.Reset();
      HttpServicesManager.Reset();
      HttpEventManager.Reset();
      Environment.SetEnvironmentVariable("ION_DATA_STORE", m_DataStore);
      // These are only defaults: StartAnalytics overwrites ION_FEATURES with the feature list a
      // test asks for, and ION_EMULATOR "true" makes ConfigurationSettings.IsEmulator true.
      Environment.SetEnvironmentVariable("ION_FEATURES", "analytics");
      Environment.SetEnvironmentVariable("ION_EMULATOR", "true");
    }

    protected AnalyticManagerService StartAnalytics(string features)
    {
      // Features are set before the service is created and registered, so the service sees this
      // test's list rather than the default.
      Environment.SetEnvironmentVariable("ION_FEATURES", features);
      AnalyticManagerService service = new AnalyticManagerService();
      // Registering the video inputs too lets ServiceManager answer ROI paths, which the analytics
      // code and the Roi helper in VideoAnalyticsTests resolve through it.
      new Agent(m_VideoInputs, service).RegisterServices();
      Assert.True(service.InitializeDatabase());
      Assert.True(service.Initialize());
      return service;
    }

    protected HttpAnalyticService StartHttp()
    {
      // The HTTP service named "analytics" is expected to exist only after this agent-started
      // event; the cast throws if something else is registered under that name.
      EventManager.GetInstance().Fire(null, "System/PostOnAgentStarted", new EventManagerArgs("agent"));
      return (HttpAnalyticService)HttpServicesManager.GetInstance().GetHttpService("analytics");
    }

    // A .zip of the sample package's manifest (or the one given) and the named files of the sample's build.
    protected static HttpFile Package(string fileName, string manifest, params string[] entries)
    {
      MemoryStream stream = new MemoryStream();
      // leaveOpen is true so the stream outlives the archive; disposing the archive finishes the
      // zip before ToArray reads the bytes.
      using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
      {
        foreach (string entry in entries.Prepend("manifest.xml"))
        {
          string path = Path.Combine(AppContext.BaseDirectory, entry);
          // A file missing from the output folder becomes one zero byte. For example,
          // "../evil.txt" keeps that entry name but usually holds a single byte.
          byte[] content = entry == "manifest.xml" && manifest != null ? Encoding.UTF8.GetBytes(manifest) : File.Exists(path) ? File.ReadAllBytes(path) : new byte[1];
          using (Stream target = zip.CreateEntry(entry).Open())
            target.Write(content, 0, content.Length);
        }
      }
      return new HttpFile(fileName, stream.ToArray());
    }

    protected static HttpFile Sample()
    {
      return Package("sample.zip", null, "SampleAiPackage.dll");
    }

    /// <summary>
    /// Calls the handler stored under name directly; an unregistered name throws
    /// KeyNotFoundException. The context carries the uploaded files, and the request args carry the
    /// role and the query, such as "id=sample".
    /// </summary>
    protected static string Request(HttpAnalyticService http, string name, IonRole role, string query, params HttpFile[] files)
    {
      return http.VTable[name](new HttpContext(files), new HttpRequestArgs(role, query));
    }

    public void Dispose()
    {
      if (Directory.Exists(m_DataStore))
        Directory.Delete(m_DataStore, true);
    }

    /// <summary>
    /// A minimal provider named "agent" that hands the given services to the base class's
    /// registration, the way the real agent registers its own.
    /// </summary>
    private class Agent : BaseServiceProvider
    {
      private readonly List<IService> m_Services;

      public Agent(params IService[] services)
        : base("agent")
      {
        m_Services = new List<IService>(services);
      }

      public override void RegisterServices()
      {
        RegisterServices(m_Services);
      }
    }
  }
}
