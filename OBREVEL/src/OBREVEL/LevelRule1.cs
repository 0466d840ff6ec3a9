/*
 * Checks a two-step level. The reading in Item2 of each tick's tuple must first point near -90 and
 * then near 90, while the reading in Item1 must keep an angle of exactly 0. Samples on target fill
 * a buffer, and reaching numStep0 and then numStep1 of them passes each step. wrongAgree
 * off-target samples on either side fail the run.
 */
using System;
using System.Collections.Generic;
using Microsoft.FSharp.Core;
using Common;

namespace OBREVEL
{
    [Serializable]
    public partial class LevelRule1 : LevelRule
    {
        internal List<double> buffer;
        internal double rStartAngle;
        internal int wrongAgree;
        internal double offset;
        internal int step;
        internal int lWrong;
        internal int rWrong;
        internal int timeStep0;
        internal int numStep0;
        internal int timeStep1;
        internal int numStep1;

        public override void Check(long millis, Tuple<ControlPadInfo, ControlPadInfo> padInfos)
        {
            LevelRule1 rule = this;
            // lAngle is read from Item1 of the tuple and rAngle from Item2.
            ControlPadInfo leftPadInfo = padInfos.Item2;
            ControlPadInfo rightPadInfo = padInfos.Item1;
            double lAngle = rightPadInfo.Angle;
            double rAngle = leftPadInfo.Angle;
            // Any Item1 angle other than exactly 0 adds a strike. lWrong is not reset when the
            // step changes, so its strikes add up over the whole run.
            if (Math.Abs(lAngle) > 0)
            {
                rule.lWrong = rule.lWrong + 1;
            }
            if (rule.step == 0)
            {
                rule.rStartAngle = -90;
                if (rule.CheckAngle(rAngle, rule.rStartAngle))
                {
                    rule.buffer.Add(rAngle);
                }
                else
                {
                    rule.rWrong = rule.rWrong + 1;
                }
                // Samples need not be in a row, because off-target ticks only add strikes. With
                // numStep0 at 20 and a 100 ms tick, a steady hold passes in about two seconds.
                // Passing clears the buffer and rWrong, but not lWrong.
                if (rule.buffer.Count >= rule.numStep0)
                {
                    rule.buffer.Clear();
                    rule.rWrong = 0;
                    rule.step = 1;
                    rule.StepPrompt();
                }
            }
            else if (rule.step == 1)
            {
                rule.rStartAngle = 90;
                if (rule.CheckAngle(rAngle, rule.rStartAngle))
                {
                    rule.buffer.Add(rAngle);
                }
                else
                {
                    rule.rWrong = rule.rWrong + 1;
                }
                if (rule.buffer.Count >= rule.numStep1)
                {
                    rule.Stop();
                    DLog.TagD("===>", "LevelRule",
                              string.Format("level end: {0}, {1}",
                                            DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                                            rule.StartTime));
                    // The reported time is milliseconds since Start, cast to int.
                    rule.OnSuccess.Invoke((int)((DateTimeOffset.Now
                                                               .ToUnixTimeMilliseconds()) -
                                                (rule.StartTime)));
                    return;
                }
            }
            // The tick that succeeded has returned above, so OnFailed never follows OnSuccess.
            if (rule.lWrong >= rule.wrongAgree || rule.rWrong >= rule.wrongAgree)
            {
                rule.Stop();
                rule.OnFailed.Invoke(null);
            }
        }
    }
}
