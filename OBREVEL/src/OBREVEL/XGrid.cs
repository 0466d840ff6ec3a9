/*
 * A Grid that republishes touch input as four events (down, move, up and ended), each backed by
 * its own F# event. Callers call TouchDown, TouchMove, TouchUp or TouchEnded, which trigger the
 * matching event with this grid as sender and the touches wrapped in XTouchEventArgs. Handlers
 * subscribe through the OnTouch events, whose add and remove accessors forward to each F# event's
 * Publish.
 */
using Microsoft.FSharp.Control;
using Xamarin.Forms;

namespace OBREVEL
{
    public class XGrid:Grid
    {
        private readonly FSharpEvent<XTouchEventHandler, XTouchEventArgs> touchDown = new FSharpEvent<XTouchEventHandler, XTouchEventArgs>();
        private readonly FSharpEvent<XTouchEventHandler, XTouchEventArgs> touchMove = new FSharpEvent<XTouchEventHandler, XTouchEventArgs>();
        private readonly FSharpEvent<XTouchEventHandler, XTouchEventArgs> touchUp = new FSharpEvent<XTouchEventHandler, XTouchEventArgs>();
        private readonly FSharpEvent<XTouchEventHandler, XTouchEventArgs> touchEnd = new FSharpEvent<XTouchEventHandler, XTouchEventArgs>();

        public event XTouchEventHandler OnTouchDown
        {
            add { touchDown.Publish.AddHandler(value); }
            remove { touchDown.Publish.RemoveHandler(value); }
        }
        /// <summary>
        /// The string-keyed map of Points is passed to handlers as given, with no filtering or
        /// copying here.
        /// </summary>
        public void TouchDown(Microsoft.FSharp.Collections.FSharpMap<string,Point>touches)
        {
            touchDown.Trigger(this, new XTouchEventArgs(touches));
        }

        public event XTouchEventHandler OnTouchMove
        {
            add { touchMove.Publish.AddHandler(value); }
            remove { touchMove.Publish.RemoveHandler(value); }
        }
        public void TouchMove(Microsoft.FSharp.Collections.FSharpMap<string, Point> touches)
        {
            touchMove.Trigger(this, new XTouchEventArgs(touches));
        }

        public event XTouchEventHandler OnTouchUp
        {
            add { touchUp.Publish.AddHandler(value); }
            remove { touchUp.Publish.RemoveHandler(value); }
        }
        public void TouchUp(Microsoft.FSharp.Collections.FSharpMap<string, Point> touches)
        {
            touchUp.Trigger(this, new XTouchEventArgs(touches));
        }

        public event XTouchEventHandler OnTouchEnded
        {
            add { touchEnd.Publish.AddHandler(value); }
            remove { touchEnd.Publish.RemoveHandler(value); }
        }
        public void TouchEnded()
        {
            // Ended takes no touches, so handlers receive an empty map rather than null.
            touchEnd.Trigger(this, new XTouchEventArgs(Microsoft.FSharp.Collections.MapModule.Empty<string, Point>()));
        }
    }
}
