// Stand-in for the device's Ion framework: the base of its services.
using System;
using System.Collections.Generic;
using System.IO;
using System.Resources;
using Ion.Framework.Core;
using Ion.Framework.IO;
using Ion.Framework.Logging;

namespace Ion.Framework.Service
{
    public abstract class BaseService : IService
    {
        protected ILogger m_Logger = IonLogger.GetInstance();
        protected Configuration m_Configuration;
        protected internal List<Dictionary<string, IDataObject>> m_DataObjectCollections2 = new List<Dictionary<string, IDataObject>>();

        protected BaseService(string name, bool enabled)
        {
            Description = new ServiceDescription(ServiceIdentifierAttribute.Of(GetType()));
        }

        public event ServiceEventHandler OnEventFired;

        public ServiceDescription Description { get; private set; }

        public virtual bool InitializeDatabase()
        {
            return true;
        }

        public virtual bool Initialize()
        {
            return true;
        }

        public virtual void Shutdown()
        {
        }

        public virtual bool Validate()
        {
            return true;
        }

        public virtual void SetProperties(List<PropertyDescription> properties)
        {
        }

        public virtual bool IsComponentValid(string path)
        {
            return false;
        }

        public virtual PropertyDescription GetPropertyDescription(string path)
        {
            return null;
        }

        public void RaiseEvent(string sender, string topic, EventArgs e)
        {
            ServiceEventHandler handler = OnEventFired;
            if (handler != null)
                handler(sender, topic, e);
        }

        // Writes each database that is not there yet: the named resource of the manager, else the text itself.
        protected void CreateDatabase(string[] databases, string[] types, ResourceManager resourceManager)
        {
            for (int i = 0; i < databases.Length; i++)
            {
                string path = DatabaseStore.GetPath(types[i] + ".xml");
                if (!File.Exists(path))
                    File.WriteAllText(path, resourceManager.GetString(databases[i]) ?? databases[i]);
            }
        }
    }
}
