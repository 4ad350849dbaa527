/*
 * Tests installing and removing AI packages over HTTP. The sample upload is expected to land in
 * the AI model store under its package id and its rule's database file under the data store. Its
 * engine is expected to start and be announced once. Uploads that cannot be installed are refused
 * with specific messages. Replacing or removing a package that is already installed only leaves
 * TO_REPLACE.txt or TO_REMOVE.txt in its folder; a later InitializeDatabase completes a
 * replacement. Installed packages are expected to launch when a video input registers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ion.Framework;
using Ion.Framework.Core;
using Ion.Framework.Http;
using Ion.Services.Web;
using Xunit;

namespace Ion.Services.Analytics.Tests
{
  public class PackageTests : AgentTest
  {
    /// <summary>
    /// Resolved again on every read, so it reflects the environment of the current test.
    /// </summary>
    private static string Store
    {
      get { return EnvironmentInfo.GetPrivateDataStoreDirectory(SystemConstants.AiModelStore, true).FullName; }
    }

    /// <summary>
    /// The order of the ids matters, because the tests compare them with Assert.Equal against
    /// arrays.
    /// </summary>
    private static IEnumerable<string> Engines(AnalyticManagerService service)
    {
      return ((IAnalyticManager)service).AnalyticEngines.Select(x => x.UniqueId);
    }

    [Fact]
    public void AgentStartRegistersHttpServiceByName()
    {
      StartAnalytics("analytics");
      HttpAnalyticService http = StartHttp();

      Assert.Contains("addpackage", http.VTable.Keys);
      Assert.Contains("removepackage", http.VTable.Keys);
    }

    [Fact]
    public void AddPackageInstallsAndStartsItsEngine()
    {
      AnalyticManagerService service = StartAnalytics("analytics");
      HttpAnalyticService http = StartHttp();
      List<string> registered = new List<string>();
      // Records the "uniqueid" argument of each engine announced on the event bus, so the test can
      // check that the announcement happens exactly once.
      EventManager.GetInstance().Register(this, new EventSubscriberAttribute("Analytics/RegisterEngine", (s, t, e) => registered.Add(Convert.ToString(((EventManagerArgs)e)["uniqueid"]))));

      Request(http, "addpackage", IonRole.Administrator, "", Sample());

      Assert.Equal(new[] { "SAMPLE_ENGINE" }, Engines(service));
      Assert.Equal(new[] { "SAMPLE_ENGINE" }, registered);
      Assert.Equal("SAMPLE_RULE", ((IAnalyticVisonRule)service.GetAnalyticEngine("SAMPLE_ENGINE").AnalyticRules.Single()).UniqueId);
      // "SAMPLE" is the package id from the manifest; the dll goes to the store and the rule
      // database SampleRule.xml goes under the data store's database folder.
      Assert.True(File.Exists(Path.Combine(Store, "SAMPLE", "SampleAiPackage.dll")));
      Assert.True(File.Exists(Path.Combine(m_DataStore, "database", "SampleRule.xml")));
    }

    [Fact]
    public void AddPackageRefusesWhatCannotBeInstalled()
    {
      StartAnalytics("analytics");
      HttpAnalyticService http = StartHttp();

      // An Operator gets 403 Forbidden; the other uploads below use Administrator so that only the
      // package itself is at fault.
      Assert.Equal(HttpStatusCodes.ClientErrorForbidden,
        Assert.Throws<IonException>(() => Request(http, "addpackage", IonRole.Operator, "", Sample())).Status);
      Assert.Equal("Package uploaded is not a zip file",
        Assert.Throws<Exception>(() => Request(http, "addpackage", IonRole.Administrator, "", new HttpFile("sample.txt", new byte[1]))).Message);
      // An entry named "../evil.txt" would escape the extraction folder: the test expects the
      // whole upload refused and nothing written at the store root.
      Assert.Equal("Failed unzip ai package",
        Assert.Throws<Exception>(() => Request(http, "addpackage", IonRole.Administrator, "", Package("evil.zip", null, "../evil.txt"))).Message);
      Assert.False(File.Exists(Path.Combine(Store, "evil.txt")));
      // A package id of ".." makes the manifest invalid, and a manifest that names no engine gives
      // "Engine not found".
      Assert.Equal("Invalid manifest",
        Assert.Throws<Exception>(() => Request(http, "addpackage", IonRole.Administrator, "", Package("bad.zip", "<configuration><package id='..'/></configuration>"))).Message);
      Assert.Equal("Engine not found",
        Assert.Throws<Exception>(() => Request(http, "addpackage", IonRole.Administrator, "", Package("empty.zip", "<configuration><package id='EMPTY'/></configuration>"))).Message);
    }

    [Fact]
    public void ReplacingAnInstalledPackageIsFinishedAtNextStartUp()
    {
      AnalyticManagerService service = StartAnalytics("analytics");
      HttpAnalyticService http = StartHttp();
      // Installs SAMPLE directly first, so the upload below replaces a package that is already in
      // use.
      Assert.True(service.AddPackage(Sample().CopyTo(m_DataStore)));

      // The replacement also carries the test assembly. The test expects only a TO_REPLACE.txt
      // marker for now, with the new file not yet in SAMPLE.
      Request(http, "addpackage", IonRole.Administrator, "", Package("sample.zip", null, "SampleAiPackage.dll", "Ion.Services.Analytics.Tests.dll"));
      Assert.True(File.Exists(Path.Combine(Store, "SAMPLE", "TO_REPLACE.txt")));
      Assert.False(File.Exists(Path.Combine(Store, "SAMPLE", "Ion.Services.Analytics.Tests.dll")));
      // Turns the quoted id "SAMPLE" into "OTHER", giving a separate package whose folder must not
      // receive SAMPLE's pending files.
      string other = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "manifest.xml")).Replace("\"SAMPLE\"", "\"OTHER\"");
      Request(http, "addpackage", IonRole.Administrator, "", Package("other.zip", other, "SampleAiPackage.dll"));

      // A new service's InitializeDatabase stands for the next start-up; it should move the
      // pending dll into SAMPLE and clear the marker.
      Assert.True(new AnalyticManagerService().InitializeDatabase());
      Assert.True(File.Exists(Path.Combine(Store, "SAMPLE", "Ion.Services.Analytics.Tests.dll")));
      Assert.False(File.Exists(Path.Combine(Store, "SAMPLE", "TO_REPLACE.txt")));
      Assert.False(File.Exists(Path.Combine(Store, "OTHER", "Ion.Services.Analytics.Tests.dll")));
    }

    [Fact]
    public void RemovePackageStopsItsEngineAndMarksItsFolder()
    {
      AnalyticManagerService service = StartAnalytics("analytics");
      HttpAnalyticService http = StartHttp();
      Request(http, "addpackage", IonRole.Administrator, "", Sample());

      // The lower-case "sample" still finds the package installed as SAMPLE.
      Request(http, "removepackage", IonRole.Administrator, "id=sample");

      Assert.Empty(Engines(service));
      // The engine is expected to be gone at once while the folder is only marked.
      Assert.True(File.Exists(Path.Combine(Store, "SAMPLE", "TO_REMOVE.txt")));
    }

    [Fact]
    public void RemovePackageNeedsAdministratorAndAKnownId()
    {
      StartAnalytics("analytics");
      HttpAnalyticService http = StartHttp();

      // A Viewer is forbidden; a missing id and an unknown id give the codes E_MISSING_ID and
      // E_INVALID_PACKAGE.
      Assert.Equal(HttpStatusCodes.ClientErrorForbidden, Assert.Throws<IonException>(() => Request(http, "removepackage", IonRole.Viewer, "id=SAMPLE")).Status);
      Assert.Equal("E_MISSING_ID", Assert.Throws<IonException>(() => Request(http, "removepackage", IonRole.Administrator, "")).Message);
      Assert.Equal("E_INVALID_PACKAGE", Assert.Throws<IonException>(() => Request(http, "removepackage", IonRole.Administrator, "id=NONE")).Message);
    }

    [Fact]
    public void RegisteringVideoInputLaunchesInstalledPackagesOnce()
    {
      // Copies the sample into the store by hand before start-up, as if it had been installed on
      // an earlier run.
      Directory.CreateDirectory(Path.Combine(Store, "SAMPLE"));
      foreach (string file in new[] { "manifest.xml", "SampleAiPackage.dll" })
        File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(Store, "SAMPLE", file));
      AnalyticManagerService service = StartAnalytics("analytics,analytics.ai.package.management");

      // The same video source is registered twice; the expected list still has the video engine
      // and then SAMPLE_ENGINE, each only once.
      m_VideoInputs.RegisterVideoSources();
      m_VideoInputs.RegisterVideoSources();

      Assert.Equal(new[] { "vae_videoinput_1", "SAMPLE_ENGINE" }, Engines(service));
    }
  }
}
