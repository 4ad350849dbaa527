/*
 * Registers the analytic manager only when the 'analytics' feature is supported and
 * FeatureLicensed returns null, empty or whitespace for it; otherwise an empty list is registered.
 */
using System.Collections.Generic;
using Ion.Framework;
using Ion.Framework.Service;
using Ion.Framework.Logging;
using System.ComponentModel;
using Ion.Framework.Core;

namespace Ion.Services.Analytics
{
  [Description("Publish and register all analytic services")]
  [DisplayName("Analytics Services Providers")]
  [ServiceIdentifier("AnalyticServicesProviders")]
  [ServiceCategory("02D4E93E-7FE6-4cbd-A2E2-A20D134A2233")]
  [ServiceVersion("1.0")]
  public class ServiceProvider: BaseServiceProvider
  {
    public ServiceProvider() : base("AnalyticServicesProviders") { }

    public override void RegisterServices()
    {
      List<IService> serviceList = new List<IService>();
      ProductManager productManager = ProductManager.GetInstance();
      // GetValueOrDefault treats a null answer as unsupported.
      bool? isFeatureSupported = productManager.IsFeatureSupported("analytics");
      if (isFeatureSupported.GetValueOrDefault() && string.IsNullOrWhiteSpace(productManager.FeatureLicensed("analytics")))
        serviceList.Add(new AnalyticManagerService());
      RegisterServices(serviceList);
    }
  }
}
