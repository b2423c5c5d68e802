/*
 * Tells a double tap from single taps. A tap is the second of a double tap when it comes within
 * the system double-click time of the previous tap and less than 40 from its position; after a
 * double tap the next tap starts afresh, so three quick taps make one double tap.
 */
using System.Diagnostics;
using System.Windows;

namespace Sharp.TouchAndTray.General
{
    public class Tap
    {
        private const double DoubleTapDistance = 40;

        private readonly Stopwatch sinceLastTap = new Stopwatch();

        private Point lastTap;

        public bool IsDoubleTap(Point point)
        {
            bool isDoubleTap = sinceLastTap.IsRunning
                && sinceLastTap.ElapsedMilliseconds <= System.Windows.Forms.SystemInformation.DoubleClickTime
                && (point - lastTap).Length < DoubleTapDistance;
            lastTap = point;
            if (isDoubleTap)
            {
                sinceLastTap.Reset();
            }
            else
            {
                sinceLastTap.Restart();
            }
            return isDoubleTap;
        }
    }
}
