// Stand-in for the device's Ion framework: the health of each service, with its error codes.
using System.Collections.Generic;

namespace Ion.Services.Core
{
    public enum HealthCheckState
    {
        Unknown,
        Ok,
        Error
    }

    public enum HealthCheckErrorCode
    {
        CRITICAL_DATABASE,
        CRITICAL_INITIALISATION
    }

    public class HealthCheckManager
    {
        private static HealthCheckManager m_Instance = new HealthCheckManager();
        private readonly Dictionary<string, HealthCheckState> m_States = new Dictionary<string, HealthCheckState>();
        private readonly Dictionary<string, List<HealthCheckErrorCode>> m_ErrorCodes = new Dictionary<string, List<HealthCheckErrorCode>>();

        public static HealthCheckManager GetInstance()
        {
            return m_Instance;
        }

        public static void Reset()
        {
            m_Instance = new HealthCheckManager();
        }

        public HealthCheckState this[string identifier]
        {
            get
            {
                HealthCheckState state;
                return m_States.TryGetValue(identifier, out state) ? state : HealthCheckState.Unknown;
            }
            set
            {
                m_States[identifier] = value;
            }
        }

        public void AddErrorCode(string identifier, HealthCheckErrorCode code)
        {
            GetErrorCodes(identifier).Add(code);
        }

        public List<HealthCheckErrorCode> GetErrorCodes(string identifier)
        {
            if (!m_ErrorCodes.ContainsKey(identifier))
                m_ErrorCodes[identifier] = new List<HealthCheckErrorCode>();
            return m_ErrorCodes[identifier];
        }
    }
}
