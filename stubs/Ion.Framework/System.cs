// Stand-in for the device's Ion framework: its settings and its reboot. ConfigurationSettings.IsEmulator
// comes from the setting ION_EMULATOR; a reboot is only logged, this machine is never restarted.
using System;
using Ion.Framework.Logging;

namespace Ion.Services.Core
{
    public class ConfigurationSettings
    {
        private static readonly ConfigurationSettings m_Instance = new ConfigurationSettings();

        public static ConfigurationSettings GetInstance()
        {
            return m_Instance;
        }

        public bool IsEmulator
        {
            get { return String.Equals(Environment.GetEnvironmentVariable("ION_EMULATOR"), "true", StringComparison.OrdinalIgnoreCase); }
        }
    }

    public static class SystemReboot
    {
        public static void DelayedReboot(int milliseconds)
        {
            IonLogger.GetInstance().Log(TraceModule.IONFRAMEWORK, String.Format("Reboot requested in {0} ms (not carried out)", milliseconds), null);
        }
    }
}
