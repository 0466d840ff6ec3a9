using System;
using Common;
using Xamarin.Forms;
using FoundationBle;
using FoundationBle.Extensions;

using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;

namespace OBREVEL
{
    public partial class GameLevelPage : ContentPage
    {
        internal FSharpFunc<string, Unit> log;

        /// <summary>
        /// gameLevel1Selected
        /// </summary>
        public void OnLevel1Selected(Object o, EventArgs e)
        {
            this.log.Invoke($"level 1 selected: {o}");

            // The sender must be a LevelBoxView, or the cast throws; tapping a locked level does
            // nothing.
            var box = (LevelBoxView)o;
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
            EventName name = EventName.GameLevelToGame;
            // The chosen level number, 1 to 4, goes with the event so the game page knows which
            // level to open.
            RxPublisher.Publish(name.ToString(), index);
        }

        internal FSharpList<LevelBoxView> boxes;

        public void UpdateState()
        {
            int index = 0;
            // Boxes are matched to levels by position, so the list must hold at most four boxes in
            // level order, or indexing levelEnum throws.
            foreach (var box in this.boxes)
            {
                FlyState.Level[] levelEnum = { FlyState.Level.Level1, FlyState.Level.Level2, FlyState.Level.Level3, FlyState.Level.Level4 };
                int score = FlyData.Store.getLevelScore(levelEnum[index]);
                UInt16[] tolerances = FlyState.stageStarTolerances[index];

                int starLockList = FlyData.Store.getLevelStarLockState(levelEnum[index]);

                int i = 0;
                int[] starLockStateList = { 1, 1, 1, 1, 1 };
                // The lock state is an integer whose decimal digits are read from the left and
                // written from slot 4 downwards; a '1' digit unlocks a star (0) and any other
                // digit locks it. Example: 101 gives {1,1,0,1,0}. More than five digits overflows
                // the array.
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

            // Clears the option after disposing so the disposable is released only once.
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
            EventName name = EventName.Back;
            RxPublisher.Publish(name.ToString());
        }

        /// <summary>
        /// OnBleClicked
        /// </summary>
        /// <param name="o"></param>
        /// <param name="e"></param>
        public void OnBleClicked(Object o, EventArgs e)
        {
            // The scan page opens only when no device is connected.
            if (FlyControl.Current.IsDeviceConnected)
            {
                return;
            }

            EventName name = EventName.OpenScan;
            RxPublisher.Publish(name.ToString());
        }
    }
}
