/*
 * Drives page navigation through the navigation stack of the main page, which g.r.Router captures
 * once in its static constructor on first use. route maps an event name to a push, a pop or a
 * pop-to-root on that stack. navigateTo logs each page and queues its push on the main thread
 * without awaiting it. Because the stack is captured only once, Application.Current.MainPage must
 * be set before any navigation, and replacing it afterwards does not change where pages go.
 */
using System;
using Xamarin.Forms;

namespace OBREVEL {
    public static class Router {
        internal static INavigation navigation { get => g.r.Router.RootNavigation; }
        public static void navigateTo(Page page) {
            Common.DLog.TagD("===>", "Router", (String.Format("enter page: {0}", page)));
            Xamarin.Forms.Device.InvokeOnMainThreadAsync(() => navigation.PushAsync(page));
        }

        /// <summary>
        /// Turns a navigation event into a page change, on the UI thread whatever thread it
        /// arrives on; every other event is ignored.
        /// </summary>
        public static void route(Common.RxEvent routeEvent) {
            EventName name;
            // Parsing is case-sensitive, and names outside EventName are dropped before any UI
            // work is queued; a numeric string also parses, but a value with no matching case does
            // nothing.
            if (!Enum.TryParse(routeEvent.name, out name)) return;
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
                switch (name) {
                    case EventName.Back: PopPage.Invoke(); break;
                    case EventName.ScanToEntrance: navigation.PopToRootAsync(); break;
                    case EventName.OpenScan: PushScanPage.Invoke(); break;
                    case EventName.EntranceToControl: navigateTo(new ControlPage()); break;
                    case EventName.EntranceToGameLevel: navigateTo(new GameLevelPage()); break;
                    case EventName.EntranceToProgram: navigateTo(new ProgramPage()); break;
                    case EventName.EntranceToCommandPad: navigateTo(new CommandPadPage()); break;
                    case EventName.EnterSetting: navigateTo(new SettingPage()); break;
                    // For example, a GameLevelToGame event whose message holds 3 opens a GamePage
                    // at level 3.
                    case EventName.GameLevelToGame: navigateTo(new GamePage { level = (int)routeEvent.message.Value }); break;
                }
            });
        }

        internal static class PopPage {
            internal static void Invoke() {
                navigation.PopAsync();
            }
        }

        internal static class PushScanPage {
            internal static void Invoke() {
                navigation.PushAsync(new ScanPage(null, null));
            }
        }
    }
}

namespace g.r {
    internal static class Router {
        internal static readonly INavigation RootNavigation;
        internal static int NavigationDepth;
        static Router() {
            // Runs on the first access to RootNavigation, so the MainPage present at that moment
            // is the one every later navigation uses.
            RootNavigation = Xamarin.Forms.Application.Current.MainPage.Navigation;
        }
    }
}
