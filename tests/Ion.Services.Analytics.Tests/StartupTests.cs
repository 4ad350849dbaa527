/*
 * Checks the analytics manager's start-up. ServiceProvider registers no AnalyticManagerService
 * with the default feature list or with an empty one. Initializing writes the service's
 * configuration database and completes package changes left pending in the AI model store. If the
 * data store cannot be used, InitializeDatabase returns false and the health check reports an
 * error with CRITICAL_DATABASE.
 */
using System;
using System.IO;
using Ion.Framework;
using Ion.Framework.Core;
using Ion.Services.Core;
using Xunit;

namespace Ion.Services.Analytics.Tests
{
  public class StartupTests : AgentTest
  {
    [Fact]
    public void ServiceProviderRegistersNoAnalyticsWithoutLicenceOrFeature()
    {
      // ION_FEATURES still holds "analytics" from the base constructor here; the second case
      // clears it.
      new ServiceProvider().RegisterServices();
      Assert.Null(ServiceManager.GetInstance().GetService("AnalyticManagerService"));

      Environment.SetEnvironmentVariable("ION_FEATURES", "");
      new ServiceProvider().RegisterServices();
      Assert.Null(ServiceManager.GetInstance().GetService("AnalyticManagerService"));
    }

    [Fact]
    public void StartUpCreatesDatabaseAndFinishesPendingPackageChanges()
    {
      string store = EnvironmentInfo.GetPrivateDataStoreDirectory(SystemConstants.AiModelStore, true).FullName;
      // Three pending cases. REPLACED.temp holds new contents for REPLACED, which carries a
      // TO_REPLACE.txt marker, and REMOVED carries TO_REMOVE.txt.
      Directory.CreateDirectory(Path.Combine(store, "REPLACED.temp"));
      File.WriteAllText(Path.Combine(store, "REPLACED.temp", "manifest.xml"), "new");
      Directory.CreateDirectory(Path.Combine(store, "REPLACED"));
      File.WriteAllText(Path.Combine(store, "REPLACED", "TO_REPLACE.txt"), "");
      Directory.CreateDirectory(Path.Combine(store, "REMOVED"));
      File.WriteAllText(Path.Combine(store, "REMOVED", "TO_REMOVE.txt"), "");

      AnalyticManagerService service = StartAnalytics("analytics");

      Assert.True(File.Exists(Path.Combine(m_DataStore, "database", "AnalyticManagerServiceConfiguration.xml")));
      // Expected: the temp folder's manifest moved into REPLACED, the marker and the temp folder
      // gone, and REMOVED deleted outright.
      Assert.Equal("new", File.ReadAllText(Path.Combine(store, "REPLACED", "manifest.xml")));
      Assert.False(File.Exists(Path.Combine(store, "REPLACED", "TO_REPLACE.txt")));
      Assert.False(Directory.Exists(Path.Combine(store, "REPLACED.temp")));
      Assert.False(Directory.Exists(Path.Combine(store, "REMOVED")));
      Assert.Equal(HealthCheckState.Ok, HealthCheckManager.GetInstance()["AnalyticManagerService"]);
      Assert.True(service.Validate());
      service.Shutdown();
    }

    [Fact]
    public void StartUpWithUnusableDataStoreReportsCriticalDatabase()
    {
      // The data store folder is created first so a plain file can be written into it.
      // ION_DATA_STORE then points at that file, where no directory can be created; Dispose still
      // removes both.
      Directory.CreateDirectory(m_DataStore);
      Environment.SetEnvironmentVariable("ION_DATA_STORE", Path.Combine(m_DataStore, "file"));
      File.WriteAllText(Path.Combine(m_DataStore, "file"), "");

      Assert.False(new AnalyticManagerService().InitializeDatabase());
      Assert.Equal(HealthCheckState.Error, HealthCheckManager.GetInstance()["AnalyticManagerService"]);
      Assert.Contains(HealthCheckErrorCode.CRITICAL_DATABASE, HealthCheckManager.GetInstance().GetErrorCodes("AnalyticManagerService"));
    }
  }
}
