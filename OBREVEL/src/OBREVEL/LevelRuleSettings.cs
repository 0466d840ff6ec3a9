using System;
using System.Collections.Generic;

namespace OBREVEL
{
    // Each rule's thresholds. Times are in milliseconds and become sample counts at the rule's
    // check interval; angles are in degrees, distances a share of the pad's radius.

    /// Level 1: the right stick up, then down, the left stick left alone.
    public partial class LevelRule1
    {
        public LevelRule1()
        {
            offset = 20;
            wrongAgree = 50;
            timeStep0 = 2000;
            numStep0 = timeStep0 / checkInterval;
            timeStep1 = 2000;
            numStep1 = timeStep1 / checkInterval;
        }

        public override void Prepare(long millis)
        {
            buffer = new List<double>();
            step = 0;
            lWrong = 0;
            rWrong = 0;
        }

        public bool CheckAngle(double angle, double target) => Math.Abs(angle - target) <= offset;
    }

    /// Level 2: the right stick up, right, down and left in turn, the left stick never down.
    public partial class LevelRule2
    {
        public LevelRule2()
        {
            offset = 20;
            wrongAgree = 80;
            timeStep0 = timeStep1 = timeStep2 = timeStep3 = 1500;
            numStep0 = timeStep0 / checkInterval;
            numStep1 = timeStep1 / checkInterval;
            numStep2 = timeStep2 / checkInterval;
            numStep3 = timeStep3 / checkInterval;
        }

        public override void Prepare(long millis)
        {
            buffer = new List<double>();
            step = 0;
            lWrong = 0;
            rWrong = 0;
        }

        /// Once the step's stick has been held long enough, moves on to the next step.
        public bool CheckStepPass()
        {
            var needed = new[] { numStep0, numStep1, numStep2, numStep3 }[Math.Min(step, 3)];
            if (buffer.Count < needed) return false;
            buffer.Clear();
            step = step + 1;
            return true;
        }
    }

    /// Level 3: the right stick up while the left stick turns one way, left or right.
    public partial class LevelRule3
    {
        public LevelRule3()
        {
            minLen = 0.5;
            angleOffset = 20;
            directionOffset = 10;
            wrongAgree = 50;
            timeStep = 3000;
            numStep = timeStep / checkInterval;
        }

        public override void Prepare(long millis)
        {
            lBuffer = new List<double>();
            rBuffer = new List<double>();
            step = 0;
            lWrong = 0;
            rWrong = 0;
        }

        public bool CheckAngle(double angle, double target) => Math.Abs(angle - target) <= angleOffset;
    }

    /// Level 4: as level 3, then again turning the way chosen first.
    public partial class LevelRule4
    {
        public LevelRule4()
        {
            minLen = 0.5;
            angleOffset = 20;
            directionOffset = 10;
            wrongAgree = 50;
            timeStep = 2000;
            numStep = timeStep / checkInterval;
        }

        public override void Prepare(long millis)
        {
            lBuffer = new List<double>();
            rBuffer = new List<double>();
            step = 0;
            lWrong = 0;
            rWrong = 0;
            turnLeft = false;
        }

        public bool CheckAngle(double angle, double target) => Math.Abs(angle - target) <= angleOffset;
    }
}
