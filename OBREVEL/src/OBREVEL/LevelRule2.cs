/*
 * Checks a four-step level. The reading in Item2 of each tick's tuple must point near -90, 0, 90
 * and then 180 in turn, within offset degrees, while the Item1 reading must not have a positive
 * angle. Samples on target go into the buffer, and CheckStepPass decides when a step is passed.
 * Off-target samples on either side count strikes until wrongAgree ends the run as failed.
 */
using System;
using System.Collections.Generic;
using Microsoft.FSharp.Core;

namespace OBREVEL
{
    [Serializable]
    public partial class LevelRule2 : LevelRule
    {
        internal List<double> buffer;
        internal int wrongAgree;
        internal double offset;
        internal int step;
        internal int lWrong;
        internal int rWrong;
        internal int timeStep0;
        internal int numStep0;
        internal int timeStep1;
        internal int numStep1;
        internal int timeStep2;
        internal int numStep2;
        internal int timeStep3;
        internal int numStep3;

        public override void Check(long millis, Tuple<ControlPadInfo, ControlPadInfo> padInfos)
        {
            LevelRule2 rule = this;
            ControlPadInfo leftPadInfo = padInfos.Item2;
            ControlPadInfo rightPadInfo = padInfos.Item1;
            double lAngle = rightPadInfo.Angle;
            double rAngle = leftPadInfo.Angle;
            // Only a positive Item1 angle is a strike; 0 and negative angles are allowed.
            if (lAngle > 0)
            {
                rule.lWrong = rule.lWrong + 1;
            }
            if (rule.CheckAngle(rAngle))
            {
                rule.buffer.Add(rAngle);
                if (rule.CheckStepPass())
                {
                    // While step is 3 or less the run goes on with a prompt. OnSuccess follows
                    // only when CheckStepPass reports a pass while step is above 3.
                    if (rule.step <= 3)
                    {
                        rule.StepPrompt();
                    }
                    else
                    {
                        rule.Stop();
                        rule.OnSuccess.Invoke((int)((DateTimeOffset.Now
                                                                   .ToUnixTimeMilliseconds()) -
                                                    (rule.StartTime)));
                        return;
                    }
                }
            }
            else
            {
                // The strike counters are not cleared here at a step change, so they add up across
                // all the steps.
                rule.rWrong = rule.rWrong + 1;
            }
            if (rule.lWrong >= rule.wrongAgree || rule.rWrong >= rule.wrongAgree)
            {
                rule.Stop();
                rule.OnFailed.Invoke(null);
            }
        }

        /// <summary>
        /// Maps step to its target: 0 to -90, 1 to 0, 2 to 90, and any other value to 180.
        /// </summary>
        public bool CheckAngle(double angle)
        {
            LevelRule2 rule = this;
            double anAngle;
            if (rule.step == 0)
            {
                anAngle = -90;
            }
            else
            {
                if (rule.step == 1)
                {
                    anAngle = 0;
                }
                else
                {
                    if (rule.step == 2)
                    {
                        anAngle = 90;
                    }
                    else
                    {
                        anAngle = 180;
                    }
                }
            }
            double stepAngle = anAngle;
            // The distance is taken the short way round, so a stick at -179 is 1 degree from the
            // 180 target.
            double distance = Math.Abs(angle - stepAngle) % 360;
            // Example at step 2: angle 100 against target 90 gives 10, so the sample counts when
            // offset is at least 10.
            return Math.Min(distance, 360 - distance) <= rule.offset;
        }
    }
}
