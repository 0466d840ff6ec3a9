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

        /// Waits (five seconds unless told) for what the radio, the timers or the UI thread do.
        public static void WaitUntil(Func<bool> condition, string what, int seconds = 5)
        {
            var deadline = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > deadline) throw new TimeoutException("waited for " + what);
                Thread.Sleep(10);
            }
        }
    }
}

namespace OBREVEL.Tests
{
    using System.Linq;
    using Xamarin.Forms;
    using Xamarin.Forms.Platform.Android;

    /// The app started once for all tests, as the launcher starts it (MainActivity.OnCreate).
    static class StartedApp
    {
        static readonly Lazy<Android.App.Activity> activity =
            new Lazy<Android.App.Activity>(() => Android.App.Activity.Launch(typeof(Droid.MainActivity).Assembly));

        public static void Start()
        {
            _ = activity.Value;
            AndroidPlatform.WaitIdle();
        }

        public static Page Screen => AndroidPlatform.Invoke(() => AndroidPlatform.CurrentPage);

        /// Goes back to the entrance page, as the tests begin there.
        public static void Home()
        {
            Start();
            AndroidPlatform.Invoke(() => { AndroidPlatform.Application.MainPage.Navigation.PopToRootAsync(false); });
            AndroidPlatform.WaitIdle();
        }

        public static void Publish(EventName name, object message = null)
        {
            if (message == null) EventExtensions.PublishEvent(name);
            else EventExtensions.PublishEvent(name, message);
            AndroidPlatform.WaitIdle();
        }

        public static void Tap(string name)
        {
            AndroidPlatform.Invoke(() => ((IButtonController)Screen.FindByName(name)).SendClicked());
            AndroidPlatform.WaitIdle();
        }
    }
}
