/*
 * Draws a round control pad as a 40 by 40 rocker image inside an absolute layout and tracks where
 * the rocker sits. Touch input enters through OnDown and OnMove, which turn grid pixels into an
 * offset from the pad centre. Every movement path then runs through MoveCenterTo, MoveTo and
 * CircleConstraint, which keeps the rocker's centre within the pad's radius. CircleConstraint
 * stores angle, ratios and distance in the pad fields and raises OnPadMove, so every move fires
 * the event, even one that changes nothing. PadInfo and the Pad properties report those stored
 * values.
 */
using System;
using Xamarin.Forms;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Control;

namespace OBREVEL
{
    [Serializable]
    public class ControlPadView : ContentView
    {
        /// <summary>
        /// Backs OnPadMove; CircleConstraint fires it through PadMove after each move.
        /// </summary>
        internal FSharpEvent<ControlPadEventHandler, ControlPadEventArgs> padMove;
        /// <summary>
        /// Moved only through TranslationX and TranslationY, which place its top-left corner, so
        /// its centre is the translation plus half its size.
        /// </summary>
        internal Image rocker;
        /// <summary>
        /// These fields are filled by CircleConstraint. The angle is in degrees from Atan2 with y
        /// growing downward. The axis ratios lie in [-1, 1] and the overall ratio in [0, 1], and
        /// the distance is clamped to the pad radius.
        /// </summary>
        internal double padAngle;
        internal double padRatio;
        internal double padRatioX;
        internal double padRatioY;
        internal double padDistance;

        public ControlPadView()
        {
            padMove = new FSharpEvent<ControlPadEventHandler, ControlPadEventArgs>();
            rocker = new Image { Source = "rocker.png", WidthRequest = 40, HeightRequest = 40 };
            Content = new AbsoluteLayout { Children = { rocker } };
            // Centred once the rocker has its size.
            rocker.SizeChanged += (sender, e) => Reset();
        }

        /// <summary>A finger goes down at (x, y), in pixels of the touch grid that holds the pad:
        /// the rocker's centre goes there, held inside the circle.</summary>
        public void OnDown(double x, double y)
        {
            OnMove(x, y);
        }

        /// <summary>A finger moves to (x, y), in pixels of the touch grid.</summary>
        public void OnMove(double x, double y)
        {
            // Touch pixels are divided by the scaling factor to reach layout units, except on iOS,
            // where they are used as they are.
            double scale = string.Equals(Device.RuntimePlatform, "iOS") ? 1d : Device.Info.ScalingFactor;
            // The pad's place in the grid: the offsets of the pad and of each layout around it.
            double left = 0, top = 0;
            // Stops at the first XGrid ancestor or at a parent that is not a VisualElement, and
            // the XGrid's own offset is not added.
            for (Element e = this; e is VisualElement v && !(v is XGrid); e = e.Parent)
            {
                left += v.X;
                top += v.Y;
            }
            // Example: scale 2 and a pad 200 wide at left 50, with a touch at x 400, give 400 / 2
            // - 50 - 100 = 50. The rocker's centre goes 50 units right of the pad centre, and
            // CircleConstraint keeps it within 100.
            MoveCenterTo(FSharpOption<double>.Some(x / scale - left - Center.X),
                         FSharpOption<double>.Some(y / scale - top - Center.Y));
        }

        /// <summary>Occurs when pad moved.</summary>
        public event ControlPadEventHandler OnPadMove
        {
            add
            {
                padMove.Publish.AddHandler(value);
            }
            remove
            {
                padMove.Publish.RemoveHandler(value);
            }
        }

        /// <summary>
        /// Half the width only, the same limit CircleConstraint uses; the height plays no part.
        /// </summary>
        public double Radius
        {
            get
            {
                return (Width / 2);
            }
        }

        public Image Rocker
        {
            get
            {
                return rocker;
            }
        }

        /// <summary>
        /// Raises OnPadMove with the values in this order; CircleConstraint passes padRatio as
        /// ratioDistance.
        /// </summary>
        public void PadMove(double angle, double ratioX, double ratioY, double ratioDistance,
                            double distance)
        {
            ControlPadView view = this;
            view.padMove.Trigger(view, new ControlPadEventArgs(angle, ratioX, ratioY,
                                                               ratioDistance, distance));
        }

        /// <summary>
        /// In the pad's own coordinates, the same space as the rocker's translation.
        /// </summary>
        public Point Center
        {
            get
            {
                return new Point((Width / 2), (Height / 2));
            }
        }

        public Point RockerCenter
        {
            get
            {
                return
                    new Point(((rocker.TranslationX + (rocker.Width / 2))),
                              ((rocker.TranslationY + (rocker.Height / 2))));
            }
        }

        /// <summary>
        /// Offset of the rocker's centre from the pad centre, with positive x to the right and
        /// positive y down.
        /// </summary>
        public Point RockerCenterRel
        {
            get
            {
                ControlPadView view = this;
                Point padCenter = view.Center;
                double padCenterX = padCenter.X;
                double padCenterY = padCenter.Y;
                return
                    new Point((((view.rocker.TranslationX + (view.rocker.Width / 2)) -
                                padCenterX)),
                              (((view.rocker.TranslationY + (view.rocker.Height / 2)) -
                                padCenterY)));
            }
        }

        /// <summary>
        /// Example: a pad 200 wide has radius 100 and centre (100, 100), and a rocker 40 wide has
        /// its centre at (250, 100). Distance 150 exceeds 100, so the rocker is set back along
        /// angle 0 to TranslationX 100 + 100 - 20 = 180, which puts its centre on the right edge.
        /// The event gets angle 0, ratioX 1, ratioY 0, ratio 1 and distance 100.
        /// </summary>
        public void CircleConstraint()
        {
            ControlPadView view = this;
            double padRadius = view.Width / 2;
            double rockerRadius = view.rocker.Width / 2;
            Point rockerCenter = view.RockerCenter;
            double posX = rockerCenter.X;
            double posY = rockerCenter.Y;
            double controlPadCenterX = view.Center.X;
            double controlPadCenterY = view.Center.Y;
            double x = posX - controlPadCenterX;
            double y = posY - controlPadCenterY;
            // Atan2(0, 0) is 0, so a centred rocker reports angle 0 with all ratios 0.
            double angle = Math.Atan2(y, x);
            double distance = rockerCenter.Distance(view.Center);
            // Only the rocker's centre is held on the circle, so the image can reach past the pad
            // edge by up to its own radius.
            if (distance > padRadius)
            {
                view.rocker.TranslationX = (padRadius * Math.Cos(angle)) - rockerRadius +
                                           controlPadCenterX;
                view.rocker.TranslationY = (padRadius * Math.Sin(angle)) - rockerRadius +
                                           controlPadCenterY;
            }
            // The values come from the clamped distance rather than the new position, so the
            // ratios never pass 1.
            double limitedDistance = Math.Min(distance, padRadius);
            double limitedX = limitedDistance * Math.Cos(angle);
            double limitedY = limitedDistance * Math.Sin(angle);
            view.padAngle = (angle * 180) / Math.PI;
            view.padRatio = limitedDistance / padRadius;
            view.padRatioX = (limitedX / padRadius);
            view.padRatioY = (limitedY / padRadius);
            view.padDistance = limitedDistance;
            view.PadMove(view.padAngle, view.padRatioX, view.padRatioY, view.padRatio,
                         view.padDistance);
        }

        /// <summary>
        /// A None argument keeps the rocker's current translation on that axis. Either way
        /// CircleConstraint runs and the event fires.
        /// </summary>
        public void MoveTo([OptionalArgument] FSharpOption<double> x, [OptionalArgument] FSharpOption<double> y)
        {
            ControlPadView view = this;
            double newX = Operators.DefaultArg<double>(x, view.rocker.TranslationX);
            double newY = Operators.DefaultArg<double>(y, view.rocker.TranslationY);
            view.rocker.TranslationX = newX;
            view.rocker.TranslationY = newY;
            view.CircleConstraint();
        }

        public void MoveTo(Point point)
        {
            ControlPadView view = this;
            view.MoveTo(FSharpOption<double>.Some(point.X), FSharpOption<double>.Some(point.Y));
        }

        public void Move(Point point)
        {
            ControlPadView view = this;
            view.Move(FSharpOption<double>.Some(point.X), FSharpOption<double>.Some(point.Y));
        }

        /// <summary>
        /// Shifts the rocker by the given amounts, None meaning no shift on that axis, then goes
        /// through MoveTo's clamp.
        /// </summary>
        public void Move([OptionalArgument] FSharpOption<double> x, [OptionalArgument] FSharpOption<double> y)
        {
            ControlPadView view = this;
            double dx = Operators.DefaultArg<double>(x, 0);
            double dy = Operators.DefaultArg<double>(y, 0);
            Point target = new Point((view.rocker.TranslationX + dx),
                                     (view.rocker.TranslationY + dy));
            view.MoveTo(target);
        }

        /// <summary>
        /// Takes the wanted centre as an offset from the pad centre, None meaning 0. It turns that
        /// into a top-left translation by subtracting the rocker's half width on both axes, which
        /// fits the square rocker.
        /// </summary>
        public void MoveCenterTo([OptionalArgument] FSharpOption<double> x, [OptionalArgument] FSharpOption<double> y)
        {
            ControlPadView view = this;
            double offsetX = Operators.DefaultArg<double>(x, 0);
            double offsetY = Operators.DefaultArg<double>(y, 0);
            double rockerRadius = (view.rocker.Width / 2);
            Point padCenter = view.Center;
            double padCenterX = padCenter.X;
            double padCenterY = padCenter.Y;
            Point target = new Point(((padCenterX + offsetX) - rockerRadius),
                                     ((padCenterY + offsetY) - rockerRadius));
            view.MoveTo(target);
        }

        public void MoveCenterTo(Point point)
        {
            ControlPadView view = this;
            view.MoveCenterTo(FSharpOption<double>.Some(point.X), FSharpOption<double>.Some(point.Y));
        }

        /// <summary>
        /// Centres the rocker, so the stored values drop to zero and the event fires once more.
        /// </summary>
        public void Reset()
        {
            ControlPadView view = this;
            FSharpOption<double> x = FSharpOption<double>.Some(0);
            FSharpOption<double> y = FSharpOption<double>.Some(0);
            view.MoveCenterTo(x, y);
        }

        public double PadAngle
        {
            get
            {
                return padAngle;
            }
        }

        public double PadRatio
        {
            get
            {
                return padRatio;
            }
        }

        public double PadRatioX
        {
            get
            {
                return padRatioX;
            }
        }

        public double PadRatioY
        {
            get
            {
                return padRatioY;
            }
        }

        public double PadDistance
        {
            get
            {
                return padDistance;
            }
        }

        /// <summary>
        /// Carries the angle and the three ratios; padDistance is not included.
        /// </summary>
        public ControlPadInfo PadInfo
        {
            get
            {
                ControlPadView view = this;
                return
                    new ControlPadInfo(view.PadAngle, view.PadRatio, view.PadRatioX,
                                       view.PadRatioY);
            }
        }
    }
}
