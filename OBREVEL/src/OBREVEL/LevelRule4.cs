/*
 * Checks a two-step level like LevelRule3. The Item2 reading must point near -90 while the Item1
 * reading is pushed at least minLen out and held sideways. In step 0 either side is accepted. When
 * Item2 has collected numStep readings, the side with more samples sets turnLeft. Step 1 then
 * accepts only that side and needs numStep further Item2 samples for success. The run fails if it
 * went clearly both ways or if a strike counter reaches wrongAgree.
 */
using System;
using System.Collections.Generic;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace OBREVEL
{
    [Serializable]
    public partial class LevelRule4 : LevelRule
    {
        internal List<double> lBuffer;
        internal List<double> rBuffer;
        internal double minLen;
        internal int wrongAgree;
        internal double angleOffset;
        internal int directionOffset;
        internal int step;
        internal int lWrong;
        internal int rWrong;
        internal int timeStep;
        internal int numStep;
        internal bool turnLeft;

        public override void Check(long millis, Tuple<ControlPadInfo, ControlPadInfo> padInfos)
        {
            LevelRule4 rule = this;
            ControlPadInfo leftPadInfo = padInfos.Item2;
            ControlPadInfo rightPadInfo = padInfos.Item1;
            double lAngle = rightPadInfo.Angle;
            double lDistance = rightPadInfo.Ratio;
            double rAngle = leftPadInfo.Angle;
            double anAngle = Math.Abs(lAngle);
            // Set by the two-direction test below and acted on only at the end, after the success
            // check has had its chance.
            bool isWrong = false;
            if (lDistance >= rule.minLen)
            {
                // Step 0 takes samples from either side and gives no strike for other angles; only
                // a short push counts against it.
                if (rule.step == 0)
                {
                    if (rule.CheckAngle(anAngle, 180) ||
                        rule.CheckAngle(anAngle, 0))
                    {
                        rule.lBuffer.Add(lAngle);
                    }
                }
                if (rule.step > 0)
                {
                    // With turnLeft set only samples near 180 are kept, otherwise only those near
                    // 0; anything else is a strike.
                    if (rule.turnLeft && rule.CheckAngle(anAngle, 180) ||
                        (!rule.turnLeft && rule.CheckAngle(anAngle, 0)))
                    {
                        rule.lBuffer.Add(lAngle);
                    }
                    else
                    {
                        rule.lWrong = rule.lWrong + 1;
                    }
                }
            }
            else
            {
                rule.lWrong = rule.lWrong + 1;
            }
            Tuple<FSharpList<double>, FSharpList<double>> partition =
                ListModule.Partition<double>(
                    FSharpFunc<double, bool>.FromConverter(
                        new Converter<double, bool>(angle => rule.CheckAngle(Math.Abs(angle), 180))),
                    ListModule.OfSeq<double>(rule.lBuffer));
            // Item1 holds the samples near 180, a stick pushed left.
            FSharpList<double> leftList = partition.Item1;
            FSharpList<double> rightList = partition.Item2;
            // Same test as in LevelRule3. From step 1 on only one side enters lBuffer, so the
            // other list stays empty and the test can fire only if directionOffset is 0 or less.
            if (Math.Abs((rightList.Length - leftList.Length)) >= rule.directionOffset)
            {
                if (rightList.Length >= rule.directionOffset &&
                    leftList.Length >= rule.directionOffset)
                {
                    isWrong = true;
                }
            }
            if (rule.CheckAngle(rAngle, -90))
            {
                rule.rBuffer.Add(rAngle);
            }
            else
            {
                rule.rWrong = rule.rWrong + 1;
            }
            // Example: step 0 ends with 8 samples near 180 and 3 near 0, so turnLeft is true and
            // step 1 accepts only angles near 180. On a tie turnLeft is false and the side near 0
            // is used. Counters and buffers start fresh for step 1.
            if (rule.rBuffer.Count >= rule.numStep)
            {
                if (rule.step == 0)
                {
                    rule.lWrong = 0;
                    rule.rWrong = 0;
                    rule.turnLeft = rightList.Length < leftList.Length;
                    rule.rBuffer.Clear();
                    rule.lBuffer.Clear();
                    rule.step = rule.step + 1;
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
            // isWrong was computed from the buffers before they were cleared, so it still applies
            // on the tick that moves to step 1.
            if (isWrong || rule.lWrong >= rule.wrongAgree || rule.rWrong >= rule.wrongAgree)
            {
                rule.Stop();
                rule.OnFailed.Invoke(null);
            }
        }
    }
}
