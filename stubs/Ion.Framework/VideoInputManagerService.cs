// Stand-in for the device's VideoInputManagerService: its video inputs, each with ROIs roi_1..roi_N and their
// properties, answered by path ("<videoinput>.roi_<n>[.<property>]"). It announces its inputs and their motion
// on the event bus, as the device does when a video source comes up and when its motion detector fires.
using System;
using System.Collections.Generic;
using System.Linq;
using Ion.Framework.Core;
using Ion.Framework.Service;

namespace Ion.Services.Video
{
    [ServiceIdentifier("VideoInputManagerService")]
    public class VideoInputManagerService : BaseService
    {
        private readonly string[] m_VideoInputIds;
        private readonly Dictionary<string, object> m_Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public VideoInputManagerService(int roiCount, params string[] videoInputIds)
          : base("videoinput", true)
        {
            m_VideoInputIds = videoInputIds;
            foreach (string videoInputId in videoInputIds)
            {
                for (int roi = 1; roi <= roiCount; roi++)
                {
                    string path = String.Format("{0}.roi_{1}.", videoInputId, roi);
                    m_Properties[path + "enabled"] = false;
                    m_Properties[path + "position"] = "0,0,1,1";
                    m_Properties[path + "sensitivity"] = 50;
                    m_Properties[path + "framecount"] = 4;
                    m_Properties[path + "alarmondelay"] = 0;
                    m_Properties[path + "alarmoffdelay"] = 0;
                    m_Properties[path + "motiononthreshold"] = 4;
                }
            }
        }

        public override bool IsComponentValid(string path)
        {
            return m_Properties.Keys.Any(x => x.StartsWith(path + ".", StringComparison.OrdinalIgnoreCase));
        }

        public override PropertyDescription GetPropertyDescription(string path)
        {
            object value;
            if (!m_Properties.TryGetValue(path, out value))
                return null;
            return new PropertyDescription { Name = path.Substring(path.LastIndexOf('.') + 1), AlternateName = path, Value = value };
        }

        public override void SetProperties(List<PropertyDescription> properties)
        {
            foreach (PropertyDescription property in properties)
            {
                if (!m_Properties.ContainsKey(property.AlternateName))
                    throw new ArgumentException("Unknown property " + property.AlternateName);
                m_Properties[property.AlternateName] = property.Value;
            }
        }

        public void RegisterVideoSources()
        {
            foreach (string videoInputId in m_VideoInputIds)
            {
                EventManagerArgs args = new EventManagerArgs(videoInputId);
                args.Args.Add("videoinput", videoInputId);
                EventManager.GetInstance().Fire(this, "VideoInput/RegisterVideoSource", args);
            }
        }

        public void DetectMotion(string videoInputId, bool motion)
        {
            EventManagerArgs args = new EventManagerArgs(videoInputId);
            args.Args.Add("videoinput", videoInputId);
            args.Args.Add("motion", motion ? "on" : "off");
            EventManager.GetInstance().Fire(this, "VideoInput/MotionEvent", args);
        }
    }
}
