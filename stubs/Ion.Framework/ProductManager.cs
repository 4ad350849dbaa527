// Stand-in for the device's Ion framework: the product's features and their licences.
// The supported features come from the setting ION_FEATURES (comma separated); no licence
// is ever granted here, since the licence server of the device is not part of this stand-in.
using System;

namespace Ion.Framework.Core
{
    public class ProductManager
    {
        private static readonly ProductManager m_Instance = new ProductManager();

        public static ProductManager GetInstance()
        {
            return m_Instance;
        }

        public bool? IsFeatureSupported(string feature)
        {
            string features = Environment.GetEnvironmentVariable("ION_FEATURES") ?? String.Empty;
            return Array.Exists(features.Split(','), x => String.Equals(x.Trim(), feature, StringComparison.OrdinalIgnoreCase));
        }

        public string FeatureLicensed(string feature)
        {
            return String.Format("no licence for feature '{0}': the device's licence server refused it", feature);
        }
    }
}
