// Stand-in for the device's Ion framework: where the device keeps its private data.
// Every store is a folder under one root, the setting ION_DATA_STORE, by default under the temp folder.
using System;
using System.IO;

namespace Ion.Framework
{
    public static class SystemConstants
    {
        public const string AiModelStore = "aimodels";
    }

    public static class EnvironmentInfo
    {
        public static DirectoryInfo GetPrivateDataStoreDirectory(string store, bool create)
        {
            string root = Environment.GetEnvironmentVariable("ION_DATA_STORE");
            if (String.IsNullOrEmpty(root))
                root = Path.Combine(Path.GetTempPath(), "ion-datastore");
            DirectoryInfo directory = new DirectoryInfo(Path.Combine(root, store));
            if (create)
                directory.Create();
            return directory;
        }
    }
}

namespace Ion.Framework.IO
{
    public static class DatabaseStore
    {
        public static string GetPath(string fileName)
        {
            return Path.Combine(EnvironmentInfo.GetPrivateDataStoreDirectory("database", true).FullName, fileName);
        }
    }
}
