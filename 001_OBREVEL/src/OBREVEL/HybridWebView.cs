using System;
using Xamarin.Forms;

namespace OBREVEL
{
    /// <summary>
    /// Xamarin.Forms view exposing a bindable Uri for a platform renderer to load.
    /// </summary>
    public class HybridWebView : View
    {
        public static readonly BindableProperty UriProperty = BindableProperty.Create(
            propertyName: "Uri",
            returnType: typeof(string),
            declaringType: typeof(HybridWebView),
            defaultValue: "");
        public string Uri
        {
            get { return (string)GetValue(UriProperty); }
            set { SetValue(UriProperty, value); }
        }

    }
}
