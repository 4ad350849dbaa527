// A sample AI package, standing in for a vendor's package: its engine, built by AnalyticManagerService
// from the manifest's engine node, with the modules and rules that the node names.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml.Linq;
using Ion.Framework.Service;
using Ion.Services.Analytics;

namespace Ion.Samples.AiPackage
{
  public class SampleEngine : DataObject, IAnalyticEngine
  {
    #region Private Members
    private readonly string m_UniqueId;
    private readonly List<IAnalyticModule> m_Modules = new List<IAnalyticModule>();
    private readonly List<IAnalyticRule> m_Rules = new List<IAnalyticRule>();
    #endregion

    #region Construction
    public SampleEngine(XElement node, string packageDir, Assembly assembly)
      : base(node.Attribute("database.type").Value)
    {
      m_UniqueId = node.Attribute("id").Value;
      foreach (XElement module in node.Elements("module"))
      {
        m_Modules.Add(new SampleComponent(module));
        foreach (XElement rule in module.Elements("rule"))
          m_Rules.Add(new SampleComponent(rule));
      }
    }
    #endregion

    #region IAnalyticEngine members
    public string Name
    {
      get { return "Sample.Analytics.Engine"; }
    }
    public bool Enabled
    {
      get { return Convert.ToBoolean(Parameters["enabled"]); }
      set { Parameters["enabled"] = value.ToString(); }
    }
    public string UniqueId
    {
      get { return m_UniqueId; }
    }
    public string SourceId { get; set; }
    public AnalyticEngineType AnalyticEngineType
    {
      get { return AnalyticEngineType.VIDEO; }
    }
    public IEnumerable<IAnalyticModule> AnalyticModules
    {
      get { return m_Modules; }
    }
    public IEnumerable<IAnalyticRule> AnalyticRules
    {
      get { return m_Rules; }
    }
    public bool Start()
    {
      return Enabled;
    }
    public bool Stop()
    {
      return true;
    }
    #endregion
  }
}
