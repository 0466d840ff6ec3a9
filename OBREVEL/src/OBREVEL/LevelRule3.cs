/*
 * Checks a level in which the Item2 reading must point near -90 while the Item1 reading is pushed
 * at least minLen of the way out and held sideways, near 0 or 180. Accepted Item1 samples go into
 * lBuffer, which is split by side on each tick to fail a run that went clearly both ways. numStep
 * Item2 samples near -90 end the run with success, and wrongAgree strikes on either side fail it.
 */
using System;
using System.Collections.Generic;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace OBREVEL
{
    [Serializable]
    public partial class LevelRule3 : LevelRule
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

        public override void Check(long millis, Tuple<ControlPadInfo, ControlPadInfo> padInfos)
        {
            LevelRule3 rule = this;
            ControlPadInfo leftPadInfo = padInfos.Item2;
            ControlPadInfo rightPadInfo = padInfos.Item1;
            double lAngle = rightPadInfo.Angle;
            double lDistance = rightPadInfo.Ratio;
            double rAngle = leftPadInfo.Angle;
            // The absolute angle lets one test cover both halves: -170 and 170 both check as 170
            // against 180.
            double anAngle = Math.Abs(lAngle);
            if (lDistance >= rule.minLen)
            {
                if (rule.CheckAngle(anAngle, 180) ||
                    rule.CheckAngle(anAngle, 0))
                {
                    rule.lBuffer.Add(lAngle);
                }
                else
                {
                    rule.lWrong = rule.lWrong + 1;
                }
            }
            else
            {
                rule.lWrong = rule.lWrong + 1;
            }
            // The split is rebuilt from the whole of lBuffer on each tick, so its cost grows with
            // the samples kept. Item1 of the result holds the samples near 180.
            Tuple<FSharpList<double>, FSharpList<double>> partition =
                ListModule.Partition<double>(
                    FSharpFunc<double, bool>.FromConverter(
                        new Converter<double, bool>(angle => rule.CheckAngle(Math.Abs(angle), 180))),
                    ListModule.OfSeq<double>(rule.lBuffer));
            FSharpList<double> leftList = partition.Item2;
            FSharpList<double> rightList = partition.Item1;
            // The run fails at once when the two sides differ by at least directionOffset and each
            // side has at least directionOffset samples. Example with directionOffset 5: counts 12
            // and 5 fail, while 12 and 3 go on, as do 6 and 5.
            if (Math.Abs((rightList.Length - leftList.Length)) >= rule.directionOffset)
            {
                if (rightList.Length >= rule.directionOffset &&
                    leftList.Length >= rule.directionOffset)
                {
                    rule.Stop();
                    rule.OnFailed.Invoke(null);
                    return;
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
            // Success comes once rBuffer holds numStep samples near -90, which need not be in a
            // row.
            if (rule.rBuffer.Count >= rule.numStep)
            {
                rule.Stop();
                rule.OnSuccess.Invoke((int)((DateTimeOffset.Now.ToUnixTimeMilliseconds()) -
                                            (rule.StartTime)));
            }
            if (rule.lWrong >= rule.wrongAgree || rule.rWrong >= rule.wrongAgree)
            {
                rule.Stop();
                rule.OnFailed.Invoke(null);
            }
        }
    }
}
