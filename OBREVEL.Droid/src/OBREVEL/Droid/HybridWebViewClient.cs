/*
 * Supplies the web view client that the hybrid renderer installs; its page-finished override only
 * passes the call through to the base client.
 */
using Android.App;
using Android.Content;
using Android.Webkit;

namespace OBREVEL.Droid
{
    public class HybridWebViewClient : WebViewClient
    {
        // ReSharper disable once RedundantOverriddenMember
        public override void OnPageFinished(WebView view, string uri) {
            base.OnPageFinished(view, uri);
        }
    }
}
