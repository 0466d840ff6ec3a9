using System;
using Xamarin.Forms;

namespace OBREVEL
{
    /// A pad's reading as the level rules sample it: its angle in degrees, and its distance from the
    /// centre as a share of the radius.
    public class ControlPadInfo
    {
        public readonly double Angle;
        public readonly double Ratio;
        public readonly double RatioX;
        public readonly double RatioY;

        public ControlPadInfo(double angle, double ratio, double ratioX, double ratioY)
        {
            Angle = angle;
            Ratio = ratio;
            RatioX = ratioX;
            RatioY = ratioY;
        }
    }

    /// A touch that a pad follows: its id and where it is.
    public class IdPoint
    {
        public readonly string Id;
        public readonly double X;
        public readonly double Y;

        public IdPoint(string id, double x, double y)
        {
            Id = id;
            X = x;
            Y = y;
        }
    }

    /// A round image button that shows whether its function is on.
    public class CircleBgButton : ImageButton
    {
        bool isSelected;

        public CircleBgButton()
        {
            CornerRadius = 25;
            BackgroundColor = Color.Gray;
        }

        public bool IsSelected
        {
            get => isSelected;
            set
            {
                isSelected = value;
                BackgroundColor = value ? Color.Orange : Color.Gray;
            }
        }
    }

    public enum SeekBarOrientation { Horizontal, Vertical }

    public static class ViewExtensions
    {
        /// Lays a view of a seek bar out across the bar: filling its width, its height, or neither.
        public static void SetFill(this View view, bool fillHeight, bool fillWidth)
        {
            AbsoluteLayout.SetLayoutFlags(view, (fillWidth ? AbsoluteLayoutFlags.WidthProportional : AbsoluteLayoutFlags.None)
                                                | (fillHeight ? AbsoluteLayoutFlags.HeightProportional : AbsoluteLayoutFlags.None));
            AbsoluteLayout.SetLayoutBounds(view, new Rectangle(0, 0, fillWidth ? 1 : AbsoluteLayout.AutoSize, fillHeight ? 1 : AbsoluteLayout.AutoSize));
        }
    }
}
