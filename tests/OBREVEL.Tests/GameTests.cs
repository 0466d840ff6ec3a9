/*
 * Tests the training game from the level select page of the started app. It plays level 1 by
 * holding the sticks, and checks the stored best time, the message and the unlocking of level 2.
 * Each test resets the level record and level 1's time before opening the game, and Dispose
 * returns home. LevelRuleTests feeds each rule fixed stick samples at time 0 to drive its steps,
 * its miss counters and its success and failure callbacks. It also uses a short timeout to check
 * the failure path and the order of reported steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.FSharp.Core;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;
using static OBREVEL.Tests.TestSupport;

namespace OBREVEL.Tests
{
    /// The training game from the started app: the level select page and a run of level 1.
    public class GameTests : IDisposable
    {
        public GameTests()
        {
            StartedApp.Home();
            // Resets the progress and level 1's time, so the lock states and stored time checked
            // below start from nothing.
            AppRecord.LevelPassed = 0;
            AppRecord.SetHistorySpeed(1, 0);
            StartedApp.Tap("gameButton");
        }

        public void Dispose() => StartedApp.Home();

        static void TapBox(string name) => AndroidPlatform.Invoke(() =>
        {
            var box = StartedApp.Screen.FindByName<LevelBoxView>(name);
            ((TapGestureRecognizer)box.GestureRecognizers[0]).SendTapped(box);
        });

        static GamePage StartLevel1()
        {
            TapBox("level1Box");
            WaitUntil(() => StartedApp.Screen is GamePage, "the game page");
            StartedApp.Tap("startButton");
            return (GamePage)StartedApp.Screen;
        }

        static void Hold(ControlPadView pad, double x, double y) =>
            AndroidPlatform.Invoke(() => pad.MoveCenterTo(FSharpOption<double>.Some(x), FSharpOption<double>.Some(y)));

        [Fact]
        public void PassingLevel1StoresTheTimeAndOpensLevel2()
        {
            var levels = (GameLevelPage)StartedApp.Screen;
            // With no level passed, only level 1 is open; tapping the locked level 2 stays on the
            // select page.
            Assert.Equal(new[] { false, true, true, true }, levels.boxes.Select(b => b.IsLocked));
            TapBox("level2Box");
            Assert.IsType<GameLevelPage>(StartedApp.Screen);

            // A game page left without a run started goes quietly.
            TapBox("level1Box");
            WaitUntil(() => StartedApp.Screen is GamePage, "the game page");
            // The page is made to disappear before any run starts; then Back is published.
            AndroidPlatform.Invoke(() => ((IPageController)StartedApp.Screen).SendDisappearing());
            StartedApp.Publish(EventName.Back);

            var game = StartLevel1();
            var onUiThread = new System.Collections.Concurrent.ConcurrentBag<bool>();
            foreach (var label in new[] { game.historyLabel, game.currentLabel })
                label.PropertyChanged += (s, e) => { if (e.PropertyName == "Text") onUiThread.Add(AndroidPlatform.IsUiThread); };
            // The right stick is held up until level 1 moves to its second step, then held down
            // until the run ends.
            Hold(game.rightPad, 0, -40);
            WaitUntil(() => ((LevelRule1)game.rule).step == 1, "level 1's second step", 10);
            Hold(game.rightPad, 0, 40);
            WaitUntil(() => AndroidPlatform.Invoke(() => game.snackBar.IsVisible), "the snack bar", 10);

            Assert.True(AppRecord.GetHistorySpeed(1) >= 4000);
            // The time is stored in milliseconds and shown in seconds with two decimals in the
            // invariant culture: 4210 ms is written as "4.21".
            var seconds = (AppRecord.GetHistorySpeed(1) / 1000.0).ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            Assert.Equal($"Level 1 passed in {seconds} s!", game.snackMessageLabel.Text);
            Assert.Equal(seconds, AndroidPlatform.Invoke(() => game.historyLabel.Text));
            Assert.All(onUiThread, Assert.True);
            StartedApp.Publish(EventName.Back);
            // Passing level 1 unlocks level 2.
            Assert.Equal(new[] { false, false, true, true }, levels.boxes.Select(b => b.IsLocked));
        }

        [Fact]
        public void AMovedLeftStickFailsLevel1AndTheRunCanStartAgain()
        {
            var game = StartLevel1();
            Assert.False(game.startButton.IsVisible);
            // Holding the left stick down makes level 1 fail. The start button comes back, no time
            // is stored and no snack bar is shown.
            Hold(game.leftPad, 0, 40);
            WaitUntil(() => AndroidPlatform.Invoke(() => game.startButton.IsVisible), "the start button back", 10);
            Assert.Equal(0, AppRecord.GetHistorySpeed(1));
            Assert.False(game.snackBar.IsVisible);
            AndroidPlatform.Invoke(() => game.leftPad.Reset());
        }
    }

    /// Each rule's branches, sample by sample.
    public class LevelRuleTests
    {
        /// <summary>
        /// The left stick takes the given angle and ratio, while the right stick is always at full
        /// ratio; both positions are 0.
        /// </summary>
        static Tuple<ControlPadInfo, ControlPadInfo> Sticks(double leftAngle, double rightAngle, double leftRatio = 1) =>
            Tuple.Create(new ControlPadInfo(leftAngle, leftRatio, 0, 0), new ControlPadInfo(rightAngle, 1, 0, 0));

        static List<string> Run(LevelRule rule, IEnumerable<Tuple<ControlPadInfo, ControlPadInfo>> samples)
        {
            var results = new List<string>();
            // Results are recorded in order as "success" or "failed". Every sample is checked at
            // time 0 after Prepare(0).
            rule.OnSuccess = FuncConvert.FromAction<int>(time => results.Add("success"));
            rule.OnFailed = FuncConvert.FromAction<string>(reason => results.Add("failed"));
            rule.Prepare(0);
            foreach (var sample in samples) rule.Check(0, sample);
            return results;
        }

        static IEnumerable<Tuple<ControlPadInfo, ControlPadInfo>> Repeat(int count, double leftAngle, double rightAngle, double leftRatio = 1) =>
            Enumerable.Repeat(Sticks(leftAngle, rightAngle, leftRatio), count);

        [Fact]
        public void Level1GoesUpThenDownAndCountsALeftStickAsAMiss()
        {
            var rule = new LevelRule1();
            // Twenty samples with the right stick up (-90) and then twenty with it down (90) pass
            // the level.
            Assert.Equal(new[] { "success" }, Run(rule, Repeat(20, 0, -90).Concat(Repeat(20, 0, 90))));
            // Nineteen samples with the right stick at 0 after the up step do not end the run;
            // each one counts as a right-stick miss.
            Assert.Empty(Run(rule, Repeat(20, 0, -90).Concat(Repeat(19, 0, 0))));
            Assert.Equal((1, 19), (rule.step, rule.rWrong));
            // Fifty samples with the left stick at 30 degrees make the run fail.
            Assert.Equal(new[] { "failed" }, Run(new LevelRule1(), Repeat(50, 30, -90)));
        }

        [Fact]
        public void Level2TurnsTheRightStickRoundAndMissesALeftStickDown()
        {
            // Fifteen samples at each of -90, 0, 90 and 180 take the right stick once around.
            var steps = Repeat(15, 0, -90).Concat(Repeat(15, 0, 0)).Concat(Repeat(15, 0, 90)).Concat(Repeat(15, 0, 180));
            Assert.Equal(new[] { "success" }, Run(new LevelRule2(), steps));
            // Left is 180 degrees, and just past it reads as -175.
            Assert.Equal(new[] { "success" }, Run(new LevelRule2(), steps.Take(45).Concat(Repeat(15, 0, -175))));
            var rule = new LevelRule2();
            // A left stick held up (-90) is not a miss, so the level still reaches step 1 with no
            // left misses.
            Assert.Empty(Run(rule, Repeat(15, -90, -90)));
            Assert.Equal((1, 0), (rule.step, rule.lWrong));
            // Eighty samples with the left stick down (90) make the run fail.
            Assert.Equal(new[] { "failed" }, Run(new LevelRule2(), Repeat(80, 90, -90)));
        }

        [Fact]
        public void Level3HoldsOneTurnDirectionFarEnough()
        {
            // Thirty samples with the left stick at 180 pass, but ten samples at 0 before them
            // turn the run into a failure.
            Assert.Equal(new[] { "success" }, Run(new LevelRule3(), Repeat(30, 180, -90)));
            Assert.Equal(new[] { "failed" }, Run(new LevelRule3(), Repeat(10, 0, -90).Concat(Repeat(20, 180, -90))));
            var rule = new LevelRule3();
            // A left stick at a ratio of 0.3 is not far enough: each of the ten samples counts as
            // a left miss.
            Assert.Empty(Run(rule, Repeat(10, 0, -90, leftRatio: 0.3)));
            Assert.Equal(10, rule.lWrong);
        }

        [Fact]
        public void Level4KeepsTheDirectionChosenFirst()
        {
            var rule = new LevelRule4();
            // Twenty samples with the left stick at -180 choose left as the direction; later
            // samples at 0 then count as misses.
            Assert.Empty(Run(rule, Repeat(20, -180, -90)));
            Assert.Equal((1, true), (rule.step, rule.turnLeft));
            foreach (var sample in Repeat(5, 0, -90)) rule.Check(0, sample);
            Assert.Equal(5, rule.lWrong);
            // Starting with the left stick at 0 picks the other direction, and holding it passes.
            Assert.Equal(new[] { "success" }, Run(new LevelRule4(), Repeat(20, 0, -90).Concat(Repeat(20, 0, -90))));
        }

        class QuickLevel1 : LevelRule1
        {
            /// <summary>
            /// Shortens the run's time limit so that the timeout is reached during the test.
            /// </summary>
            public override long Timeout => 1000;
        }

        [Fact]
        public void ARunThatReachesItsTimeoutFailsAndReportsItsSteps()
        {
            var rule = new QuickLevel1();
            var results = new List<string>();
            var steps = new List<int>();
            rule.OnFailed = FuncConvert.FromAction<string>(reason => results.Add("failed"));
            rule.OnStep = FuncConvert.FromAction<int>(steps.Add);
            // The sampler keeps both sticks at angle 0, so the run can only end by its timeout.
            rule.Start(FuncConvert.FromFunc<Unit, Tuple<ControlPadInfo, ControlPadInfo>>(_ => Sticks(0, 0)));
            WaitUntil(() => results.Count > 0, "the timeout");
            Assert.Equal(new[] { "failed" }, results);
            Assert.NotEmpty(steps);
            // The steps reported before the failure rise strictly, one after another.
            Assert.True(steps.Zip(steps.Skip(1)).All(p => p.First < p.Second));
        }
    }
}
