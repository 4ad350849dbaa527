// Does the device agent's part for the analytics package: registers its services, starts them and
// announces the agent's start and a video input.
using System;
using Ion.Framework.Core;
using Ion.Framework.Service;
using Ion.Services.Analytics;
using Ion.Services.Video;

namespace Ion.Examples.Host
{
  public static class Program
  {
    public static void Main()
    {
      // The video input manager is created and registered by hand, before the provider registers
      // the rest, so it is part of the same service list that is initialized and shut down below.
      VideoInputManagerService videoInputs = new VideoInputManagerService(4, "videoinput_1");
      ServiceManager.GetInstance().RegisterService(videoInputs);
      new ServiceProvider().RegisterServices();
      foreach (IService service in ServiceManager.GetInstance().Services)
      {
        // Format arguments are evaluated left to right, so each service runs InitializeDatabase
        // before Initialize, one service at a time in list order.
        Console.WriteLine(String.Format("{0}: database {1}, initialized {2}", ServiceIdentifierAttribute.Of(service.GetType()),
          service.InitializeDatabase(), service.Initialize()));
      }

      ProductManager productManager = ProductManager.GetInstance();
      // A missing analytics service is reported as the licensing result when the feature is
      // supported, or as unsupported otherwise.
      if (ServiceManager.GetInstance().GetService("AnalyticManagerService") == null)
      {
        Console.WriteLine(String.Format("analytics was not registered: {0}", productManager.IsFeatureSupported("analytics") == true
          ? productManager.FeatureLicensed("analytics") : "feature 'analytics' is not supported (setting ION_FEATURES)"));
      }

      // Fired only after every registered service has been initialized, and before the video
      // sources are registered.
      EventManager.GetInstance().Fire(null, "System/PostOnAgentStarted", new EventManagerArgs("agent"));
      videoInputs.RegisterVideoSources();
      Console.WriteLine("agent started; video input videoinput_1 registered");

      // Shutdown runs in the same list order as initialization.
      foreach (IService service in ServiceManager.GetInstance().Services)
        service.Shutdown();
    }
  }
}
