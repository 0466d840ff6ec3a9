using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace OBREVEL
{
    /// The first page: one button for each place the app goes, and the Bluetooth icon.
    public class EntrancePage : ContentPage
    {
        public EntrancePage()
        {
            this.LoadFromXaml(typeof(EntrancePage));
        }

        public void OnControlClicked(object o, EventArgs e) => EventExtensions.PublishEvent(EventName.EntranceToControl);

        public void OnGameClicked(object o, EventArgs e) => EventExtensions.PublishEvent(EventName.EntranceToGameLevel);

        public void OnProgramClicked(object o, EventArgs e) => EventExtensions.PublishEvent(EventName.EntranceToProgram);

        public void OnCommandPadClicked(object o, EventArgs e) => EventExtensions.PublishEvent(EventName.EntranceToCommandPad);

        public void OnSettingClicked(object o, EventArgs e) => EventExtensions.PublishEvent(EventName.EnterSetting);

        public void OnBleClicked(object o, EventArgs e) => EventExtensions.PublishEvent(EventName.OpenScan);
    }
}
