using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Xunit;

// The app is one process-wide whole (one Bluetooth layer, one navigation stack): tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OBREVEL.Tests
{
    static class TestSupport
    {
        [ModuleInitializer]
        internal static void Setup()
        {
            var prefs = Path.Combine(Path.GetTempPath(), "obrevel-tests-" + Environment.ProcessId);
            Directory.CreateDirectory(prefs);
            Environment.SetEnvironmentVariable("OBREVEL_PREFS_DIR", prefs);
        }

        /// Waits up to five seconds for what the radio, the timers or the UI thread do.
        public static void WaitUntil(Func<bool> condition, string what)
        {
            var deadline = DateTime.Now.AddSeconds(5);
            while (!condition())
            {
                if (DateTime.Now > deadline) throw new TimeoutException("waited for " + what);
                Thread.Sleep(10);
            }
        }
    }
}
