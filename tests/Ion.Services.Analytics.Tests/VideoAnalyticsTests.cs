/*
 * Tests the motion engine created for each registered video input, whose id is "vae_" plus the
 * input id. With the feature "video.motion", the engine holds one CellMotionEngine module and one
 * CellMotionDetector rule; without it, the engine holds no rule and rules and modules are reported
 * unsupported. The rule turns a packed cell mask into ROI rectangles, and the module writes
 * sensitivity to the ROIs; both are checked by reading the video input's properties back through
 * ServiceManager. The tests also expect motion events to reach HTTP clients only while the module
 * is active. The helpers build masks, read ROI properties and pick SimpleItem values out of
 * configuration XML.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Ion.Framework.Core;
using Ion.Framework.Helpers;
using Ion.Services.Analytics.Common;
using Ion.Services.Web;
using Xunit;

namespace Ion.Services.Analytics.Tests
{
  public class VideoAnalyticsTests : AgentTest
  {
    /// <summary>
    /// Topic expected in the rule's and module's descriptions and on HTTP motion events.
    /// </summary>
    private const string MotionTopic = "tns1:RuleEngine/CellMotionDetector/Motion";

    /// <summary>
    /// The engine appears only once the video source is registered, so that registration must come
    /// before the lookup.
    /// </summary>
    private IAnalyticEngine StartEngine(string features)
    {
      AnalyticManagerService service = StartAnalytics(features);
      m_VideoInputs.RegisterVideoSources();
      return service.GetAnalyticEngine("vae_videoinput_1");
    }

    /// <summary>
    /// ServiceManager asks each registered service for the path, for example
    /// "videoinput_1.roi_1.enabled"; if no service knows the path, reading Value throws
    /// NullReferenceException.
    /// </summary>
    private object Roi(int roi, string property)
    {
      return ServiceManager.GetInstance().GetPropertyDescription(String.Format("videoinput_1.roi_{0}.{1}", roi, property)).Value;
    }

    /// <summary>
    /// Each rectangle is {row, column, height, width} on an 18 by 22 grid of 396 cells held in 100
    /// bytes; {2, 4, 4, 7} sets rows 2 to 5 and columns 4 to 10. The 110-byte output leaves room
    /// because PackBits output can exceed its input, and only the packed length returned is encoded
    /// in Base64.
    /// </summary>
    private static string Mask(params int[][] rectangles)
    {
      byte[] bytes = new byte[100];
      BitMatrix matrix = new BitMatrix(18, 22, bytes);
      foreach (int[] r in rectangles)
        for (int row = r[0]; row < r[0] + r[2]; row++)
          for (int column = r[1]; column < r[1] + r[3]; column++)
            matrix[row, column] = true;
      byte[] packed = new byte[110];
      return Convert.ToBase64String(packed, 0, Packbits.Pack(bytes, packed));
    }

    /// <summary>
    /// Returns the Value of the first element whose Name attribute matches; First throws if there
    /// is none.
    /// </summary>
    private static string Item(string xml, string name)
    {
      return XElement.Parse(xml).Descendants().First(x => (string)x.Attribute("Name") == name).Attribute("Value").Value;
    }

    private static void UpdateRule(IAnalyticEngine engine, string activeCells, string minCount)
    {
      // Single throws unless the engine has exactly one rule.
      engine.AnalyticRules.Single().UpdateRule(new List<Dictionary<string, string>>
      {
        new Dictionary<string, string> { { "activecells", activeCells }, { "mincount", minCount } }
      });
    }

    [Fact]
    public void RegisteringVideoInputGivesItsEngineOnce()
    {
      AnalyticManagerService service = StartAnalytics("analytics,video.motion");
      m_VideoInputs.RegisterVideoSources();
      m_VideoInputs.RegisterVideoSources();

      IAnalyticEngine engine = ((IAnalyticManager)service).AnalyticEngines.Single();
      // The second registration adds no engine; the lookup returns the very object in the list.
      Assert.Same(engine, service.GetAnalyticEngine("vae_videoinput_1"));
      Assert.Equal(AnalyticEngineType.VIDEO, engine.AnalyticEngineType);
      Assert.Equal("CellMotionDetector", engine.AnalyticRules.Single().Type);
      Assert.Equal("CellMotionEngine", engine.AnalyticModules.Single().Type);
      Assert.True(service.IsAnalyticRulesSupported);
      Assert.True(service.IsAnalyticModulesSupported);
    }

    [Fact]
    public void EngineWithoutVideoMotionHoldsNoRuleOrModule()
    {
      AnalyticManagerService service = StartAnalytics("analytics");
      m_VideoInputs.RegisterVideoSources();

      Assert.Empty(service.GetAnalyticEngine("vae_videoinput_1").AnalyticRules);
      Assert.False(service.IsAnalyticRulesSupported);
      Assert.False(service.IsAnalyticModulesSupported);
    }

    [Fact]
    public void RuleSetsRoisFromActiveCellsAndDescribesItself()
    {
      IAnalyticEngine engine = StartEngine("analytics,video.motion");
      IAnalyticRule rule = engine.AnalyticRules.Single();
      rule.UpdateRule(new List<Dictionary<string, string>>
      {
        new Dictionary<string, string> { { "activecells", Mask(new[] { 2, 4, 4, 7 }) }, { "mincount", "3" }, { "alarmondelay", "5" }, { "alarmoffdelay", "7" } }
      });

      Assert.Equal(true, Roi(1, "enabled"));
      // Worked example: rectangle {2, 4, 4, 7} gives row 2/18, column 4/22, end row 6/18 and end
      // column 11/22. Formatted with the invariant culture, that is about 0.111, 0.182, 0.333 and
      // 0.5, replacing the stub's default "0,0,1,1".
      Assert.Equal(String.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", 2 / 18.0, 4 / 22.0, 6 / 18.0, 11 / 22.0), Roi(1, "position"));
      // A mincount of "3" reaches the ROI as the integer framecount 3.
      Assert.Equal(3, Roi(1, "framecount"));
      // One rectangle needs only one ROI, so ROI 2 keeps its default false.
      Assert.Equal(false, Roi(2, "enabled"));
      string xml = rule.ConfigurationToXml();
      Assert.Equal("5", Item(xml, "AlarmOnDelay"));
      Assert.Equal("7", Item(xml, "AlarmOffDelay"));
      Assert.Equal(MotionTopic, XElement.Parse(rule.DescriptionToXml()).Descendants().Single(x => x.Name.LocalName == "ParentTopic").Value);
      string topic, httpEvent;
      Assert.Equal("RuleEngine", XElement.Parse(rule.EventTopicDescriptionToXml(out topic, out httpEvent)).Name.LocalName);
      Assert.Equal(MotionTopic, topic);
      Assert.Equal(HttpConstants.HttpAnalyticMotionEvent, httpEvent);
    }

    [Fact]
    public void RuleMaskOfTwoRectanglesRoundTripsInAnyCulture()
    {
      IAnalyticEngine engine = StartEngine("analytics,video.motion");
      // The second rectangle covers rows 10 to 17 and columns 12 to 21, reaching the grid's last
      // row and column.
      string mask = Mask(new[] { 0, 0, 3, 5 }, new[] { 10, 12, 8, 10 });
      CultureInfo culture = CultureInfo.CurrentCulture;
      // A current culture with a comma decimal separator would break comma-separated positions if
      // any formatting depended on it. The original culture is restored in finally so later tests
      // are not affected.
      CultureInfo.CurrentCulture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
      CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator = ",";
      byte[] expected = new byte[100], actual = new byte[100];
      try
      {
        UpdateRule(engine, mask, "2");
        // The mask is read back while the comma culture is still in force.
        Packbits.Unpack(Convert.FromBase64String(Item(engine.AnalyticRules.Single().ConfigurationToXml(), "ActiveCells")), actual);
      }
      finally
      {
        CultureInfo.CurrentCulture = culture;
      }

      // Two rectangles use fewer than three ROIs, so ROI 3 stays disabled.
      Assert.Equal(false, Roi(3, "enabled"));
      Packbits.Unpack(Convert.FromBase64String(mask), expected);
      // Compares the unpacked cell bytes, so the check does not depend on the exact packed form.
      Assert.Equal(expected, actual);
    }

    [Fact]
    public void VideoInputWithoutRoisLeavesOutTheirParameters()
    {
      AnalyticManagerService service = StartAnalytics("analytics,video.motion");
      // videoinput_2 is announced by hand, not by the stub, so no ROI properties exist for it.
      EventManagerArgs args = new EventManagerArgs("videoinput_2");
      args.Args.Add("videoinput", "videoinput_2");
      EventManager.GetInstance().Fire(null, "VideoInput/RegisterVideoSource", args);
      IAnalyticEngine engine = service.GetAnalyticEngine("vae_videoinput_2");

      string xml = engine.AnalyticRules.Single().ConfigurationToXml();
      // MinCount is still reported as 4, while the items backed by ROIs, AlarmOnDelay and
      // Sensitivity, are left out.
      Assert.Equal("4", Item(xml, "MinCount"));
      Assert.DoesNotContain("AlarmOnDelay", xml);
      Assert.DoesNotContain("Sensitivity", XElement.Parse(engine.AnalyticModules.Single().ConfigurationToXml()).ToString());
    }

    [Fact]
    public void ModuleSetsSensitivityOnEveryRoiOnlyWhenPositive()
    {
      IAnalyticModule module = StartEngine("analytics,video.motion").AnalyticModules.Single();
      // Neither 0 nor an empty config changes sensitivity, so it stays at 50, the stub's default.
      module.UpdateModule(new List<Dictionary<string, string>> { new Dictionary<string, string> { { "sensitivity", "0" } } });
      module.UpdateModule(new List<Dictionary<string, string>> { new Dictionary<string, string>() });
      Assert.Equal("50", Item(module.ConfigurationToXml(), "Sensitivity"));

      module.UpdateModule(new List<Dictionary<string, string>> { new Dictionary<string, string> { { "sensitivity", "80" } } });
      // ROIs 1 and 4 are the first and last of the four, so the value reached every ROI.
      Assert.Equal(80, Roi(1, "sensitivity"));
      Assert.Equal(80, Roi(4, "sensitivity"));
      Assert.Equal("80", Item(module.ConfigurationToXml(), "Sensitivity"));
      Assert.Equal(MotionTopic, XElement.Parse(module.DescriptionToXml()).Descendants().Single(x => x.Name.LocalName == "ParentTopic").Value);
      string topic, httpEvent;
      Assert.Equal("RuleEngine", XElement.Parse(module.EventTopicDescriptionToXml(out topic, out httpEvent)).Name.LocalName);
      Assert.Equal(MotionTopic, topic);
    }

    [Fact]
    public void MotionReachesHttpClientsWhileModuleIsActive()
    {
      IAnalyticModule module = StartEngine("analytics,video.motion").AnalyticModules.Single();
      StartHttp();
      List<string> sent = new List<string>();
      // Records the topic, the HTTP event and IsMotion of each event sent; an event with a null
      // message is recorded with an empty IsMotion.
      HttpEventManager.GetInstance().EventSent += (topic, httpEvent, e) =>
        sent.Add(String.Format("{0} {1} {2}", topic, httpEvent, ((EventManagerArgs)e).Message == null ? null : Item(((EventManagerArgs)e).Message, "IsMotion")));

      m_VideoInputs.DetectMotion("videoinput_1", true);
      // Raised on the manager with no message, this gives the second entry, whose IsMotion is
      // empty.
      ServiceManager.GetInstance().GetService("AnalyticManagerService").RaiseEvent("engine", "tns1:RuleEngine/ObjectDetection/Object", new EventManagerArgs("engine"));
      module.IsActive = false;
      // With the module inactive, this motion is expected to send nothing, so the list keeps only
      // two entries.
      m_VideoInputs.DetectMotion("videoinput_1", true);

      Assert.Equal(new[] { MotionTopic + " " + HttpConstants.HttpAnalyticMotionEvent + " true",
        "tns1:RuleEngine/ObjectDetection/Object " + HttpConstants.HttpAnalyticObjectDetectionEvent + " " }, sent);
    }

    [Fact]
    public void MotionOffGivesIsMotionFalse()
    {
      StartEngine("analytics,video.motion");
      StartHttp();
      string message = null;
      HttpEventManager.GetInstance().EventSent += (topic, httpEvent, e) => message = ((EventManagerArgs)e).Message;

      // The stub sends motion "off" for false, which should reach clients as IsMotion "false".
      m_VideoInputs.DetectMotion("videoinput_1", false);

      Assert.Equal("false", Item(message, "IsMotion"));
    }
  }
}
