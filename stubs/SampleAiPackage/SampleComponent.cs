// A sample AI package, standing in for a vendor's package: a module or rule of its engine, whose parameters
// are those of its database.
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;
using Ion.Framework.Service;
using Ion.Services.Analytics;
using Ion.Services.Analytics.Common;

namespace Ion.Samples.AiPackage
{
  public class SampleComponent : DataObject, IAnalyticModule, IAnalyticVisonRule
  {
    #region Private Members
    private readonly string m_UniqueId;
    private readonly string m_Type;
    #endregion

    #region Construction
    public SampleComponent(XElement node)
      : base(node.Attribute("database.type").Value)
    {
      m_UniqueId = node.Attribute("id").Value;
      m_Type = node.Attribute("database.type").Value;
      Name = m_UniqueId;
      IsActive = true;
    }
    #endregion

    #region IAnalyticModule and IAnalyticVisonRule members
    public string Name { get; set; }
    public string Type
    {
      get { return m_Type; }
    }
    public bool IsActive { get; set; }
    public string UniqueId
    {
      get { return m_UniqueId; }
    }
    public void UpdateModule(List<Dictionary<string, string>> configs)
    {
      configs.ForEach(x =>
      {
        foreach (KeyValuePair<string, string> item in x)
        {
          if (Parameters.ContainsKey(item.Key))
            Parameters[item.Key] = item.Value;
        }
      });
    }
    public void UpdateRule(List<Dictionary<string, string>> configs)
    {
      UpdateModule(configs);
    }
    public string ConfigurationToXml()
    {
      StringBuilder buffer = new StringBuilder();
      buffer.AppendFormat("<{0}:Parameters xmlns:{0}='{1}'>", CommonNamespaces.OnVifSchemaNamespacePrefix, CommonNamespaces.OnVifSchemaNamespace);
      foreach (KeyValuePair<string, string> item in Parameters)
        buffer.AppendFormat("<{0}:SimpleItem Name='{1}' Value='{2}'/>", CommonNamespaces.OnVifSchemaNamespacePrefix, item.Key, item.Value);
      buffer.AppendFormat("</{0}:Parameters>", CommonNamespaces.OnVifSchemaNamespacePrefix);
      return buffer.ToString();
    }
    public string DescriptionToXml()
    {
      StringBuilder buffer = new StringBuilder();
      buffer.AppendFormat("<{0}:Parameters xmlns:{0}='{1}'>", CommonNamespaces.OnVifSchemaNamespacePrefix, CommonNamespaces.OnVifSchemaNamespace);
      foreach (string name in Parameters.Keys)
        buffer.AppendFormat("<{0}:SimpleItemDescription Name='{1}' Type='{2}:string'/>", CommonNamespaces.OnVifSchemaNamespacePrefix, name, CommonNamespaces.XMLSchemaNamespacePrefix);
      buffer.AppendFormat("</{0}:Parameters>", CommonNamespaces.OnVifSchemaNamespacePrefix);
      return buffer.ToString();
    }
    public string EventTopicDescriptionToXml(out string topic, out string httpEvent)
    {
      topic = "tns1:RuleEngine/ObjectDetection/Object";
      httpEvent = HttpConstants.HttpAnalyticObjectDetectionEvent;
      return String.Format("<tns1:RuleEngine xmlns:{0}=\"{1}\"><ObjectDetection><Object {2}:topic=\"true\" xmlns:{2}=\"{3}\"/></ObjectDetection></tns1:RuleEngine>",
        CommonNamespaces.OnVifTopicsNamespacePrefix, CommonNamespaces.OnVifTopicsNamespace, CommonNamespaces.WSTopicNamespacePrefix, CommonNamespaces.WSTopicNamespace);
    }
    #endregion
  }
}
