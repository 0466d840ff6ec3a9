/*
 * A reusable view that exposes a level image, a level text and a locked flag as bindable
 * properties, and binds its own XAML to itself so that markup can read those values directly.
 */
using Plugin.BLE.Abstractions.Contracts;
using Xamarin.Forms;

namespace OBREVEL
{
    /// <summary>
    /// Each value is pinned explicitly, so MidSpeed stays 4 and LowSpeed stays 5 even though they
    /// are listed after Turbo, and reordering the members would not change the numbers.
    /// </summary>
    public enum IconState
    {
        Default = 0,
        HighSpeed = 1,
        Timeslot = 2,
        Turbo = 3,
        MidSpeed = 4,
        LowSpeed = 5,
    }

    public partial class LevelBoxView : ContentView
    {
        public LevelBoxView()
        {
            InitializeComponent();
            // Because the view is its own binding context, bindings in its XAML resolve against
            // LevelImage, IsLocked and LevelText rather than against whatever context the parent
            // passes down.
            BindingContext = this;
        }

        public static readonly BindableProperty LevelImageProperty = BindableProperty.Create(
            propertyName: "LevelImage",
            returnType: typeof(string),
            declaringType: typeof(LevelBoxView),
            defaultValue: default(string));

        public static readonly BindableProperty IsLockedProperty = BindableProperty.Create(
            propertyName: "IsLocked",
            returnType: typeof(bool),
            declaringType: typeof(LevelBoxView),
            defaultValue: default(bool));

        public string LevelImage
        {
            get => (string)GetValue(LevelImageProperty);
            set => SetValue(LevelImageProperty, value);
        }

        public bool IsLocked
        {
            get => (bool)GetValue(IsLockedProperty);
            set => SetValue(IsLockedProperty, value);
        }

        public string LevelText
        {
            get => (string)GetValue(LevelTextProperty);
            set => SetValue(LevelTextProperty, value);
        }

        /// <summary>
        /// This is declared after its wrapper property, which is harmless: all static fields are
        /// initialized before any instance can call GetValue.
        /// </summary>
        public static readonly BindableProperty LevelTextProperty = BindableProperty.Create(
            propertyName: "LevelText",
            returnType: typeof(string),
            declaringType: typeof(LevelBoxView),
            defaultValue: default(string));
    }
}
