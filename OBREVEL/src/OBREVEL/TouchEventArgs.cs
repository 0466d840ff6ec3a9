using System;
using Microsoft.FSharp.Collections;
using Xamarin.Forms;

namespace OBREVEL
{
    /// The touches of one XGrid event, by touch id.
    public class XTouchEventArgs : EventArgs
    {
        public readonly FSharpMap<string, Point> Touches;

        public XTouchEventArgs(FSharpMap<string, Point> touches) => Touches = touches;
    }

    /// Where a control pad's stick stands: its angle, its offset on each axis as a share of the
    /// radius, and its distance from the centre, as a share and in units.
    public class ControlPadEventArgs : EventArgs
    {
        public ControlPadEventArgs(double angle, double ratioX, double ratioY, double ratioDistance, double distance)
        {
            Angle = angle;
            RatioX = ratioX;
            RatioY = ratioY;
            RatioDistance = ratioDistance;
            Distance = distance;
        }

        public double Angle { get; }
        public double RatioX { get; }
        public double RatioY { get; }
        public double RatioDistance { get; }
        public double Distance { get; }
    }
}
