/*
 * Runs a timed level check. Start records the start time and calls the subclass's Prepare. It then
 * samples both control pads every CheckInterval milliseconds through the judge function and hands
 * each sample to the subclass's Check. Subclasses end a run by calling Stop and then OnSuccess
 * with the elapsed milliseconds, or by calling OnFailed. If Timeout passes first, completion of
 * the tick stream calls OnFailed. Stop disposes the subscription, so neither ticks nor the timeout
 * failure follow it.
 */
using System;
using System.Reactive.Linq;
using Microsoft.FSharp.Core;
using Common;

namespace OBREVEL
{
    [Serializable]
    [AbstractClass]
    public abstract class LevelRule
    {
        internal FSharpFunc<string, Unit> log;
        internal long startTime;
        internal int checkInterval;
        /// <summary>
        /// Holds the running tick subscription; Stop disposes it and sets it back to null.
        /// </summary>
        internal FSharpOption<IDisposable> intervalDisposable;
        internal FSharpFunc<int, Unit> successCallback;
        internal FSharpFunc<string, Unit> failCallback;

        /// <summary>Samples every 100 ms.</summary>
        protected LevelRule()
        {
            log = Common.CommonModule.log;
            checkInterval = 100;
        }

        /// <summary>
        /// OnSuccess and OnFailed are invoked without a null check, so both must be set before
        /// Start. OnStep may stay unset.
        /// </summary>
        public FSharpFunc<int, Unit> OnSuccess
        {
            get
            {
                return successCallback;
            }
            set
            {
                successCallback = value;
            }
        }

        public FSharpFunc<string, Unit> OnFailed
        {
            get
            {
                return failCallback;
            }
            set
            {
                failCallback = value;
            }
        }

        internal FSharpFunc<int, Unit> stepCallback;

        public FSharpFunc<int, Unit> OnStep
        {
            get
            {
                return stepCallback;
            }
            set
            {
                stepCallback = value;
            }
        }

        public virtual long Timeout
        {
            get
            {
                // 120000 ms is two minutes; at the 100 ms interval that allows about 1200 ticks.
                return (2 * 60 * 1000);
            }
        }

        public FSharpFunc<string, Unit> Log
        {
            get
            {
                return log;
            }
        }

        public abstract void Prepare(long millis);

        public abstract void Check(long millis, Tuple<ControlPadInfo, ControlPadInfo> padInfos);

        /// <summary>
        /// Calling Start again disposes the earlier subscription first, so a restart does not leave
        /// two tick streams running.
        /// </summary>
        public void Start(FSharpFunc<Unit, Tuple<ControlPadInfo, ControlPadInfo>> judge)
        {
            LevelRule rule = this;
            if (!(rule.intervalDisposable == null))
            {
                rule.intervalDisposable.Value.Dispose();
            }
            rule.startTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            rule.Prepare(rule.startTime);
            // Ticks stop once Timeout passes, and the run ends as failed. Each tick reports the time
            // run so far to OnStep.
            rule.intervalDisposable =
                FSharpOption<IDisposable>.Some(
                    ObservableExtensions.Subscribe<long>(
                        Observable.TakeWhile<long>(
                            Observable.Interval(TimeSpan.FromMilliseconds(rule.checkInterval)),
                            (long x) =>
                                (DateTimeOffset.Now.ToUnixTimeMilliseconds() - rule.startTime) <
                                rule.Timeout),
                        (long tick) =>
                        {
                            rule.stepCallback?.Invoke((int)(DateTimeOffset.Now.ToUnixTimeMilliseconds() - rule.startTime));
                            // The first argument Check receives is the tick count from Interval
                            // (0, 1, 2 and on), not a clock time. judge is asked for a fresh pair
                            // of pad readings on each tick.
                            rule.Check(tick, judge.Invoke(null));
                        },
                        () => rule.OnFailed.Invoke(null)));
        }

        public void Stop()
        {
            LevelRule rule = this;
            if (!(rule.intervalDisposable == null))
            {
                rule.intervalDisposable.Value.Dispose();
                rule.intervalDisposable = null;
            }
        }

        public int CheckInterval
        {
            get
            {
                return checkInterval;
            }
        }

        public long StartTime
        {
            get
            {
                return startTime;
            }
        }

        /// <summary>
        /// Passes 100 to Util.Vibrate. LevelRule1, LevelRule2 and LevelRule4 call it when a step is
        /// passed and the run goes on.
        /// </summary>
        public void StepPrompt()
        {
            Util.Vibrate(FSharpOption<int>.Some(100));
        }
    }
}
