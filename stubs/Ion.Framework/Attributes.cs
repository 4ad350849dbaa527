// Stand-in for the device's Ion framework: the attributes that describe its services.
using System;

namespace Ion.Framework.Core
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ServiceIdentifierAttribute : Attribute
    {
        public ServiceIdentifierAttribute(string identifier)
        {
            Identifier = identifier;
        }

        public string Identifier { get; private set; }

        public static string Of(Type type)
        {
            ServiceIdentifierAttribute attribute = (ServiceIdentifierAttribute)GetCustomAttribute(type, typeof(ServiceIdentifierAttribute));
            return attribute == null ? type.Name : attribute.Identifier;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ServiceCategoryAttribute : Attribute
    {
        public ServiceCategoryAttribute(string category)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ServiceVersionAttribute : Attribute
    {
        public ServiceVersionAttribute(string version)
        {
        }
    }
}

namespace Ion.Framework.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class HealthCheckAttribute : Attribute
    {
        public HealthCheckAttribute(string identifier, string name, string category, string categoryName)
        {
        }
    }
}

namespace Ion.Framework.Service
{
    [AttributeUsage(AttributeTargets.Class)]
    public class XmlDataProviderAttribute : Attribute
    {
        public XmlDataProviderAttribute(string fileName, string schemaFileName)
        {
            FileName = fileName;
        }

        public string FileName { get; private set; }
    }
}
