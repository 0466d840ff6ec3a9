/*
 * Shows the four game levels as boxes with lock state, best time and stars, and turns a tap on an
 * unlocked box into a GameLevelToGame event carrying the level number. The constructor finds the
 * boxes by name in level order. UpdateState then reads each level's score and star mask from
 * FlyData.Store and hands them to UpdateLevelState. The page refreshes when it appears and again
 * on each LevelPassed event while it is shown.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using Common;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using FoundationBle;

using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;

namespace OBREVEL
{
    public partial class GameLevelPage : ContentPage
    {
        internal FSharpFunc<string, Unit> log;

        public GameLevelPage()
        {
            this.LoadFromXaml(typeof(GameLevelPage));
            log = FuncConvert.FromAction<string>(msg => DLog.TagD("===>", "GameLevelPage", msg));
            // The list order is the level order: UpdateState pairs the nth box with the nth level,
            // score and tolerance entry, so reordering these names would put one level's data on
            // another's box.
            boxes = ListModule.OfSeq(new[] { "level1Box", "level2Box", "level3Box", "level4Box" }.Select(this.FindByName<LevelBoxView>));
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            UpdateState();
            // UpdateState runs once here for the current records; the subscription then refreshes
            // on each LevelPassed event, posted to the main thread because the box properties are
            // UI state.
            levelDisposable = FSharpOption<IDisposable>.Some(RxPublisher.OnEvent
                .Where(e => e.name == EventName.LevelPassed.ToString())
                .Subscribe(e => Device.BeginInvokeOnMainThread(UpdateState)));
        }

        /// <summary>
        /// Shows one level's box: its name with the best time and the stars earned, and locked
        /// until the level before it is passed.
        /// </summary>
        public static void UpdateLevelState(GameLevelPage page, int index, LevelBoxView box, int score, int[] starLockStateList, ushort[] tolerances)
        {
            // AppRecord.LevelPassed is compared with the zero-based index: with a value of 1,
            // boxes 0 and 1 are open and boxes 2 and 3 are locked.
            box.IsLocked = index > AppRecord.LevelPassed;
            var stars = new string('*', starLockStateList.Count(state => state == 0));
            var name = string.Format(I18n.LevelFormat, index + 1);
            // A score of zero or less means no recorded time, so only the name shows; otherwise
            // the score is read as milliseconds, e.g. 12345 is formatted from 12.345.
            box.LevelText = score > 0 ? $"{name} {Common.Util.Format2Float(score / 1000.0)}s {stars}" : name;
            box.LevelImage = box.IsLocked ? "level_locked.png" : $"level_{index + 1}.png";
        }

        /// <summary>
        /// gameLevel1Selected
        /// </summary>
        public void OnLevel1Selected(Object o, EventArgs e)
        {
            this.log.Invoke($"level 1 selected: {o}");

            var box = (LevelBoxView)o;
            // A locked box ignores the tap; the number passed on is one-based, unlike the index in
            // UpdateState.
            if(box.IsLocked)
            {
                return;
            }

            this.EnterGame(1);
        }

        /// <summary>
        /// gameLevel2Selected
        /// </summary>
        public void OnLevel2Selected(Object o, EventArgs e)
        {
            this.log.Invoke("level 2 selected");

            var box = (LevelBoxView)o;
            if (box.IsLocked)
            {
                return;
            }

            this.EnterGame(2);
        }

        /// <summary>
        /// gameLevel3Selected
        /// </summary>
        public void OnLevel3Selected(Object o, EventArgs e)
        {
            this.log.Invoke("level 3 selected");

            var box = (LevelBoxView)o;
            if (box.IsLocked)
            {
                return;
            }

            this.EnterGame(3);
        }

        /// <summary>
        /// gameLevel4Selected
        /// </summary>
        public void OnLevel4Selected(Object o, EventArgs e)
        {
            this.log.Invoke("level 4 selected");

            var box = (LevelBoxView)o;
            if (box.IsLocked)
            {
                return;
            }

            this.EnterGame(4);
        }

        public void EnterGame(int index)
        {
            RxPublisher.Publish(EventName.GameLevelToGame.ToString(), index);
        }

        internal FSharpList<LevelBoxView> boxes;

        public void UpdateState()
        {
            // index grows with each box and picks the level enum, score, tolerances and star mask
            // for it; the four entries match the four boxes built in the constructor.
            int index = 0;
            foreach (var box in this.boxes)
            {
                FlyState.Level[] levelEnum = { FlyState.Level.Level1, FlyState.Level.Level2, FlyState.Level.Level3, FlyState.Level.Level4 };
                int score = FlyData.Store.getLevelScore(levelEnum[index]);
                UInt16[] tolerances = FlyState.stageStarTolerances[index];

                int starLockList = FlyData.Store.getLevelStarLockState(levelEnum[index]);

                int i = 0;
                int[] starLockStateList = { 1, 1, 1, 1, 1 };
                // The mask's decimal digits are written into the array from its end: 101 gives
                // "101", which sets entries 4, 3 and 2 to 0, 1 and 0, so two stars show; entries
                // with no digit stay 1.
                foreach (var star in (starLockList.ToString()).ToCharArray())
                {
                    if (star == '1')
                    {
                        starLockStateList[4-i] = 0;
                    } else
                    {
                        starLockStateList[4-i] = 1;
                    }
                    i++;
                }

                GameLevelPage.UpdateLevelState(this, index, box, score, starLockStateList, tolerances);

                index++;
            }
        }

        internal FSharpOption<IDisposable> levelDisposable;

        /// <summary>
        /// OnDisappearing
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // An F# None option is null in .NET, so the check skips disposal when nothing is
            // subscribed, and resetting to null keeps a second call from disposing again.
            FSharpOption<IDisposable> value = this.levelDisposable;
            if (value != null)
            {
                value.Value.Dispose();
            }
            this.levelDisposable = null;
        }

        /// <summary>
        /// Back
        /// </summary>
        /// <param name="o"></param>
        /// <param name="e"></param>
        public void Back(Object o, EventArgs e)
        {
            RxPublisher.Publish(EventName.Back.ToString());
        }

        /// <summary>
        /// OnBleClicked
        /// </summary>
        /// <param name="o"></param>
        /// <param name="e"></param>
        public void OnBleClicked(Object o, EventArgs e)
        {
            // The scan screen opens only while no device is connected; otherwise the tap does
            // nothing.
            if (FlyControl.Current.IsDeviceConnected)
            {
                return;
            }

            RxPublisher.Publish(EventName.OpenScan.ToString());
        }
    }
}
