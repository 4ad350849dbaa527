// Stand-in for the device's Ion framework: a configurable object whose parameters live in its database,
// one element per parameter under the root of "<database type>.xml" in the data store.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Ion.Framework.IO;

namespace Ion.Framework.Service
{
    public interface IDataObject : IDisposable
    {
        Dictionary<string, string> Parameters { get; }
        void Save();
        void Reload();
    }

    public class DataObject : IDataObject
    {
        private readonly string m_Path;

        public DataObject(string databaseType)
        {
            m_Path = DatabaseStore.GetPath(databaseType + ".xml");
            Reload();
        }

        public Dictionary<string, string> Parameters { get; private set; }

        public void Save()
        {
            new XElement("configuration", Parameters.Select(x => new XElement(x.Key, x.Value))).Save(m_Path);
        }

        public void Reload()
        {
            Parameters = XElement.Load(m_Path).Elements().ToDictionary(x => x.Name.LocalName, x => x.Value);
        }

        public virtual void Dispose()
        {
            Parameters.Clear();
        }
    }
}
