/*
 * A timed level page built on the base control page: `level` (2 by default) picks a `LevelRule`
 * that is started with a function returning both pads' current info. Success stores the time,
 * publishes `LevelPassed`, shows a snack bar and updates the best time. Failure shows a toast and
 * the start button again. The level rule reports its callbacks off the UI thread, so UI updates in
 * them are posted to the main thread. The next-level button pushes a fresh page for `level + 1`,
 * up to level 4.
 */
using System;
using System.Reactive.Linq;

using Xamarin.Forms;
using Plugin.SimpleAudioPlayer;
using Microsoft.FSharp.Core;
using FoundationBle;
using Plugin.Hud;

namespace OBREVEL
{
    [Serializable]
    public class GamePage : BaseControlPage<GamePage>
    {
        /// <summary>
        /// Levels 2 to 4 are used here; see `getRule` for the mapping.
        /// </summary>
        internal int level = 2;

        [field: NonSerialized]
        internal FSharpFunc<string, Microsoft.FSharp.Core.Unit> log = Common.CommonModule.log;

        [field: NonSerialized]
        internal Xamarin.Forms.Button startButton;

        [field: NonSerialized]
        internal StackLayout snackBar;

        [field: NonSerialized]
        internal Button nextButton;

        [field: NonSerialized]
        internal Label snackMessageLabel;

        [field: NonSerialized]
        internal Label historyLabel;

        [field: NonSerialized]
        internal Label currentLabel;

        [field: NonSerialized]
        internal FSharpOption<IDisposable> popDisposable = null;

        [field: NonSerialized]
        internal LevelRule rule;

        /// <summary>
        /// The base constructor has already loaded the XAML for `GamePage`, so these names resolve.
        /// </summary>
        public GamePage()
        {
            startButton = this.FindByName<Button>("startButton");
            snackBar = this.FindByName<StackLayout>("snackBar");
            nextButton = this.FindByName<Button>("nextButton");
            snackMessageLabel = this.FindByName<Label>("snackMessageLabel");
            historyLabel = this.FindByName<Label>("historyLabel");
            currentLabel = this.FindByName<Label>("currentLabel");
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            DisplayTime();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // `rule` is null until Start is pressed, hence the null-conditional call.
            rule?.Stop();
        }

        public void DisplayTime()
        {
            // The stored best time is in milliseconds, shown in seconds: 12345 shows as 12.35.
            this.historyLabel.Text = Common.Util.Format2Float(AppRecord.GetHistorySpeed(level) / 1000.0);
        }

        public void StartClicked(Object o, EventArgs e)
        {
            this.startButton.IsVisible = false;


            this.HideSnackBar();


            var audioPlayer = CrossSimpleAudioPlayer.Current;


            this.rule = this.getRule();

            // This may run off the main thread, so the snack bar and the time are shown on the UI
            // thread.
            this.rule.OnSuccess = FuncConvert.FromAction<int>((time) =>
            {
                // The int level is cast to the `FlyState.Level` enum.
                FlyData.Store.passLevel((FlyState.Level)level, time);
                EventExtensions.PublishEvent(EventName.LevelPassed, level);

                Device.BeginInvokeOnMainThread(() =>
                {
                    ShowSnackBar(time);
                    DisplayTime();
                });


                // The same player sounds on both success and failure.
                audioPlayer.Play();

            });

            this.rule.OnFailed = FuncConvert.FromAction<string>((reason) =>
            {
                // A null reason falls back to the generic failure text.
                CrossHud.Current.ShowToast(reason ?? I18n.LevelFail);
                Device.BeginInvokeOnMainThread(() => this.startButton.IsVisible = true);

                audioPlayer.Play();

                return;
            });

            // The running timer reports milliseconds from the timer thread, and the label shows
            // seconds.
            rule.OnStep = FuncConvert.FromAction<int>(time => Device.BeginInvokeOnMainThread(() => this.currentLabel.Text = Common.Util.Format2Float(time / 1000.0)));
            // Start receives a function rather than a snapshot, so the rule reads the pads' info
            // whenever it calls it.
            rule.Start(FuncConvert.FromFunc<Microsoft.FSharp.Core.Unit, Tuple<ControlPadInfo, ControlPadInfo>>(_ => Tuple.Create(this.LeftPad.PadInfo, this.RightPad.PadInfo)));
        }

        public void ShowSnackBar(int t)
        {
            this.snackBar.IsVisible = true;
            // The next button appears only below level 4, matching the limit in `NextLevel`.
            this.nextButton.IsVisible = this.level < 4;

            log.Invoke($"ShowSnackBar: {t}");

            this.snackMessageLabel.Text = String.Format(I18n.Congrats, this.level, Common.Util.Format2Float(t / 1000.0));
        }
        public void HideSnackBar()
        {
            this.snackBar.IsVisible = false;
        }
        public void CloseSnackBar(Object o, EventArgs e)
        {
            this.HideSnackBar();
        }

        public void NextLevel(Object o, EventArgs e)
        {
            // Requires the application's main page to be a `NavigationPage`; otherwise the cast
            // throws.
            Xamarin.Forms.NavigationPage navigation = (Xamarin.Forms.NavigationPage)Xamarin.Forms.Application.Current.MainPage;

            if (this.level < 4)
            {
                Device.InvokeOnMainThreadAsync(() =>
                {
                    // `level` is set after the constructor runs, which is fine because
                    // `DisplayTime` first reads it in `OnAppearing`.
                    GamePage controlPage = new GamePage() { level = this.level + 1 };

                    // Carries over whether sending stops when the page is hidden.
                    controlPage.AutoStopSend = this.AutoStopSend;

                    NavigationPage.SetHasNavigationBar(controlPage, false);

                    navigation.PushAsync(controlPage);
                });
            }
        }

        internal LevelRule getRule()
        {
            // Level 2 gives `LevelRule2`, 3 gives `LevelRule3` and 4 gives `LevelRule4`; any other
            // level, such as 1, gives `LevelRule1`.
            switch (this.level - 2)
            {
                case 0:
                    return new LevelRule2();
                case 1:
                    return new LevelRule3();
                case 2:
                    return new LevelRule4();
                default:
                    return new LevelRule1();
            }
        }
    }

    [Serializable]
    public class ControlViewModel
    {
        /// <summary>
        /// Always returns an empty string.
        /// </summary>
        public string Title
        {
            get
            {
                return "";
            }
        }
    }
}
