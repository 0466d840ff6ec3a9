using System;
using Android.Content;
using Android.OS;
using Android.Webkit;
using OBREVEL;
using OBREVEL.Droid;
using Common;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using AndroidWebView = Android.Webkit.WebView;

using Microsoft.FSharp.Core;
using Xamarin.Essentials;

[assembly: ExportRenderer(typeof(HybridWebView), typeof(HybridWebViewRenderer))]

namespace OBREVEL.Droid
{
    /// <summary>
    /// Renderer that loads a bundled asset page, exposes the Bridge object to its scripts and runs
    /// scripts published as ExecuteJs events.
    /// </summary>
    public class HybridWebViewRenderer : WebViewRenderer
    {
        internal FSharpFunc<string, Unit> log;
        internal FSharpOption<IDisposable> updateDisposable;

        public HybridWebViewRenderer(Context context) : base(context) {
            log = new AppFunctions.TouchBindings.DebugLogger("HybridWebViewRenderer");
        }
        protected override void OnElementChanged(ElementChangedEventArgs<global::Xamarin.Forms.WebView> evt) {
            base.OnElementChanged(evt);
            if (evt.NewElement != null) {
                AndroidWebView nativeWebView = this.Control;
                HybridWebView control = (HybridWebView)evt.NewElement;

                WebSettings settings = nativeWebView.Settings;
                settings.JavaScriptEnabled = true;
                settings.AllowFileAccess = true;
                settings.AllowContentAccess = true;
                // Pages come from file URLs but may not read other files or cross origins through
                // them.
                settings.AllowFileAccessFromFileURLs = false;
                settings.AllowUniversalAccessFromFileURLs = false;
                settings.BlockNetworkLoads = false;
                // Remote debugging of web contents requires API 19 or higher, and is left off in
                // release builds.
#if DEBUG
                if ((int)Build.VERSION.SdkInt >= 19) {
                    AndroidWebView.SetWebContentsDebuggingEnabled(true);
                }
#endif

                // The subscription is kept so Dispose can end it; otherwise published scripts
                // would keep reaching a web view that is gone. One kept from an earlier element
                // ends here.
                if (updateDisposable != null) {
                    updateDisposable.Value.Dispose();
                }
                updateDisposable = FSharpOption<IDisposable>.Some(RxPublisher.OnEvent.Subscribe(delegate(RxEvent e) {
                    string name = e.name;
                    FSharpOption<object> message = e.message;
                    EventName eventName;
                    // Event names that are not EventName members are ignored, and only
                    // ExecuteJs is acted on.
                    if (Enum.TryParse(name, out eventName)) {
                        switch (eventName) {
                            case EventName.ExecuteJs:
                                // EvaluateJavascript must run on the main thread, while events may
                                // be published from any thread.
                                Device.InvokeOnMainThreadAsync(delegate {
                                    // The event message must hold a string, otherwise the cast
                                    // throws.
                                    nativeWebView.EvaluateJavascript((string)message.Value, null);
                                });
                                break;
                        }
                    }
                }));

                // Bridge allows JavaScript to call methods on .NET
                nativeWebView.AddJavascriptInterface(new JsBridge(this.Context), "Bridge");
                nativeWebView.SetWebViewClient(new HybridWebViewClient());
                nativeWebView.LoadUrl(PrintfModule.PrintFormatToStringThen(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string>("file:///android_asset/%s")).Invoke(control.Uri));
                log.Invoke(FSharpFunc<HybridWebView, AndroidWebView>.InvokeFast(
                    PrintfModule.PrintFormatToStringThen(new PrintfFormat<FSharpFunc<HybridWebView, FSharpFunc<AndroidWebView, FSharpFunc<string, string>>>, Unit, string, string>("OnElementChanged: %O, %O, uri: %s")),
                    control,
                    nativeWebView,
                    control.Uri));
            }
        }
        
        // ReSharper disable once OptionalParameterHierarchyMismatch
        protected override void Dispose(bool disposing) {
            log.Invoke("android renderer Disposed");
            // The option stays null until a non-null element arrives, so disposing earlier skips
            // the unsubscribe.
            if (updateDisposable != null) {
                updateDisposable.Value.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
