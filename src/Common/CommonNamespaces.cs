/*
 * Holds XML namespace URIs, each beside the prefix conventionally bound to it: ONVIF schema (tt),
 * ONVIF analytics WSDL (tan), XML Schema (xs), ONVIF topics (tns1) and OASIS WS-Topics (wstop).
 * XML tells namespaces apart by URI alone, so a prefix is only a local alias. Changing a URI
 * changes which names match.
 */
namespace Ion.Services.Analytics.Common
{
  public static class CommonNamespaces
  {
    public const string OnVifSchemaNamespacePrefix = "tt";
    public const string OnVifSchemaNamespace = "http://www.onvif.org/ver10/schema";
    public const string AnalyticsNamespacePrefix = "tan";
    public const string AnalyticsNamespace = "http://www.onvif.org/ver20/analytics/wsdl";
    public const string XMLSchemaNamespacePrefix = "xs";
    public const string XMLSchemaNamespace = "http://www.w3.org/2001/XMLSchema";
    public const string OnVifTopicsNamespacePrefix = "tns1";
    public const string OnVifTopicsNamespace = "http://www.onvif.org/ver10/topics";
    public const string WSTopicNamespacePrefix = "wstop";
    public const string WSTopicNamespace = "http://docs.oasis-open.org/wsn/t-1";
  }
}
