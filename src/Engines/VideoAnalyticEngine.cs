/*
 * Built-in engine that the manager creates for each registered video input. Its id is 'vae_' plus
 * the input id, the key the manager checks to avoid duplicates. It holds one cell-motion rule and
 * one module for that input when the video.motion feature is supported, otherwise none. Start and
 * Stop do no work and always report success.
 */
using System.Collections.Generic;
using System.Linq;
using Ion.Framework;
using Ion.Framework.Core;
using Ion.Services.Analytics.Common;
using Ion.Services.Core;

namespace Ion.Services.Analytics.Engines
{
    public class VideoAnalyticEngine : IAnalyticEngine
    {
        string m_VideoInputId;
        List<IAnalyticRule> m_Rules = new List<IAnalyticRule>();
        List<IAnalyticModule> m_Modules = new List<IAnalyticModule>();
        
        public VideoAnalyticEngine(string videoInputId)
        {
            m_VideoInputId = videoInputId;
            // Comparing with true treats a null answer as unsupported, which leaves both lists
            // empty.
            if (ProductManager.GetInstance().IsFeatureSupported("video.motion") == true)
            {
                //create internal analytics rules/modules

                //create video motion rule/module
                VideoCellMotionDetectorRule rule = new VideoCellMotionDetectorRule(m_VideoInputId);
                VideoCellMotionDetectorModule module = new VideoCellMotionDetectorModule(m_VideoInputId);
                m_Rules.Add(rule);
                m_Modules.Add(module);
            }
        }
        #region IAnalyticEngine members
        public string Name
        {
            get
            {
                return "Video.Analytics.Engine";
            }
        }
        /// <summary>
        /// Always enabled; the setter discards its value.
        /// </summary>
        public bool Enabled
        {
            get
            {
                return true;
            }
            set
            {
            }
        }
        public string UniqueId
        {
            get
            {
                return "vae_" + m_VideoInputId;
            }
        }
        /// <summary>
        /// The setter ignores its value, so the input id stays the one given to the constructor.
        /// </summary>
        public string SourceId
        {
            get
            {
                return m_VideoInputId;
            }
            set
            {
            }
        }
        public AnalyticEngineType AnalyticEngineType
        {
            get
            {
                return AnalyticEngineType.VIDEO;
            }
        }
        public IEnumerable<IAnalyticModule> AnalyticModules
        {
            get
            {
                return m_Modules.AsEnumerable();
            }
        }
        public IEnumerable<IAnalyticRule> AnalyticRules
        {
            get
            {
                return m_Rules.AsEnumerable();
            }
        }
        /// <summary>
        /// There is nothing to start or stop, so both calls return true.
        /// </summary>
        public bool Start()
        {
            return true;
        }

        public bool Stop()
        {
            return true;
        }
        #endregion
    }
}
