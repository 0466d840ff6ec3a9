/*
 * Exposes methods that page scripts call through the web view's Bridge object and turns most of
 * them into events on the shared publisher. The two-argument calls log the name and JSON text and
 * publish them as a SendMsgToApp tuple. The one-argument getMsgFromApp answers synchronously with
 * JSON instead of publishing. goBack publishes a Back event. Scripts see the names given in the
 * Export attributes, not the C# method names.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Android.Webkit;
using Java.Interop;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Xamarin.Essentials;
using Xamarin.Forms;
using Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

// ReSharper disable All

namespace OBREVEL.Droid
{
    // The JavaScript interface object must have a @JavascriptInterface annotation.
    public partial class JsBridge : Java.Lang.Object
    {
        internal FSharpFunc<string, Unit> log = new AppFunctions.TouchBindings.DebugLogger("JsBridge");

        /// <summary>
        /// The context is accepted but not kept.
        /// </summary>
        public JsBridge(Android.Content.Context context) {
        }

        [JavascriptInterface]
        [Export("sendMsgToApp")]
        public void SendMsgToApp(string name, string json) {
            log.Invoke(FSharpFunc<string, string>.InvokeFast(
                PrintfModule.PrintFormatToStringThen(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string>("sendMsgToApp name: %s, json: %s")),
                name,
                json));
            // Page messages reach the shared app as a (name, json) tuple under the SendMsgToApp
            // event.
            RxPublisher.Publish(EventName.SendMsgToApp.ToString(), new Tuple<string, string>(name, json));
        }
        
        [JavascriptInterface]
        [Export("getMsgFromApp")]
        public void GetMsgFromApp(string name, string json) {
            log.Invoke(FSharpFunc<string, string>.InvokeFast(
                PrintfModule.PrintFormatToStringThen(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string>("getMsgFromApp name: %s, json: %s")),
                name,
                json));
            // This overload publishes under SendMsgToApp as well, so subscribers cannot tell it
            // apart from SendMsgToApp.
            RxPublisher.Publish(EventName.SendMsgToApp.ToString(), new Tuple<string, string>(name, json));
        }
        
        [JavascriptInterface]
        [Export("getMsgFromApp")]
        public string GetMsgFromApp(string name) {
            // The name becomes the value of a single "data" key, so an input of abc returns
            // {"data":"abc"} because the map serializes as a JSON object.
            FSharpMap<string, string> jsonMap = new FSharpMap<string, string>(new[] { new Tuple<string, string>("data", name) });
            return JsonConvert.SerializeObject(jsonMap);
        }
        
        [JavascriptInterface]
        [Export("goBack")]
        public void GoBack() {
            // Only the event name is published, with no message.
            RxPublisher.Publish(EventName.Back.ToString());
        }
    }
}
