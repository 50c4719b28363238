using System;

namespace QuasaTec.Cursor
{
    /// <summary>
    /// Maps two device angles to a screen point. The first angle gives X over the width, the
    /// second Y over the height; each axis is clamped to the screen and mirrored when inverted.
    /// </summary>
    public static class CursorMapping
    {
        /// <summary>
        /// The plain mapping: min lands on 0 and max on the screen's far edge.
        /// </summary>
        public static UserInputPointer.POINT MapToCursor(double value1, double value2, double max1, double max2, int width, int height,
            bool invert1, bool invert2, double min1, double min2)
        {
            return ToPoint((value1 - min1) / (max1 - min1) * width, (value2 - min2) / (max2 - min2) * height, width, height, invert1, invert2);
        }

        /// <summary>
        /// The calibrated centre lands on half, and each side of it keeps its full reach to its
        /// bound.
        /// </summary>
        public static UserInputPointer.POINT MapToCursorWithRatioCorrection(double value1, double value2, double max1, double max2, int width,
            int height, double center1, double center2, bool invert1, bool invert2, int half1, int half2, double min1, double min2)
        {
            return ToPoint(RatioAxis(value1, min1, center1, max1, width, half1), RatioAxis(value2, min2, center2, max2, height, half2),
                width, height, invert1, invert2);
        }

        /// <summary>
        /// The whole range moves with the calibrated centre, which lands on half.
        /// </summary>
        public static UserInputPointer.POINT MapToCursorWithBoundCorrection(double value1, double value2, double max1, double max2, int width,
            int height, double center1, double center2, bool invert1, bool invert2, int half1, int half2, double min1, double min2)
        {
            return ToPoint(half1 + (value1 - center1) / (max1 - min1) * width, half2 + (value2 - center2) / (max2 - min2) * height,
                width, height, invert1, invert2);
        }

        /// <summary>
        /// As MapToCursorWithBoundCorrection, for moved bounds that leave -180..180: the offset from
        /// the centre is first brought into -180..180, since the angles wrap around.
        /// </summary>
        public static UserInputPointer.POINT MapToCursor(double value1, double value2, double max1, double max2, int width, int height,
            double center1, double center2, bool invert1, bool invert2, int half1, int half2, double min1, double min2)
        {
            return ToPoint(half1 + WrapAngle(value1 - center1) / (max1 - min1) * width, half2 + WrapAngle(value2 - center2) / (max2 - min2) * height,
                width, height, invert1, invert2);
        }

        private static double RatioAxis(double value, double min, double center, double max, int size, int half)
        {
            return value <= center ? half * (value - min) / (center - min) : half + (size - half) * (value - center) / (max - center);
        }

        private static double WrapAngle(double angle) => ((angle + 180) % 360 + 360) % 360 - 180;

        private static UserInputPointer.POINT ToPoint(double x, double y, int width, int height, bool invertX, bool invertY)
        {
            return new UserInputPointer.POINT { X = Axis(x, width, invertX), Y = Axis(y, height, invertY) };
        }

        private static int Axis(double position, int size, bool invert)
        {
            int pixel = (int)Math.Max(0, Math.Min(size - 1, position));
            return invert ? size - 1 - pixel : pixel;
        }
    }
}
