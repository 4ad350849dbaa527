// Stand-in for the device's Ion framework: its logger.
using System;

namespace Ion.Framework.Logging
{
    public enum TraceModule
    {
        IONFRAMEWORK,
        IONANALYTIC
    }

    public interface ILogger
    {
        void Log(TraceModule module, string message, Exception exception);
    }

    public class IonLogger : ILogger
    {
        private static readonly IonLogger m_Instance = new IonLogger();

        public static IonLogger GetInstance()
        {
            return m_Instance;
        }

        public void Log(TraceModule module, string message, Exception exception)
        {
            Console.Error.WriteLine(String.Format("[{0}] {1}{2}", module, message, exception == null ? String.Empty : ": " + exception.Message));
        }
    }
}
