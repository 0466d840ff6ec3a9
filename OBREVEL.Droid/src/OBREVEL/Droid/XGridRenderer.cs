/*
 * Renders the shared XGrid on Android and links native touch events on the view to the grid
 * through F# touch bindings. The logger is created in the constructor, before any element change
 * uses it. On each element change the renderer logs, then detaches the handler kept from the old
 * element. For a new element it builds a tracker that holds this renderer and an empty touch map,
 * and attaches a handler made from that tracker.
 */
using Android.Content;
using Android.Views;
using OBREVEL.Droid;
using Android.Runtime;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using AppFunctions;
using Xamarin.Essentials;
using Xamarin.Forms.Platform.Android;
// ReSharper disable All

[assembly: Xamarin.Forms.ExportRenderer(typeof(OBREVEL.XGrid), typeof(OBREVEL.Droid.XGridRenderer))]

namespace OBREVEL.Droid
{
    public class XGridRenderer : Xamarin.Forms.Platform.Android.ViewRenderer {
        internal FSharpFunc<string, Unit> log;
        /// <summary>
        /// Kept between element changes so that the same handler instance attached earlier can be
        /// detached later.
        /// </summary>
        internal System.EventHandler<View.TouchEventArgs> touchHandler;

        protected override void OnElementChanged(Xamarin.Forms.Platform.Android.ElementChangedEventArgs<Xamarin.Forms.View> e) {
            base.OnElementChanged(e);
            // The curried printf formats the new element with %s and the control with %O; a
            // removed element (no new one) formats as an empty string.
            log.Invoke(FSharpFunc<string, Android.Views.View>.InvokeFast(
                PrintfModule.PrintFormatToStringThen(new PrintfFormat<FSharpFunc<string, FSharpFunc<Android.Views.View, string>>, Unit, string, string>("OnElementChanged %s, control: %O")),
                e.NewElement?.ToString(),
                this.Control));
            if (this.Control != null) {
                log.Invoke("this.Control <> null");
            }
            // Touches on this view reach the grid's touch events through the tracker.
            if (e.OldElement != null) {
                // This has to run before touchHandler is replaced below, because it removes the
                // handler that was attached for the old element.
                new TouchBindings.TouchDetacher(this).Invoke(touchHandler);
            }
            if (e.NewElement != null) {
                // The touch map starts empty for each new element, so touches tracked for an
                // earlier element are not carried over.
                var tracker = new TouchBindings.TouchTracker {
                    @this = new FSharpRef<XGridRenderer>(this),
                    touchMap = new FSharpRef<FSharpMap<string, Xamarin.Forms.Point>>(MapModule.Empty<string, Xamarin.Forms.Point>())
                };
                // The converter ignores the sender and returns the tracker, which serves as the
                // per-event touch function passed to the factory.
                touchHandler = new TouchBindings.TouchHandlerFactory().Invoke(
                    FSharpFunc<object, FSharpFunc<View.TouchEventArgs, Unit>>.FromConverter(sender => tracker));
                new TouchBindings.TouchAttacher(this).Invoke(touchHandler);
            }
        }

        public XGridRenderer(Context context) : base(context) {
            log = new AppFunctions.TouchBindings.DebugLogger("XGridRenderer");
        }
    }
}
