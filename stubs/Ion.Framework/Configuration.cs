// Stand-in for the device's Ion framework: a service's configuration, read from its database
// (the file that its XmlDataProvider names in the data store).
using System;
using System.IO;
using System.Xml.Linq;
using Ion.Framework.IO;

namespace Ion.Framework.Service
{
    public class ConfigurationCreateInfo
    {
        public ConfigurationCreateInfo(XDocument document)
        {
            Document = document;
        }

        public XDocument Document { get; private set; }
    }

    public abstract class Configuration
    {
        protected XDocument m_Document;

        protected Configuration(ConfigurationCreateInfo info)
        {
            m_Document = info.Document;
        }

        public static Configuration Retrieve(string service, string name, Type type, bool create)
        {
            XmlDataProviderAttribute provider = (XmlDataProviderAttribute)Attribute.GetCustomAttribute(type, typeof(XmlDataProviderAttribute));
            string path = DatabaseStore.GetPath(provider.FileName);
            if (!File.Exists(path))
                throw new FileNotFoundException(String.Format("No database for {0}.{1}", service, name), path);
            return (Configuration)Activator.CreateInstance(type, new ConfigurationCreateInfo(XDocument.Load(path)));
        }
    }
}
