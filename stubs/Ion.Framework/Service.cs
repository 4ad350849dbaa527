// Stand-in for the device's Ion framework: what every service is and how its properties are described.
using System;
using System.Collections.Generic;

namespace Ion.Framework.Service
{
    public delegate void ServiceEventHandler(string sender, string topic, EventArgs e);

    public interface IService
    {
        event ServiceEventHandler OnEventFired;
        bool InitializeDatabase();
        bool Initialize();
        void Shutdown();
        void SetProperties(List<PropertyDescription> properties);
        void RaiseEvent(string sender, string topic, EventArgs e);
        bool IsComponentValid(string path);
        PropertyDescription GetPropertyDescription(string path);
    }

    public class PropertyDescription
    {
        public string Name { get; set; }
        public string AlternateName { get; set; }
        public object Value { get; set; }
    }

    public class ServiceDescription
    {
        public ServiceDescription(string identifier)
        {
            Identifier = identifier;
        }

        public string Identifier { get; private set; }
    }
}
