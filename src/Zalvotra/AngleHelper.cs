using System.Linq;

namespace Zalvotra
{
    /// <summary>
    /// Clockwise arithmetic on circular positions: 0..4095 for the encoder, and a range wrapping at
    /// 1023 for pitch.
    /// </summary>
    public class AngleHelper
    {
        public AngleHelper()
        {
        }

        //position from encoder

        public static float GetClockwiseMiddleAngle4096(float angleFrom, float angleTo)
        {
            float diff = GetClockWiseAngleDiffFromTo4096(angleFrom, angleTo);


            // For example, from 4000 to 100 gives diff 196, and the middle is 4098 % 4096 = 2.
            float middle_angle = (angleFrom + diff / 2) % 4096;

            return middle_angle;
        }

        public static float GetClockWiseAngleDiffFromTo4096(float angleFrom, float angleTo)
        {
            angleFrom = NormalizeAngle4096(angleFrom);
            angleTo = NormalizeAngle4096(angleTo);

            // Calculate the difference between angleTo and angleFrom
            float diff = angleTo - angleFrom;

            // If the difference is negative, adjust to ensure it's within the circular range
            if (diff < 0)
            {
                diff += 4096;
            }

            return diff;
        }

        public static float NormalizeAngle4096(float angle)
        {
            // C# % keeps the dividend's sign, so 4096 is added before the second modulo. For
            // example, -1 maps to 4095.
            return (angle % 4096 + 4096) % 4096;
        }



        //position from pitch
        public static float GetClockwiseMiddleAngle1024(float angleFrom, float angleTo)
        {
            float diff = GetClockWiseAngleDiffFromTo1024(angleFrom, angleTo);


            // Wraps at 1023, like NormalizeAngle1024, so an input of 1023 maps to 0.
            float middle_angle = (angleFrom + diff / 2) % 1023;

            return middle_angle;
        }

        public static float GetClockWiseAngleDiffFromTo1024(float angleFrom, float angleTo)
        {
            angleFrom = NormalizeAngle1024(angleFrom);
            angleTo = NormalizeAngle1024(angleTo);

            // Calculate the difference between angleTo and angleFrom
            float diff = angleTo - angleFrom;

            // If the difference is negative, adjust to ensure it's within the circular range
            if (diff < 0)
            {
                diff += 1023;
            }

            return diff;
        }

        public static float NormalizeAngle1024(float angle)
        {
            return (angle % 1023 + 1023) % 1023;
        }
    }
}
