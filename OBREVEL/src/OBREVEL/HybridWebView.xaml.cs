/*
 * A WebView that carries a Uri string as a bindable property and holds one F# callback that takes
 * a string. Callers register the callback and later invoke it with a string argument.
 */
using System;
using Xamarin.Forms;

namespace OBREVEL
{
    public class HybridWebView : WebView
    {
        internal static readonly BindableProperty UriProperty = BindableProperty.Create(
            propertyName: "Uri",
            returnType: typeof(string),
            declaringType: typeof(HybridWebView),
            defaultValue: default(string));

        public string Uri
        {
            get { return (string)GetValue(UriProperty); }
            set { SetValue(UriProperty, value); }
        }


        public Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.Unit> Action { get; set; }

        public void RegisterAction(Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.Unit> action)
        {
            Action = action;
        }
        /// <summary>
        /// Calls whichever callback RegisterAction stored last, so RegisterAction must run first;
        /// registering again replaces the earlier callback.
        /// </summary>
        public void InvokeAction(string action)
        {
            Action.Invoke(action);
        }
    }
}
