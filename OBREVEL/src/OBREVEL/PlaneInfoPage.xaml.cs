/*
 * Holds one shared view model that exposes ble and battery image file names in two forms: as
 * BehaviorSubjects, which hand new subscribers the latest name at once, and as plain string
 * properties read from those subjects. Property change notifications go through an F# event that
 * backs the INotifyPropertyChanged event. changeBleImage sets both images from the connection
 * state and then notifies both properties. changeBatteryImage only pushes a battery image when
 * connected and raises no notification.
 */
using System.ComponentModel;
using System.Reactive.Subjects;
using Microsoft.FSharp.Control;
using Xamarin.Forms;

namespace OBREVEL
{
    public class PlaneInfoViewModel : INotifyPropertyChanged
    {
        private static readonly PlaneInfoViewModel currentInstance = new PlaneInfoViewModel();
        public static PlaneInfoViewModel Current => currentInstance;

        private readonly FSharpEvent<PropertyChangedEventHandler, PropertyChangedEventArgs> changedEvent = new FSharpEvent<PropertyChangedEventHandler, PropertyChangedEventArgs>();

        private readonly BehaviorSubject<string> onBleImage = new BehaviorSubject<string>("ble_02.png");
        public BehaviorSubject<string> OnBleImage => onBleImage;

        /// <summary>
        /// Returns the subject's current value, which is either the last name pushed or the initial
        /// "ble_02.png".
        /// </summary>
        public string BleImage => OnBleImage.Value;

        private readonly BehaviorSubject<string> onBatteryImage = new BehaviorSubject<string>("battery_05.png"); 
        public BehaviorSubject<string> OnBatteryImage => onBatteryImage;

        public string BatteryImage => OnBatteryImage.Value;

        /// <summary>
        /// Passing false leaves the subject unchanged, and neither branch triggers the changed
        /// event.
        /// </summary>
        internal void changeBatteryImage(bool connected)
        {
            if (connected)
            {
                OnBatteryImage.OnNext("battery_01.png");
            }
        }

        public void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = "")
        {
            changedEvent.Trigger(this, new PropertyChangedEventArgs(name));
        }

        event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
        {
            add { changedEvent.Publish.AddHandler(value); }
            remove { changedEvent.Publish.RemoveHandler(value); }
        }

        internal void changeBleImage(bool connected)
        {
            if (connected)
            {
                onBleImage.OnNext("ble_01.png");
                onBatteryImage.OnNext("battery_01.png");
            }
            else
            {
                onBleImage.OnNext("ble_02.png");
                onBatteryImage.OnNext("battery_05.png");
            }
            // Both notifications are raised after both subjects are updated, so a handler for
            // either property reads the new pair.
            changedEvent.Trigger(this, new PropertyChangedEventArgs("BleImage"));
            changedEvent.Trigger(this, new PropertyChangedEventArgs("BatteryImage"));
        }
    }
}
