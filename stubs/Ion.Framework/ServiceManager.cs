// Stand-in for the device's Ion framework: the registry of running services, which also answers
// component paths ("<component>[.<property>]") by asking the services that hold them.
using System;
using System.Collections.Generic;
using Ion.Framework.Service;

namespace Ion.Framework.Core
{
    public class ServiceManager
    {
        private static ServiceManager m_Instance = new ServiceManager();
        private readonly Dictionary<string, IService> m_Services = new Dictionary<string, IService>();

        public static ServiceManager GetInstance()
        {
            return m_Instance;
        }

        public static void Reset()
        {
            m_Instance = new ServiceManager();
        }

        public IEnumerable<IService> Services
        {
            get { return new List<IService>(m_Services.Values); }
        }

        public void RegisterService(IService service)
        {
            m_Services[ServiceIdentifierAttribute.Of(service.GetType())] = service;
        }

        public IService GetService(string identifier)
        {
            IService service;
            return m_Services.TryGetValue(identifier, out service) ? service : null;
        }

        public bool IsComponentValid(string path)
        {
            foreach (IService service in m_Services.Values)
            {
                if (service.IsComponentValid(path))
                    return true;
            }
            return false;
        }

        public PropertyDescription GetPropertyDescription(string path)
        {
            foreach (IService service in m_Services.Values)
            {
                PropertyDescription description = service.GetPropertyDescription(path);
                if (description != null)
                    return description;
            }
            return null;
        }
    }
}
