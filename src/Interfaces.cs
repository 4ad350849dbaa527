/*
 * Contracts shared by the manager, its HTTP service and the engines. The manager exposes its
 * engines and package install and removal. Engines own modules and rules and can be started and
 * stopped, and modules and rules report and update their configuration.
 */
using System.Collections.Generic;
using Ion.Framework;
using Ion.Framework.Service;
using Ion.Services.Core;

namespace Ion.Services.Analytics
{
  public class Interfaces
  {
  }

  public enum AnalyticEngineType
  {
    VIDEO
  }

  public interface IAnalyticManager : IService
  {
    IEnumerable<IAnalyticEngine> AnalyticEngines { get; }
    bool AddPackage(string sourceFilePath);
    bool RemovePackage(string path, string packageId);
  }

  public interface IAnalyticEngine
  {
    string Name { get; }
    bool Enabled { get; set; }
    /// <summary>
    /// Key the manager uses to find, deduplicate and remove engines.
    /// </summary>
    string UniqueId { get; }
    string SourceId { get; set; }
    AnalyticEngineType AnalyticEngineType { get; }
    IEnumerable<IAnalyticModule> AnalyticModules { get; }
    IEnumerable<IAnalyticRule> AnalyticRules { get; }
    bool Start();
    bool Stop();
  }

  public interface IAnalyticModule
  {
    string Name { get; set; }
    string Type { get; }
    bool IsActive { get; set; }
    string UniqueId { get; }
    void UpdateModule(List<Dictionary<string, string>> configs);
    string ConfigurationToXml();
    string DescriptionToXml();
    string EventTopicDescriptionToXml(out string topic, out string httpEvent);
  }

  public interface IAnalyticRule
  {
    string Name { get; set; }
    string Type { get; }
    bool IsActive { get; set; }
    void UpdateRule(List<Dictionary<string, string>> configs);
    string ConfigurationToXml();
    string DescriptionToXml();
    string EventTopicDescriptionToXml(out string topic, out string httpEvent);
  }

  /// <summary>
  /// Adds the UniqueId that IAnalyticRule lacks; the manager casts a packaged engine's rules to
  /// this type to index them.
  /// </summary>
  public interface IAnalyticVisonRule : IAnalyticRule
  {
    string UniqueId { get; }
  }
}
