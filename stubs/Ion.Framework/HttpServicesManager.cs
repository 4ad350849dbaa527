// Stand-in for the device's Ion framework: the web server's registry of HTTP services, and its event channel
// to web clients, which hands each event sent to whoever listens on the host side.
using System;
using System.Collections.Generic;
using System.Reflection;
using Ion.Services.Web.Core;

namespace Ion.Services.Web
{
    public class HttpServicesManager
    {
        private static HttpServicesManager m_Instance = new HttpServicesManager();
        private readonly Dictionary<string, HttpService> m_Services = new Dictionary<string, HttpService>();

        public static HttpServicesManager GetInstance()
        {
            return m_Instance;
        }

        public static void Reset()
        {
            m_Instance = new HttpServicesManager();
        }

        // typeName is "<assembly>, <type>".
        public void RegisterHttpService(string typeName, string name, bool secure, bool events)
        {
            string[] parts = typeName.Split(',');
            Type type = Assembly.Load(parts[0].Trim()).GetType(parts[1].Trim(), true);
            HttpService service = (HttpService)Activator.CreateInstance(type);
            if (events)
                service.ProcessEventRegistration(true);
            m_Services[name] = service;
        }

        public HttpService GetHttpService(string name)
        {
            HttpService service;
            return m_Services.TryGetValue(name, out service) ? service : null;
        }
    }

    public class HttpEventManager
    {
        private static HttpEventManager m_Instance = new HttpEventManager();

        public static HttpEventManager GetInstance()
        {
            return m_Instance;
        }

        public static void Reset()
        {
            m_Instance = new HttpEventManager();
        }

        public event Action<string, string, EventArgs> EventSent;

        public void SendEvent(string topic, string httpEvent, object target, EventArgs e)
        {
            Action<string, string, EventArgs> handler = EventSent;
            if (handler != null)
                handler(topic, httpEvent, e);
        }
    }
}
