// Stand-in for the Android platform (Android.*, Java.*, Xamarin.Forms.Platform.Android, Forms.Init,
// Popup.Init, Essentials' Platform.Init): just what OBREVEL.Droid/src uses, so that MainActivity, the
// renderers, JsBridge and the touch bindings compile and run without a phone. The screen itself is
// AndroidPlatform (Xamarin.Forms.Platform.Android): the UI thread, the renderers of the pages shown,
// and the alerts and prompts waiting for an answer. The web view records the page it loads and the
// scripts it is asked to run; it runs no JavaScript.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Android.Content
{
    public class Context : Java.Lang.Object { }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges { Orientation = 0x80, ScreenSize = 0x400 }

    public enum ScreenOrientation { Landscape = 0, Portrait = 1 }

    public enum Permission { Denied = -1, Granted = 0 }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
        public Android.Content.PM.ScreenOrientation ScreenOrientation { get; set; }
    }

    public class Activity : Context
    {
        protected virtual void OnCreate(Bundle savedInstanceState) { }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults) { }

        /// What the launcher does: creates the activity of `assembly` marked MainLauncher and calls
        /// its OnCreate on the UI thread.
        public static Activity Launch(Assembly assembly)
        {
            var type = assembly.GetTypes().Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            return AndroidPlatform.Invoke(() =>
            {
                var activity = (Activity)System.Activator.CreateInstance(type);
                activity.OnCreate(null);
                return activity;
            });
        }
    }
}

namespace Android.OS
{
    public class Bundle { }

    public enum BuildVersionCodes { Lollipop = 21, P = 28 }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Always P (API 28) here, whatever is asked for; on a phone SdkInt reports the Android
            /// version actually running, so every version check sees 28.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.P;
        }
    }
}

namespace Android.Util
{
    public static class Log
    {
        /// <summary>
        /// Writes to standard error and returns 0, where Android's Log.e writes to the system log
        /// and returns the number of bytes written.
        /// </summary>
        public static int Error(string tag, string msg)
        {
            Console.Error.WriteLine($"E/{tag}: {msg}");
            return 0;
        }
    }
}

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        public static void UpdateIdValues() { }
    }
}

namespace Java.Lang
{
    public class Object : IDisposable
    {
        /// <summary>
        /// Releases nothing here; in Xamarin.Android, disposing a Java.Lang.Object frees its handle
        /// to the Java peer.
        /// </summary>
        public void Dispose() => Dispose(true);
        protected virtual void Dispose(bool disposing) { }
    }
}

namespace Java.Interop
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ExportAttribute : Attribute
    {
        public ExportAttribute(string name) => Name = name;
        public string Name { get; }
    }
}

namespace Android.Views
{
    public enum MotionEventActions { Down = 0, Up = 1, Move = 2, Cancel = 3, PointerDown = 5, PointerUp = 6 }

    /// A touch: the action, the index of the pointer it is about, and every pointer down (id, x, y in pixels).
    public class MotionEvent
    {
        readonly (int id, float x, float y)[] pointers;

        public MotionEvent(MotionEventActions action, int actionIndex, params (int id, float x, float y)[] pointers)
        {
            ActionMasked = action;
            ActionIndex = actionIndex;
            this.pointers = pointers;
        }

        public MotionEventActions ActionMasked { get; }
        public int ActionIndex { get; }
        public int PointerCount => pointers.Length;
        public int GetPointerId(int index) => pointers[index].id;
        public float GetX() => pointers[0].x;
        public float GetY() => pointers[0].y;

        public void GetPointerCoords(int index, PointerCoords coords)
        {
            coords.X = pointers[index].x;
            coords.Y = pointers[index].y;
        }

        public class PointerCoords : Java.Lang.Object
        {
            public float X { get; set; }
            public float Y { get; set; }
        }
    }

    public class View : Java.Lang.Object
    {
        public event EventHandler<TouchEventArgs> Touch;

        /// The screen delivers a touch to this view.
        public bool DispatchTouchEvent(MotionEvent e)
        {
            var args = new TouchEventArgs(e);
            Touch?.Invoke(this, args);
            return args.Handled;
        }

        public class TouchEventArgs : EventArgs
        {
            public TouchEventArgs(MotionEvent e) => Event = e;
            public MotionEvent Event { get; }
            public bool Handled { get; set; } = true;
        }
    }
}

namespace Android.Webkit
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class JavascriptInterfaceAttribute : Attribute { }

    public interface IValueCallback { }

    public class WebSettings
    {
        public bool JavaScriptEnabled { get; set; }
        public bool AllowFileAccess { get; set; }
        public bool AllowContentAccess { get; set; }
        public bool AllowFileAccessFromFileURLs { get; set; }
        public bool AllowUniversalAccessFromFileURLs { get; set; }
        public bool BlockNetworkLoads { get; set; }
    }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual void OnPageFinished(WebView view, string url) { }
    }

    /// Records the page it loads and the scripts it is asked to run; the page's script is played by
    /// whoever calls the interfaces added with AddJavascriptInterface.
    public class WebView : Android.Views.View
    {
        readonly List<string> scripts = new List<string>();

        public WebSettings Settings { get; } = new WebSettings();
        public string Url { get; private set; }
        public WebViewClient Client { get; private set; }
        public Dictionary<string, Java.Lang.Object> JavascriptInterfaces { get; } = new Dictionary<string, Java.Lang.Object>();
        public IReadOnlyList<string> EvaluatedScripts { get { lock (scripts) return scripts.ToList(); } }

        /// <summary>
        /// Does nothing here; on Android it turns on remote debugging of the app's web views.
        /// </summary>
        public static void SetWebContentsDebuggingEnabled(bool enabled) { }

        public void AddJavascriptInterface(Java.Lang.Object obj, string name) => JavascriptInterfaces[name] = obj;

        public void SetWebViewClient(WebViewClient client) => Client = client;

        public void LoadUrl(string url)
        {
            // Loads nothing: it records the URL and calls OnPageFinished at once on the caller's
            // thread. Android loads the page asynchronously and reports it finished later on the
            // UI thread, so here the client's handler has already run when LoadUrl returns.
            Url = url;
            Client?.OnPageFinished(this, url);
        }

        public void EvaluateJavascript(string script, IValueCallback resultCallback)
        {
            // The script is only recorded, never run, and resultCallback is never called; Android
            // runs it in the page asynchronously and hands its result to the callback.
            lock (scripts) scripts.Add(script);
        }
    }
}

namespace Rg.Plugins.Popup
{
    public static class Popup
    {
        public static void Init(Context context) { }
    }
}

namespace Xamarin.Essentials
{
    public static class Platform
    {
        /// <summary>
        /// Empty here; on Android, Init keeps the activity for the other Essentials APIs to use.
        /// </summary>
        public static void Init(Activity activity, Bundle bundle) { }

        /// <summary>
        /// Empty here; on Android it completes the Essentials permission requests waiting on this
        /// result.
        /// </summary>
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults) { }
    }
}

namespace Xamarin.Forms
{
    /// Registers a renderer for a Forms element type, as the platform assembly declares it.
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target) { }
    }

    public static class Forms
    {
        /// As the platform does: installs the platform services (the UI thread, timers, "Android"),
        /// the device info and the system resources, and registers the exported renderers.
        public static void Init(Context activity, Bundle bundle)
        {
            Device.PlatformServices = new AndroidPlatformServices();
            Device.Info = new AndroidDeviceInfo();
            DependencyService.Register<AndroidSystemResources>();
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }
        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    /// A renderer: the native view of one Forms element.
    public interface IVisualElementRenderer : IRegisterable, IDisposable
    {
        VisualElement Element { get; }
        global::Android.Views.View NativeView { get; }
        void SetElement(VisualElement element);
    }

    public abstract class ViewRenderer<TView, TNativeView> : global::Android.Views.View, IVisualElementRenderer
        where TView : View where TNativeView : global::Android.Views.View
    {
        protected ViewRenderer(Context context) => Context = context;

        public Context Context { get; }
        public TView Element { get; private set; }
        public TNativeView Control { get; private set; }
        VisualElement IVisualElementRenderer.Element => Element;
        global::Android.Views.View IVisualElementRenderer.NativeView => (global::Android.Views.View)Control ?? this;

        protected void SetNativeControl(TNativeView control) => Control = control;

        public void SetElement(VisualElement element)
        {
            var old = Element;
            Element = (TView)element;
            OnElementChanged(new ElementChangedEventArgs<TView>(old, Element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TView> e) { }
    }

    public class ViewRenderer : ViewRenderer<View, global::Android.Views.View>
    {
        public ViewRenderer(Context context) : base(context) { }
    }

    public class WebViewRenderer : ViewRenderer<WebView, global::Android.Webkit.WebView>
    {
        public WebViewRenderer(Context context) : base(context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<WebView> e)
        {
            // Only creates a bare native web view. The Forms WebViewRenderer on Android also loads
            // the element's Source and forwards navigation events, which this one never does, so
            // the native view shows a page only if LoadUrl is called on Control.
            if (Control == null) SetNativeControl(new global::Android.Webkit.WebView());
        }
    }

    public class FormsAppCompatActivity : Activity
    {
        public static int TabLayoutResource { get; set; }
        public static int ToolbarResource { get; set; }

        protected void LoadApplication(Application application) => AndroidPlatform.Load(this, application);
    }

    /// The phone's screen: the UI thread, the application shown, the renderers of the pages on
    /// screen, and the alerts and prompts waiting for an answer.
    public static class AndroidPlatform
    {
        static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        static readonly Thread uiThread;
        static int busy;
        static readonly Dictionary<VisualElement, IVisualElementRenderer> renderers = new Dictionary<VisualElement, IVisualElementRenderer>();
        static readonly List<object> dialogs = new List<object>();

        static AndroidPlatform()
        {
            uiThread = new Thread(Loop) { IsBackground = true, Name = "UI" };
            uiThread.Start();
        }

        static void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new UiSynchronizationContext());
            foreach (var action in queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                    // The screen follows the navigation that the action may have changed.
                    if (Application != null) Show(CurrentPage);
                    if (shown != null) EnablePlatform(shown);
                }
                catch (Exception e) { Console.Error.WriteLine("UI thread: " + e); }
                finally { Interlocked.Decrement(ref busy); }
            }
        }

        public static bool IsUiThread => Thread.CurrentThread == uiThread;

        public static void Post(Action action)
        {
            Interlocked.Increment(ref busy);
            queue.Add(action);
        }

        public static T Invoke<T>(Func<T> func)
        {
            if (IsUiThread) return func();
            var done = new TaskCompletionSource<T>();
            Post(() =>
            {
                try { done.SetResult(func()); }
                catch (Exception e) { done.SetException(e); }
            });
            return done.Task.GetAwaiter().GetResult();
        }

        public static void Invoke(Action action) => Invoke<object>(() => { action(); return null; });

        /// Waits until the UI thread has had nothing to do for `quiet` milliseconds, or two seconds
        /// have passed (a running animation or timer keeps it busy).
        public static void WaitIdle(int quiet = 100)
        {
            var idleSince = DateTime.Now;
            var deadline = idleSince.AddSeconds(2);
            while ((DateTime.Now - idleSince).TotalMilliseconds < quiet && DateTime.Now < deadline)
            {
                Thread.Sleep(10);
                if (Volatile.Read(ref busy) > 0) idleSince = DateTime.Now;
            }
        }

        public static Application Application { get; private set; }
        public static Context Activity { get; private set; }

        internal static void Load(Context activity, Application application)
        {
            Activity = activity;
            Application = application;
            application.PageAppearing += (s, page) => Render(page);
            application.PageDisappearing += (s, page) => Unrender(page);
            MessagingCenter.Subscribe<Page, AlertArguments>(application, "Xamarin.SendAlert", (page, args) => { lock (dialogs) dialogs.Add(args); });
            MessagingCenter.Subscribe<Page, PromptArguments>(application, "Xamarin.SendPrompt", (page, args) => { lock (dialogs) dialogs.Add(args); });
            application.SendStart();
            Show(CurrentPage);
        }

        /// The page on screen: the top of the main navigation stack (or of its modal stack).
        public static Page CurrentPage
        {
            get
            {
                var main = Application?.MainPage;
                if (main == null) return null;
                var page = main.Navigation.ModalStack.Count > 0 ? main.Navigation.ModalStack.Last() : main;
                while (page is NavigationPage nav) page = nav.CurrentPage;
                return page;
            }
        }

        static Page shown;
        static readonly PropertyInfo isPlatformEnabled = typeof(VisualElement).GetProperty("IsPlatformEnabled", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// As the renderers do on a phone: marks each element on screen as having a platform, without
        /// which Forms neither measures nor lays it out.
        internal static void EnablePlatform(Page page)
        {
            foreach (var element in new VisualElement[] { page }.Concat(Descendants(page)))
                if (!element.IsPlatformEnabled()) isPlatformEnabled.SetValue(element, true);
        }

        static bool IsPlatformEnabled(this VisualElement element) => (bool)isPlatformEnabled.GetValue(element);

        /// The screen follows the navigation: the page that left disappears, the new one appears.
        public static void Show(Page page)
        {
            if (page == shown) return;
            shown?.SendDisappearing();
            shown = page;
            if (page == null) return;
            EnablePlatform(page);
            page.Layout(new Rectangle(Point.Zero, Device.Info.ScaledScreenSize));
            page.SendAppearing();
        }

        /// Alerts (AlertArguments) and prompts (PromptArguments) waiting for an answer, oldest first.
        public static IReadOnlyList<object> Dialogs { get { lock (dialogs) return dialogs.ToList(); } }

        public static void Answer(object dialog, string answer)
        {
            lock (dialogs) dialogs.Remove(dialog);
            if (dialog is AlertArguments alert) alert.SetResult(answer == "yes" || answer == alert.Accept);
            else if (dialog is PromptArguments prompt) prompt.SetResult(answer == "cancel" ? null : answer);
        }

        public static IVisualElementRenderer RendererOf(VisualElement element)
        {
            lock (renderers) return renderers.TryGetValue(element, out var r) ? r : null;
        }

        static IEnumerable<VisualElement> Descendants(Element root) =>
            ((IElementController)root).LogicalChildren.OfType<VisualElement>().SelectMany(c => new[] { c }.Concat(Descendants(c)));

        static void Render(Page page)
        {
            foreach (var element in Descendants(page))
            {
                lock (renderers) if (renderers.ContainsKey(element)) continue;
                var renderer = Registrar.Registered.GetHandlerForObject<IVisualElementRenderer>(element, Activity);
                if (renderer == null) continue;
                lock (renderers) renderers[element] = renderer;
                renderer.SetElement(element);
            }
        }

        static void Unrender(Page page)
        {
            foreach (var element in Descendants(page))
            {
                IVisualElementRenderer renderer;
                lock (renderers)
                {
                    if (!renderers.TryGetValue(element, out renderer)) continue;
                    renderers.Remove(element);
                }
                renderer.Dispose();
            }
        }

        class UiSynchronizationContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => AndroidPlatform.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state) => AndroidPlatform.Invoke(() => d(state));
        }
    }

    class AndroidPlatformServices : IPlatformServices
    {
        public bool IsInvokeRequired => !AndroidPlatform.IsUiThread;
        public void BeginInvokeOnMainThread(Action action) => AndroidPlatform.Post(action);
        public Ticker CreateTicker() => new QueueTicker();
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
        public string GetHash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input)));
        public string GetMD5Hash(string input) => GetHash(input);
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10, NamedSize.Small => 12, NamedSize.Large => 22, _ => 14
        };
        public Color GetNamedColor(string name) => Color.Default;
        /// <summary>
        /// Always Light; on a phone it follows the system's dark-mode setting.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => new System.Net.Http.HttpClient().GetStreamAsync(uri, cancellationToken);
        /// <summary>
        /// Throws here, where the Android platform gives the app its isolated storage.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
        /// <summary>
        /// Prints the URI instead of opening it in another app.
        /// </summary>
        public void OpenUriAction(Uri uri) => Console.WriteLine($"[open] {uri}");
        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => AndroidPlatform.Post(() =>
            {
                if (!callback()) timer.Dispose();
            }), null, interval, interval);
        }
        public string RuntimePlatform => Device.Android;
        public void QuitApplication() { }
        /// <summary>
        /// Every view measures 100 x 40, whatever its content and constraints. On a phone the
        /// renderer measures the native control, so layouts that depend on native sizes come out
        /// differently here.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 40));

        class QueueTicker : Ticker
        {
            Timer timer;
            protected override void EnableTimer() => timer = new Timer(_ => AndroidPlatform.Post(() => SendSignals()), null, 16, 16);
            protected override void DisableTimer() => timer?.Dispose();
        }
    }

    /// A landscape phone of 1600 x 900 pixels at twice the density: 800 x 450 on the Forms scale.
    class AndroidDeviceInfo : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(1600, 900);
        public override Size ScaledScreenSize => new Size(800, 450);
        public override double ScalingFactor => 2;
    }

    class AndroidSystemResources : ISystemResourcesProvider
    {
        /// <summary>
        /// An empty dictionary, so the device styles Forms looks up are empty here; the Android
        /// provider fills them with the platform's text styles.
        /// </summary>
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }
}
