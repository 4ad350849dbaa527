/*
 * Configuration type for the manager, bound to AnalyticManagerServiceConfiguration.xml checked
 * against configuration.xsd; it adds nothing to its base.
 */
using Ion.Framework;
using Ion.Framework.Service;
using Ion.Services.Analytics.Common;

namespace Ion.Services.Analytics
{
  [XmlDataProvider("AnalyticManagerServiceConfiguration.xml", "configuration.xsd")]
  public sealed class AnalyticManagerServiceConfiguration : Configuration
  {
    public AnalyticManagerServiceConfiguration(ConfigurationCreateInfo info)
      : base(info)
    {
    }
  }
}
