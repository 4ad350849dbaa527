// Stand-in for the device's Ion framework: its profiler, which only marks the start and end of a step in the log.
using System;

namespace Ion.Framework.Helpers
{
    public static class ProfilerHelper
    {
        public static void Start(string name, string category)
        {
            Console.Error.WriteLine(String.Format("[profiler] {0}/{1} started", category, name));
        }

        public static void Stop(string name, string category)
        {
            Console.Error.WriteLine(String.Format("[profiler] {0}/{1} stopped", category, name));
        }
    }
}
