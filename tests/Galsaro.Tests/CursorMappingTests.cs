/*
 * Checks the three cursor mappings against worked numbers on a 1000 by 600 screen with angles from
 * -30 to 30: the plain mapping, one that scales each side of a centre on its own, and one that
 * moves the range onto a centre, with and without wrapping.
 */
using QuasaTec.Cursor;
using Xunit;

namespace QuasaTec.Tests
{
    public class CursorMappingTests
    {
        /// <summary>
        /// Passes the same angle for both axes, so X and Y sweep 1000 and 600 pixels together.
        /// </summary>
        private static (int, int) Plain(double value, bool invert = false)
        {
            UserInputPointer.POINT point = CursorMapping.MapToCursor(value, value, 30, 30, 1000, 600, invert, false, -30, -30);
            return (point.X, point.Y);
        }

        [Fact]
        public void PlainMappingSpansTheScreenClampsAndMirrors()
        {
            Assert.Equal((0, 0), Plain(-30));
            Assert.Equal((500, 300), Plain(0));
            // The top of the range stops one pixel short of the width and height, and angles past
            // it are clamped there.
            Assert.Equal((999, 599), Plain(30));
            Assert.Equal((999, 599), Plain(90));
            // Inverting the first axis sends -30 to X 999 while Y stays at 0.
            Assert.Equal((999, 0), Plain(-30, invert: true));
        }

        [Fact]
        public void RatioCorrectionPutsTheCentreOnHalfAndKeepsEachSidesReach()
        {
            int X(double value) => CursorMapping.MapToCursorWithRatioCorrection(value, 0, 30, 30, 1000, 600, 10, 0, false, false, 500, 300, -30, -30).X;
            Assert.Equal(500, X(10));
            Assert.Equal(0, X(-30));
            // With centre 10, -10 is halfway from -30 to 10 and gives 250, and 20 is halfway from
            // 10 to 30 and gives 750.
            Assert.Equal(250, X(-10));
            Assert.Equal(750, X(20));
            Assert.Equal(999, X(30));
        }

        [Fact]
        public void BoundCorrectionMovesTheRangeAndTheWrappedMappingWrapsAngles()
        {
            int Bound(double value, double centre) => CursorMapping.MapToCursorWithBoundCorrection(value, 0, 30, 30, 1000, 600, centre, 0, false, false, 500, 300, -30, -30).X;
            int Wrapped(double value, double centre) => CursorMapping.MapToCursor(value, 0, 30, 30, 1000, 600, centre, 0, false, false, 500, 300, -30, -30).X;
            Assert.Equal(500, Bound(10, 10));
            // Centre 10 moves the range to -20..40, so 20 is 40/60 of the way along and gives 666,
            // and -20 is the new left edge.
            Assert.Equal(666, Bound(20, 10));
            Assert.Equal(0, Bound(-20, 10));
            Assert.Equal(666, Wrapped(20, 10));
            // From 170 to -170 is 20 degrees on, not 340 back.
            Assert.Equal(0, Bound(-170, 170));
            // Wrapped, -170 counts as 190, which is 50/60 of the way along the moved range
            // 140..200 and gives 833; unwrapped, it falls below that range and clamps to 0.
            Assert.Equal(833, Wrapped(-170, 170));
        }
    }
}
