/*
 * Manages the analytic engines of the service. It keeps one built-in video engine per registered
 * video input, plus engines loaded from zip packages kept in the private model store. An upload is
 * unzipped into the store's temp folder and checked through its manifest. It is then either moved
 * into a folder named by the package id and started, or, when that folder already exists, staged
 * beside it with a replace marker. Removal stops the package's engines and leaves a remove marker.
 * InitializeDatabase applies both markers on the next start, so staged changes take effect only
 * after a restart.
 */
using Ion.Framework;
using Ion.Framework.Attributes;
using Ion.Framework.Core;
using Ion.Framework.Helpers;
using Ion.Framework.IO;
using Ion.Framework.Logging;
using Ion.Framework.Service;
using Ion.Services.Analytics.Common;
using Ion.Services.Core;
using Ion.Services.Web;
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Xml.Linq;

namespace Ion.Services.Analytics
{
    [ServiceIdentifier("AnalyticManagerService")]
    [DisplayName("Analytic Manager Service")]
    [HealthCheck("AnalyticManagerService", "Analytic Manager", "internalservice", "Internal Services")]
    [ServiceCategory("E8E8B70F-1F4E-41D3-BA9A-5BC243833E10")]
    [ServiceVersion("1.0")]
    [Description("Analytic Manager Service")]
    public class AnalyticManagerService : BaseService, IEventSubscribers, IAnalyticManager
    {
        /// <summary>
        /// Monitor lock taken by GetAnalyticEngine, the AnalyticEngines getter and
        /// OnRegisterVideoInput. Because C# locks are reentrant, OnRegisterVideoInput can call
        /// GetAnalyticEngine while it already holds this lock.
        /// </summary>
        private object m_LockObject = new object();
        /// <summary>
        /// Running engines, built-in or packaged, looked up by UniqueId. Packaged engines are added
        /// only after their Start succeeds, and RemovePackage takes them out after Stop.
        /// </summary>
        private List<IAnalyticEngine> m_EngineList = new List<IAnalyticEngine>();

        public AnalyticManagerService()
          : base("analytics", true)
        {
            
        }

        /// <summary>
        /// Creates the configuration database from the embedded resource and loads the
        /// configuration. It then walks each folder of the model store and applies the markers left
        /// by AddPackage and RemovePackage. Any exception sets health to Error with the critical
        /// database code and returns false.
        /// </summary>
        public override bool InitializeDatabase()
        {
            try
            {
                CreateDatabase(new string[] { Resources.AnalyticManagerServiceConfiguration }, new string[] { "AnalyticManagerServiceConfiguration" }, Resources.ResourceManager);
                m_Configuration = Configuration.Retrieve("AnalyticManagerService", GetType().Name, typeof(AnalyticManagerServiceConfiguration), false);
                foreach (DirectoryInfo dir in EnvironmentInfo.GetPrivateDataStoreDirectory(SystemConstants.AiModelStore, true).GetDirectories())
                {
                    // A replace marker means AddPackage staged new files in '<folder>.temp', so
                    // the old folder is deleted whole and the staged one takes its name. Example:
                    // store/pkg1 holding the marker is replaced by the contents of
                    // store/pkg1.temp.
                    if (File.Exists(Path.Combine(dir.FullName,"TO_REPLACE.txt")))
                    {
                        Directory.Delete(dir.FullName, true);
                        Directory.Move(dir.FullName + ".temp", dir.FullName);
                    }
                    // Checked after the replace step, so it looks at the folder as it now stands.
                    // The folder list is a snapshot taken before any move, and File.Exists on a
                    // folder already moved away simply returns false.
                    if (File.Exists(Path.Combine(dir.FullName, "TO_REMOVE.txt")))
                    {
                        Directory.Delete(dir.FullName, true);
                    }
                }
            }
            catch
            {
                HealthCheckManager.GetInstance()[Description.Identifier] = HealthCheckState.Error;
                HealthCheckManager.GetInstance().AddErrorCode(Description.Identifier, HealthCheckErrorCode.CRITICAL_DATABASE);
                return false;
            }
            return true;
        }

        public override bool Initialize()
        {
            try
            {
                // A false result from the base and an exception end the same way, with health
                // Error and the critical initialisation code; only the exception is logged.
                if (!base.Initialize())
                {
                    HealthCheckManager.GetInstance()[Description.Identifier] = HealthCheckState.Error;
                    HealthCheckManager.GetInstance().AddErrorCode(Description.Identifier, HealthCheckErrorCode.CRITICAL_INITIALISATION);
                    return false;
                }
            }
            catch (Exception ex)
            {
                HealthCheckManager.GetInstance()[Description.Identifier] = HealthCheckState.Error;
                HealthCheckManager.GetInstance().AddErrorCode(Description.Identifier, HealthCheckErrorCode.CRITICAL_INITIALISATION);
                m_Logger.Log(TraceModule.IONFRAMEWORK, "Initialization error", ex);
                return false;
            }
            // Health becomes Ok only when the base initialisation succeeded.
            HealthCheckManager.GetInstance()[Description.Identifier] = HealthCheckState.Ok;
            return true;
        }

        public override void Shutdown()
        {
            lock (m_LockObject)
            {
                
            }

            base.Shutdown();
        }

        public override bool Validate()
        {
            return true;
        }

        #region IAnalyticManager members
        /// <summary>
        /// Returns the live list itself, so engines added or removed later show through to callers
        /// that keep the reference.
        /// </summary>
        IEnumerable<IAnalyticEngine> IAnalyticManager.AnalyticEngines
        {
            get
            {
                lock (m_LockObject)
                {
                    return m_EngineList;
                }
            }
        }
        /// <summary>
        /// Linear search by UniqueId under the lock; returns null when no engine has that id.
        /// </summary>
        public IAnalyticEngine GetAnalyticEngine(string uniqueId)
        {
            IAnalyticEngine result = null;
            lock (m_LockObject)
            {
                result = m_EngineList.FirstOrDefault(x => x.UniqueId == uniqueId);
            }
            return result;
        }
        /// <summary>
        /// Extracts every entry into decompressedFilePath, rebuilding folders from entry names
        /// split on both '/' and '\'. Each folder and file path is checked with IsPathInside first,
        /// and the first one that leaves the target ends the method with false, leaving earlier
        /// entries on disk. Any exception while handling an entry also returns false, while an
        /// unreadable zip throws from ZipFile.Read instead.
        /// </summary>
        public bool DecompressZipFile(string compressedFilePath, string decompressedFilePath)
        {
            using (ZipFile zip = ZipFile.Read(compressedFilePath))
            {
                foreach (ZipEntry ze in zip)
                {
                    try
                    {
                        // Example: 'models/a/b.bin' gives [models, a, b.bin], so the loop creates
                        // target/models and target/models/a and the file is written there.
                        // 'a/../../x' gives [a, .., .., x]: target/a/.. still resolves to the
                        // target, but target/a/../.. does not, so the method returns false. A name
                        // made only of separators leaves the array empty, the index throws and the
                        // catch returns false.
                        var entries = ze.FileName.Split(new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
                        if (entries.Length > 1 || ze.IsDirectory)
                        {
                            // create folders with containing Filename
                            string folderName = entries[0];

                            string dirname = decompressedFilePath;
                            // Builds and checks one folder level at a time, so a '..' segment is
                            // caught at the level where it leaves the target.
                            for (int i = 0; i < entries.Length - 1; i++)
                            {
                                folderName = entries[i];
                                dirname = Path.Combine(dirname, folderName);
                                if (!IsPathInside(decompressedFilePath, dirname))
                                    return false;

                                if (!Directory.Exists(dirname))
                                    Directory.CreateDirectory(dirname);
                            }

                            // Directory entries also create their last segment; file entries are
                            // written into the folder just built.
                            if (ze.IsDirectory)
                            {
                                // we are dealing with a zip folder
                                folderName = entries[entries.Length - 1];
                                dirname = Path.Combine(dirname, folderName);
                                if (!IsPathInside(decompressedFilePath, dirname))
                                    return false;

                                if (!Directory.Exists(dirname))
                                    Directory.CreateDirectory(dirname);
                            }
                            else
                            {
                                // unzip file
                                string filename = entries[entries.Length - 1];
                                string filePath = Path.Combine(dirname, filename);
                                if (!IsPathInside(decompressedFilePath, filePath))
                                    return false;
                                // File.Create overwrites an existing file of the same name.
                                using (FileStream fs = File.Create(filePath))
                                {
                                    ze.Extract(fs);
                                }
                            }
                        }
                        else
                        {
                            // unzip file
                            string filename = entries[entries.Length - 1];
                            // Top-level entry of the archive; the target folder is created here
                            // because no folder walk ran for it.
                            string filePath = Path.Combine(decompressedFilePath, filename);
                            if (!IsPathInside(decompressedFilePath, filePath))
                                return false;
                            Directory.CreateDirectory(decompressedFilePath);
                            using (FileStream fs = File.Create(filePath))
                            {
                                ze.Extract(fs);
                            }
                        }
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Stops and unregisters each running engine listed in the package manifest, then drops a
        /// remove marker; InitializeDatabase deletes the folder on the next start. An id that is
        /// not a single valid file name returns false, and a missing folder returns true with
        /// nothing done. A failed Stop or Remove returns false before the marker is written, and
        /// engines handled before it stay stopped.
        /// </summary>
        public bool RemovePackage(string path, string packageId)
        {
            if (!IsValidPackageId(packageId))
                return false;
            string packageDir = Path.Combine(path, packageId);
            if (Directory.Exists(packageDir))
            {
                XDocument document = XDocument.Load(Path.Combine(packageDir, "manifest.xml"));
                foreach (XElement node in document.Descendants("engine"))
                {
                    var modelId = node.Attribute("id").Value;
                    IAnalyticEngine engine = m_EngineList.FirstOrDefault(x => x.UniqueId == modelId);
                    if (engine != null)
                    {
                        if (!engine.Stop())
                            return false;
                        if(!m_EngineList.Remove(engine))
                            return false;
                        // Searches backwards for the first collection holding the engine's id,
                        // which is the dictionary LaunchCustomAnalyticsEngine built for it, then
                        // disposes the engine object and drops that collection.
                        for (int i = m_DataObjectCollections2.Count - 1; i >= 0; --i)
                        {
                            IDataObject dataObject;
                            if (m_DataObjectCollections2[i].TryGetValue(engine.UniqueId, out dataObject))
                            {
                                (dataObject as IDisposable).Dispose();
                                m_DataObjectCollections2.RemoveAt(i);
                                break;
                            }
                        }
                    }
                }
                File.Create(Path.Combine(packageDir, "TO_REMOVE.txt"));
            }
            return true;
        }
        public bool AddPackage(string sourceFilePath)
        {
            DirectoryInfo storageDir = EnvironmentInfo.GetPrivateDataStoreDirectory(SystemConstants.AiModelStore, true);
            FileInfo package = new FileInfo(sourceFilePath);
            string tempFolder = Path.Combine(storageDir.FullName, "temp");
            // Exact, case-sensitive comparison, so a '.ZIP' extension is refused.
            if (package.Extension != ".zip")
                throw new Exception("Package uploaded is not a zip file");
            if (!DecompressZipFile(sourceFilePath, tempFolder))
                throw new Exception("Failed unzip ai package");
            string manifestFile = Path.Combine(tempFolder, "manifest.xml");
            if (!File.Exists(manifestFile))
                throw new Exception("Failed unzip ai package");
            XDocument document = XDocument.Load(manifestFile);
            string id = document.Element("configuration")?.Element("package")?.Attribute("id")?.Value;
            if (!IsValidPackageId(id))
                throw new Exception("Invalid manifest");
            string packageDir = Path.Combine(storageDir.FullName, id);
            // The folder of an installed package is left untouched while its engines may run; the
            // replace marker tells InitializeDatabase to swap the staged copy in on the next
            // start. Example: id 'pkg1' stages store/pkg1.temp and writes
            // store/pkg1/TO_REPLACE.txt.
            if (Directory.Exists(packageDir))
            {
                // the new files wait beside the package, so that the next upload does not take them
                string pendingDir = packageDir + ".temp";
                // An older staged copy is discarded, so only the latest upload is swapped in; the
                // move below also needs the destination to be absent.
                if (Directory.Exists(pendingDir))
                    Directory.Delete(pendingDir, true);
                MoveTempPackageFiles(pendingDir);
                File.Create(Path.Combine(packageDir, "TO_REPLACE.txt"));
            }
            else
            {
                // A new id is moved into place and started at once without a restart; 'Engine not
                // found' is thrown whenever LaunchCustomAnalyticsEngine returns false.
                MoveTempPackageFiles(packageDir);
                if (!LaunchCustomAnalyticsEngine(packageDir))
                    throw new Exception("Engine not found");
            }
            return true;
        }

        /// <summary>
        /// Keeps the id a single folder name directly under the store: null, empty, '.', '..' and
        /// any character invalid in a file name, which includes '/', are refused, so '../x' fails.
        /// </summary>
        private static bool IsValidPackageId(string id)
        {
            return !String.IsNullOrEmpty(id) && id != "." && id != ".." && id.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        /// <summary>
        /// Compares resolved full paths case-insensitively after trimming trailing separators. A
        /// path counts as inside when it equals the base or begins with the base plus a separator.
        /// The separator stops /store/temp2 from matching base /store/temp, and resolving first
        /// turns /store/temp/../x into /store/x, which is refused.
        /// </summary>
        private static bool IsPathInside(string baseDir, string path)
        {
            string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return String.Equals(full, root, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Moves the whole temp folder, so dest must not exist yet and the store has no temp folder
        /// afterwards.
        /// </summary>
        private void MoveTempPackageFiles(string dest)
        {
            Directory.Move(Path.Combine(EnvironmentInfo.GetPrivateDataStoreDirectory(SystemConstants.AiModelStore, true).FullName, "temp"), dest);
        }

        /// <summary>
        /// Loads and starts each engine declared in the manifest. Its 'lib' assembly must sit
        /// inside the package folder, and the databases named on the engine, its modules and their
        /// rules are created from that assembly's resources. The engine type is then built with
        /// (node, packageDir, assembly) and started. A started engine joins the engine list, gets a
        /// new collection indexing it, its modules and rules by UniqueId, and
        /// Analytics/RegisterEngine is fired. The result is the last Start outcome, false if none
        /// ran.
        /// </summary>
        private bool LaunchCustomAnalyticsEngine(string packageDir)
        {
            bool result = false;
            XDocument document = XDocument.Load(Path.Combine(packageDir, "manifest.xml"));
            foreach (XElement node in document.Descendants("engine"))
            {
                var id = node.Attribute("id").Value;
                // An engine already running ends the whole call with true, which keeps repeated
                // OnRegisterVideoInput events from loading a package twice; later engines in the
                // same manifest are not reached.
                if (m_EngineList.FirstOrDefault(x => x.UniqueId == id) != null)
                    return true;
                var libFile = node.Attribute("lib")?.Value;
                IDataObject dataObject = null;
                if (libFile != null)
                {
                    string path = Path.Combine(packageDir, libFile);
                    Dictionary<string, IDataObject> dic = new Dictionary<string, IDataObject>();
                    // A lib path that leaves the package folder or does not exist is skipped,
                    // leaving result unchanged.
                    if (IsPathInside(packageDir, path) && File.Exists(path))
                    {
                        var assembly = Assembly.LoadFile(path);
                        var manifests = assembly.GetManifestResourceNames();
                        // The base name is the first embedded resource name with its '.resources'
                        // suffix cut, e.g. 'Pkg.Strings.resources' becomes 'Pkg.Strings'. This
                        // needs at least one manifest resource in the assembly.
                        ResourceManager manager = new ResourceManager(manifests[0].Remove(manifests[0].LastIndexOf(".resources")), assembly);

                        // These attributes are required: a missing one makes .Value throw
                        // NullReferenceException to the caller.
                        var dbType = node.Attribute("database.type").Value;
                        var dbFile = node.Attribute("database.resource").Value;
                        var type = node.Attribute("type").Value;

                        CreateDatabase(new string[] { dbFile }, new string[] { dbType }, manager);
                        
                        foreach (XElement moduleNode in node.Descendants("module"))
                        {
                            var dbTypeM = moduleNode.Attribute("database.type").Value;
                            var dbFileM = moduleNode.Attribute("database.resource").Value;
                            
                            CreateDatabase(new string[] { dbFileM }, new string[] { dbTypeM }, manager);

                            foreach (XElement ruleNode in moduleNode.Descendants("rule"))
                            {
                                var dbTypeR = ruleNode.Attribute("database.type").Value;
                                var dbFileR = ruleNode.Attribute("database.resource").Value;
                                
                                CreateDatabase(new string[] { dbFileR }, new string[] { dbTypeR }, manager);
                            }
                        }

                        // Case-insensitive type lookup. An instance that is not an IDataObject
                        // yields null and is skipped.
                        dataObject = assembly.CreateInstance(type,true,BindingFlags.CreateInstance,null,new object[] { node, packageDir, assembly }, null, null) as IDataObject;
                        if (dataObject != null)
                        {
                            result = (dataObject as IAnalyticEngine).Start();
                            if (result)
                            {   
                                m_EngineList.Add(dataObject as IAnalyticEngine);
                                // Dictionary.Add throws on a repeated key, so the engine, its
                                // modules and its rules need distinct UniqueIds.
                                dic.Add((dataObject as IAnalyticEngine).UniqueId, dataObject);
                                

                                foreach (DataObject module in (dataObject as IAnalyticEngine).AnalyticModules)
                                    dic.Add((module as IAnalyticModule).UniqueId, module);

                                foreach (DataObject rule in (dataObject as IAnalyticEngine).AnalyticRules)
                                    dic.Add((rule as IAnalyticVisonRule).UniqueId, rule);

                                EventManagerArgs eventManagerArgs = new EventManagerArgs((dataObject as IAnalyticEngine).UniqueId);
                                eventManagerArgs.Args.Add("uniqueid", (dataObject as IAnalyticEngine).UniqueId);
                                EventManager.GetInstance().Fire(this, "Analytics/RegisterEngine", eventManagerArgs);

                                m_DataObjectCollections2.Add(dic);
                            }
                        }
                    }
                }
            }
            return result;
        }
        #endregion

        #region Public Members
        /// <summary>
        /// True as soon as one engine has at least one rule; false when there are no engines.
        /// </summary>
        public bool IsAnalyticRulesSupported
        {
            get
            {
                foreach (IAnalyticEngine engine in m_EngineList)
                {
                    if (engine.AnalyticRules.Count() > 0)
                        return true;
                }
                return false;
            }
        }
        public bool IsAnalyticModulesSupported
        {
            get
            {
                foreach (IAnalyticEngine engine in m_EngineList)
                {
                    if (engine.AnalyticModules.Count() > 0)
                        return true;
                }
                return false;
            }
        }
        #endregion

        #region IEventSubscribers members

        /// <summary>
        /// Agent start publishes the HTTP endpoint, and each video input registration creates
        /// engines.
        /// </summary>
        public IEnumerator<EventSubscriberAttribute> GetEventSubscribers()
        {
            return new List<EventSubscriberAttribute>
              {
                new EventSubscriberAttribute("System/PostOnAgentStarted", OnPostAgentStarted),
                new EventSubscriberAttribute("VideoInput/RegisterVideoSource", OnRegisterVideoInput)
              }.GetEnumerator();
        }

        public void OnPostAgentStarted(object sender, string topicName, EventArgs e)
        {
            ProfilerHelper.Start("PostOnAgentStarted", "AnalyticManager");

            // Registers HttpAnalyticService by its type string under the 'analytics' path; the
            // profiler calls time only this registration.
            HttpServicesManager.GetInstance().RegisterHttpService("Ion.Services.Analytics, Ion.Services.Analytics.HttpAnalyticService", "analytics", true, true);

            ProfilerHelper.Stop("PostOnAgentStarted", "AnalyticManager");
        }
        /// <summary>
        /// Runs for each video input registration while holding m_LockObject. It ensures a built-in
        /// engine exists for the input, then, if package management is a supported feature, tries
        /// to launch every stored package.
        /// </summary>
        public void OnRegisterVideoInput(object sender, string topicName, EventArgs e)
        {
            lock (m_LockObject)
            {
                EventManagerArgs args = e as EventManagerArgs;
                // Example: input '3' gives engine id 'vae_3', matching
                // VideoAnalyticEngine.UniqueId, so a repeated registration adds nothing.
                var sourceId = Convert.ToString(args["videoinput"]);
                if (GetAnalyticEngine("vae_" + sourceId) == null)
                    m_EngineList.Add(new Engines.VideoAnalyticEngine(sourceId));
                // Comparing with true treats a null feature answer as unsupported.
                if (ProductManager.GetInstance().IsFeatureSupported("analytics.ai.package.management") == true)
                {
                    var dataObjectDir = EnvironmentInfo.GetPrivateDataStoreDirectory(SystemConstants.AiModelStore, true);
                    // there might be multiple containers
                    foreach (DirectoryInfo dir in dataObjectDir.GetDirectories())
                    {
                        // Only folders holding a manifest.xml with a non-empty package id are
                        // launched.
                        var manifestFile = Path.Combine(dir.FullName, "manifest.xml");
                        if (File.Exists(manifestFile))
                        {
                            XDocument document = XDocument.Load(manifestFile);
                            string id = document.Element("configuration")?.Element("package")?.Attribute("id")?.Value;
                            if (!String.IsNullOrEmpty(id))
                                LaunchCustomAnalyticsEngine(dir.FullName);
                        }
                    }
                }
            }
        }
        #endregion
    }
}
