/*
 * Turns motion events from one video input into ONVIF-style analytics messages, and reports the
 * module's configuration and description as XML fragments. The constructor subscribes
 * ProcessMotionEvent to the "VideoInput/MotionEvent" topic and builds a message template with two
 * placeholders, {0} for the timestamp and {1} for the motion flag. When an event arrives and the
 * module is active, ProcessMotionEvent fills that template and raises it through the
 * AnalyticManagerService. UpdateModule pushes one sensitivity value to the input's numbered ROIs
 * through the VideoInputManagerService, and ConfigurationToXml reads the value back from roi_1.
 * The remaining XML methods emit fixed descriptions of the parameters and the event topic.
 */
using System.Text;
using Ion.Framework;
using Ion.Framework.Core;
using Ion.Framework.Service;
using Ion.Services.Analytics.Common;

namespace Ion.Services.Analytics.Engines
{
    public class VideoCellMotionDetectorModule : IAnalyticModule
    {
        #region Member Field & Properties
        /// <summary>
        /// Used to build ROI component names such as "&lt;id&gt;.roi_1.sensitivity" and written
        /// into the message template as the source configuration tokens.
        /// </summary>
        private string m_VideoInputId;
        /// <summary>
        /// Built once in the constructor and later filled by string.Format in ProcessMotionEvent,
        /// so it must keep exactly the {0} and {1} placeholders.
        /// </summary>
        private string m_EventString;
        /// <summary>
        /// While false, ProcessMotionEvent drops every incoming motion event.
        /// </summary>
        private bool m_IsActive = true;

        public string Name
        {
            get { return "VideoCellMotionDetectorModule"; }
            // The setter discards its value, so Name always stays the same; it also becomes the
            // Rule value in the message template and the Name attribute in ConfigurationToXml.
            set { }
        }

        public string Type
        {
            get { return "CellMotionEngine"; }
        }

        public bool IsActive
        {
            get { return m_IsActive; }
            set { m_IsActive = value; }
        }

        public int CaptureWidth
        {
            get { return 0; }
        }

        public int CaptureHeight
        {
            get { return 0; }
        }

        /// <summary>
        /// The same constant is returned for every instance, whatever video input it serves.
        /// </summary>
        public string UniqueId
        {
            get
            {
                return "01D2FA93-DCA3-45D8-84AC-804FB957F516";
            }
        }
        #endregion

        #region Constructors
        public VideoCellMotionDetectorModule(string videoinputId)
        {
            m_VideoInputId = videoinputId;

            EventSubscriberAttribute eventSubscriber = new EventSubscriberAttribute(
                "VideoInput/MotionEvent",
                new System.Action<object, string, System.EventArgs>(ProcessMotionEvent),
                true);

            EventManager.GetInstance().Register(this, eventSubscriber);

            StringBuilder buffer = new StringBuilder();

            // The prefix placeholder {0} is consumed here by AppendFormat, so the timestamp
            // placeholder has to be added on the next line with plain Append to survive as a
            // literal "{0}" for the later string.Format.
            buffer.AppendFormat("<{0}:Message xmlns:{0}='{1}' UtcTime=", CommonNamespaces.OnVifSchemaNamespacePrefix, CommonNamespaces.OnVifSchemaNamespace);
            buffer.Append("'{0}' PropertyOperation='Changed'>\r\n");

            buffer.AppendFormat("<{0}:Source>", CommonNamespaces.OnVifSchemaNamespacePrefix);

            buffer.AppendFormat("<{0}:SimpleItem Name='VideoSourceConfigurationToken' Value='{1}'/>\r\n", CommonNamespaces.OnVifSchemaNamespacePrefix, m_VideoInputId);
            // The analytics token is the video input id with a "vae_" prefix, so id "vs1" gives
            // "vae_vs1".
            buffer.AppendFormat("<{0}:SimpleItem Name='VideoAnalyticsConfigurationToken' Value='vae_{1}'/>\r\n", CommonNamespaces.OnVifSchemaNamespacePrefix, m_VideoInputId);
            buffer.AppendFormat("<{0}:SimpleItem Name='Rule' Value='{1}'/>\r\n", CommonNamespaces.OnVifSchemaNamespacePrefix, Name);

            buffer.AppendFormat("</{0}:Source>\r\n", CommonNamespaces.OnVifSchemaNamespacePrefix);
            buffer.AppendFormat("<{0}:Data>\r\n", CommonNamespaces.OnVifSchemaNamespacePrefix);

            buffer.AppendFormat("<{0}:SimpleItem Name='IsMotion' Value=", CommonNamespaces.OnVifSchemaNamespacePrefix);
            // Appended literally for the same reason as the timestamp placeholder; it receives
            // "true" or "false" in ProcessMotionEvent.
            buffer.Append("'{1}'/>\r\n");


            buffer.AppendFormat("</{0}:Data>\r\n", CommonNamespaces.OnVifSchemaNamespacePrefix);
            buffer.AppendFormat("</{0}:Message>\r\n", CommonNamespaces.OnVifSchemaNamespacePrefix);

            m_EventString = buffer.ToString();
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Every dictionary is scanned and a later "sensitivity" entry overwrites an earlier one,
        /// so the last match wins. Convert.ToInt32 throws on non-numeric text. Only values above
        /// zero are applied; the starting -1 also means no entry was found, and 0 or negative
        /// values change nothing.
        /// </summary>
        public void UpdateModule(System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> configs)
        {
            // Search for sensitivity
            int sensitivity = -1;
            configs.ForEach(x =>
            {
                if (x.ContainsKey("sensitivity"))
                {
                    sensitivity = System.Convert.ToInt32(x["sensitivity"]);
                }
            });

            if (sensitivity > 0)
            {
                int roiId = 1;
                System.Collections.Generic.List<PropertyDescription> properties = new System.Collections.Generic.List<PropertyDescription>();
                IService vimService = ServiceManager.GetInstance().GetService("VideoInputManagerService");

                // Tries roi_1 through roi_9 and stops at the first component that is not valid, so
                // ROIs must be numbered without gaps from 1. For example, if roi_1 and roi_2 are
                // valid and roi_3 is not, two properties are set and roi_4 is never checked.
                for (; roiId < 10; roiId++)
                {
                    if (!ServiceManager.GetInstance().IsComponentValid(m_VideoInputId + ".roi_" + roiId)) break;

                    PropertyDescription pDesc = ServiceManager.GetInstance().GetPropertyDescription(m_VideoInputId + ".roi_" + roiId + ".sensitivity");
                    pDesc.Value = sensitivity;
                    properties.Add(pDesc);
                }

                // All collected properties go to the service in one batch, and the call is skipped
                // when no ROI was found.
                if (properties.Count > 0)
                {
                    vimService.SetProperties(properties);
                }
            }
        }

        /// <summary>
        /// The reported sensitivity comes from roi_1 only, which matches UpdateModule writing the
        /// same value to every ROI. The Sensitivity item is left out when no description is found.
        /// The cell layout and its transformation are fixed constants.
        /// </summary>
        public string ConfigurationToXml()
        {
            StringBuilder buffer = new StringBuilder();

            buffer.AppendFormat("<{0}:AnalyticsModule xmlns:{0}='{1}' xmlns:{2}='{3}' Name='{4}' Type='{2}:{5}'>",
                CommonNamespaces.AnalyticsNamespacePrefix, CommonNamespaces.AnalyticsNamespace,
                CommonNamespaces.OnVifSchemaNamespacePrefix, CommonNamespaces.OnVifSchemaNamespace,
                Name, Type);

            buffer.AppendFormat("<{0}:Parameters>", CommonNamespaces.OnVifSchemaNamespacePrefix);

            PropertyDescription pDesc = ServiceManager.GetInstance().GetPropertyDescription(m_VideoInputId + ".roi_1.sensitivity");
            if (pDesc != null)
                buffer.AppendFormat("<{0}:SimpleItem Name='Sensitivity' Value='{1}'/>", CommonNamespaces.OnVifSchemaNamespacePrefix, pDesc.Value);

            buffer.AppendFormat("<{0}:ElementItem Name='Layout'>", CommonNamespaces.OnVifSchemaNamespacePrefix);

            buffer.AppendFormat("<{0}:CellLayout Columns='22' Rows='18'>", CommonNamespaces.OnVifSchemaNamespacePrefix);

            buffer.AppendFormat("<{0}:Transformation>", CommonNamespaces.OnVifSchemaNamespacePrefix);
            buffer.AppendFormat("<{0}:Translate x='-1.000000' y='-1.000000'/>", CommonNamespaces.OnVifSchemaNamespacePrefix);
            buffer.AppendFormat("<{0}:Scale x='0.00625' y='0.00834'/>", CommonNamespaces.OnVifSchemaNamespacePrefix);
            buffer.AppendFormat("</{0}:Transformation>", CommonNamespaces.OnVifSchemaNamespacePrefix);

            buffer.AppendFormat("</{0}:CellLayout>", CommonNamespaces.OnVifSchemaNamespacePrefix);
            buffer.AppendFormat("</{0}:ElementItem>", CommonNamespaces.OnVifSchemaNamespacePrefix);

            buffer.AppendFormat("</{0}:Parameters>", CommonNamespaces.OnVifSchemaNamespacePrefix);
            buffer.AppendFormat("</{0}:AnalyticsModule>", CommonNamespaces.AnalyticsNamespacePrefix);

            return buffer.ToString();
        }

        /// <summary>
        /// Describes the module type with a fixed schema: an integer Sensitivity and a CellLayout
        /// Layout as parameters, plus a message whose Source and Data items match those in the
        /// constructor's template.
        /// </summary>
        public string DescriptionToXml()
        {
            StringBuilder buffer = new StringBuilder();

            buffer.AppendFormat("<{0}:AnalyticsModuleDescription xmlns:{0}='{1}' Name='{0}:{2}'>",
                CommonNamespaces.OnVifSchemaNamespacePrefix, CommonNamespaces.OnVifSchemaNamespace,
                Type);

            buffer.AppendFormat("<{0}:Parameters>", CommonNamespaces.OnVifSchemaNamespacePrefix);

            buffer.AppendFormat("<{0}:SimpleItemDescription Name='Sensitivity' Type='{1}:integer'/>", CommonNamespaces.OnVifSchemaNamespacePrefix, CommonNamespaces.XMLSchemaNamespacePrefix);
            buffer.AppendFormat("<{0}:ElementItemDescription Name='Layout' Type='{0}:CellLayout'/>", CommonNamespaces.OnVifSchemaNamespacePrefix);

            buffer.AppendFormat("</{0}:Parameters>", CommonNamespaces.OnVifSchemaNamespacePrefix);

            buffer.AppendFormat("<{0}:Messages IsProperty='false'>", CommonNamespaces.OnVifSchemaNamespacePrefix);

            buffer.AppendFormat("<{0}:Source>", CommonNamespaces.OnVifSchemaNamespacePrefix);

            buffer.AppendFormat("<{0}:SimpleItemDescription Name='VideoSourceConfigurationToken' Type='{0}:ReferenceToken'/>", CommonNamespaces.OnVifSchemaNamespacePrefix);
            buffer.AppendFormat("<{0}:SimpleItemDescription Name='VideoAnalyticsConfigurationToken' Type='{0}:ReferenceToken'/>", CommonNamespaces.OnVifSchemaNamespacePrefix);
            buffer.AppendFormat("<{0}:SimpleItemDescription Name='Rule' Type='{1}:string'/>", CommonNamespaces.OnVifSchemaNamespacePrefix, CommonNamespaces.XMLSchemaNamespacePrefix);

            buffer.AppendFormat("</{0}:Source>", CommonNamespaces.OnVifSchemaNamespacePrefix);

            buffer.AppendFormat("<{0}:Data>", CommonNamespaces.OnVifSchemaNamespacePrefix);

            buffer.AppendFormat("<{0}:SimpleItemDescription Name='IsMotion' Type='{1}:boolean'/>", CommonNamespaces.OnVifSchemaNamespacePrefix, CommonNamespaces.XMLSchemaNamespacePrefix);

            buffer.AppendFormat("</{0}:Data>", CommonNamespaces.OnVifSchemaNamespacePrefix);

            // Argument {1} is not referenced by the format string, so the parent topic is written
            // as the literal third argument.
            buffer.AppendFormat("<{0}:ParentTopic>{2}</{0}:ParentTopic>", CommonNamespaces.OnVifSchemaNamespacePrefix, CommonNamespaces.OnVifTopicsNamespacePrefix, "tns1:RuleEngine/CellMotionDetector/Motion");

            buffer.AppendFormat("</{0}:Messages>", CommonNamespaces.OnVifSchemaNamespacePrefix);

            buffer.AppendFormat("</{0}:AnalyticsModuleDescription>", CommonNamespaces.OnVifSchemaNamespacePrefix);

            return buffer.ToString();
        }

        /// <summary>
        /// The topic returned here is the same string that ProcessMotionEvent passes to RaiseEvent.
        /// </summary>
        public string EventTopicDescriptionToXml(out string topic, out string httpEvent)
        {
            topic = "tns1:RuleEngine/CellMotionDetector/Motion";
            httpEvent = HttpConstants.HttpAnalyticMotionEvent;

            StringBuilder buffer = new StringBuilder();

            buffer.AppendFormat("<tns1:RuleEngine xmlns:{0}=\"{1}\" xmlns:{2}=\"{3}\" xmlns:{4}=\"{5}\">",
                CommonNamespaces.OnVifTopicsNamespacePrefix, CommonNamespaces.OnVifTopicsNamespace,
                CommonNamespaces.XMLSchemaNamespacePrefix, CommonNamespaces.XMLSchemaNamespace,
                     CommonNamespaces.OnVifSchemaNamespacePrefix, CommonNamespaces.OnVifSchemaNamespace);

            // AppendLine adds line breaks only around these plain elements, while the AppendFormat
            // parts run together on one line.
            buffer.AppendLine("<CellMotionDetector>");

            buffer.AppendFormat("<Motion {0}:topic=\"true\" xmlns:{0}=\"{1}\">", CommonNamespaces.WSTopicNamespacePrefix, CommonNamespaces.WSTopicNamespace);
            buffer.AppendFormat("<{0}:MessageDescription IsProperty='false'>", CommonNamespaces.OnVifSchemaNamespacePrefix);
            buffer.AppendFormat("<{0}:Source>", CommonNamespaces.OnVifSchemaNamespacePrefix);
            buffer.AppendFormat("<{0}:SimpleItemDescription Name='VideoSourceConfigurationToken' Type='{0}:ReferenceToken'/>", CommonNamespaces.OnVifSchemaNamespacePrefix);
            buffer.AppendFormat("<{0}:SimpleItemDescription Name='VideoAnalyticsConfigurationToken' Type='{0}:ReferenceToken'/>", CommonNamespaces.OnVifSchemaNamespacePrefix);
            buffer.AppendFormat("<{0}:SimpleItemDescription Name='Rule' Type='{1}:string'/>", CommonNamespaces.OnVifSchemaNamespacePrefix, CommonNamespaces.XMLSchemaNamespacePrefix);
            buffer.AppendFormat("</{0}:Source>", CommonNamespaces.OnVifSchemaNamespacePrefix);

            buffer.AppendFormat("<{0}:Data>", CommonNamespaces.OnVifSchemaNamespacePrefix);
            buffer.AppendFormat("<{0}:SimpleItemDescription Name='IsMotion' Type='{1}:boolean'/>", CommonNamespaces.OnVifSchemaNamespacePrefix, CommonNamespaces.XMLSchemaNamespacePrefix);
            buffer.AppendFormat("</{0}:Data>", CommonNamespaces.OnVifSchemaNamespacePrefix);

            buffer.AppendFormat("</{0}:MessageDescription>", CommonNamespaces.OnVifSchemaNamespacePrefix);
            buffer.AppendLine("</Motion>");

            buffer.AppendLine("</CellMotionDetector>");
            buffer.AppendLine("</tns1:RuleEngine>");

            return buffer.ToString();
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// e is expected to be an EventManagerArgs carrying a Timestamp and a "motion" entry,
        /// because args is dereferenced without a null check.
        /// </summary>
        private void ProcessMotionEvent(object sender, string topicName, System.EventArgs e)
        {
            if (m_IsActive)
            {
                // If this service is not available, the event is dropped without any message.
                IService analyticsService = ServiceManager.GetInstance().GetService("AnalyticManagerService");
                if (analyticsService != null)
                {
                    EventManagerArgs args = e as EventManagerArgs;
                    EventManagerArgs manArgs = new EventManagerArgs(args.Timestamp, "VideoCellMotionDetectorModule");

                    // Only "off", in any letter case, maps to "false"; any other text maps to
                    // "true", so "OFF" gives false and "on" gives true. A null value converts to
                    // an empty string and so also gives "true". In the date pattern, T and Z are
                    // copied as literal characters; this code does not convert the timestamp to
                    // UTC.
                    manArgs.Message = string.Format(m_EventString, args.Timestamp.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                        (string.Compare(System.Convert.ToString(args["motion"]), "off", true) == 0) ? "false" : "true");

                    // The event is raised under the module's fixed name, and its topic matches the
                    // one published by EventTopicDescriptionToXml and DescriptionToXml.
                    analyticsService.RaiseEvent("VideoCellMotionDetectorModule", "tns1:RuleEngine/CellMotionDetector/Motion", manArgs);
                }
            }
        }
        #endregion
    }
}
