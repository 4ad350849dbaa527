/*
 * Exercises the HTTP parameter commands on the sample package's rule: listing, setting, reloading
 * and saving. The test expects an unsaved change to be discarded by a reload and a saved one to
 * survive it. It also checks that an HTTP service with no analytics manager behind it supports no
 * analytic components and answers with service unavailable.
 */
using Ion.Services.Web;
using Xunit;

namespace Ion.Services.Analytics.Tests
{
  public class ConfigurationTests : AgentTest
  {
    /// <summary>
    /// Selects the sample's rule on videoinput_1; its listed items take the prefix
    /// "analytic.SAMPLE_RULE.".
    /// </summary>
    private const string Rule = "group=analytic.SAMPLE_RULE,videoinput_1";

    [Fact]
    public void PackageParametersAreListedSetSavedAndReloaded()
    {
      StartAnalytics("analytics");
      HttpAnalyticService http = StartHttp();
      Request(http, "addpackage", IonRole.Administrator, "", Sample());
      // 70 is the default the installed package brings, listed one item per line ending in CRLF.
      Assert.Equal("analytic.SAMPLE_RULE.minconfidence=70\r\n", Request(http, "paramlist", IonRole.Administrator, Rule));

      Request(http, "setparams", IonRole.Administrator, Rule + "&analytic.SAMPLE_RULE.minconfidence=90");
      Assert.Equal("analytic.SAMPLE_RULE.minconfidence=90\r\n", Request(http, "paramlist", IonRole.Administrator, Rule));
      // Reloading after a setparams with no saveparams brings back 70; after the save below, the
      // reload keeps 90.
      Request(http, "reloadparams", IonRole.Administrator, Rule);
      Assert.Equal("analytic.SAMPLE_RULE.minconfidence=70\r\n", Request(http, "paramlist", IonRole.Administrator, Rule));

      Request(http, "setparams", IonRole.Administrator, Rule + "&analytic.SAMPLE_RULE.minconfidence=90");
      Request(http, "saveparams", IonRole.Administrator, Rule);
      Request(http, "reloadparams", IonRole.Administrator, Rule);
      Assert.Equal("analytic.SAMPLE_RULE.minconfidence=90\r\n", Request(http, "paramlist", IonRole.Administrator, Rule));
      // The video input's own group lists nothing here.
      Assert.Equal("", Request(http, "paramlist", IonRole.Administrator, "group=videoinput_1"));
    }

    [Fact]
    public void WithoutAnalyticManagerAnalyticComponentsAreUnsupported()
    {
      // Built directly, without StartAnalytics, so no AnalyticManagerService is registered.
      HttpAnalyticService http = new HttpAnalyticService();

      Assert.False(http.IsConfigurationComponentSupported("analytic"));
      Assert.Equal(HttpStatusCodes.ServerErrorServiceUnavailable,
        Assert.Throws<IonException>(() => Request(http, "paramlist", IonRole.Administrator, Rule)).Status);
    }
  }
}
