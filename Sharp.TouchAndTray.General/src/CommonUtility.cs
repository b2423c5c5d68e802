/*
 * Tolerant comparisons for WPF points, sizes and doubles, which count values as equal when each
 * coordinate differs by less than 0.005. Also declares a LowMemoryException type.
 */
using System;
using System.Windows;

namespace Sharp.TouchAndTray.General
{
    public static class Compare
    {
        /// <summary>
        /// The test is strict: 1.000 and 1.004 compare equal, while 1.000 and 1.006 do not.
        /// </summary>
        const double kCompareDelta = (double)0.005;

        static public bool Point(Point point1, Point point2)
        {
            return Math.Abs(point1.X - point2.X) < kCompareDelta &&
                   Math.Abs(point1.Y - point2.Y) < kCompareDelta;
        }

        static public bool Size(Size point1, Size point2)
        {
            return Math.Abs(point1.Width - point2.Width) < kCompareDelta &&
                   Math.Abs(point1.Height - point2.Height) < kCompareDelta;
        }

        static public bool Double(double value1, double value2)
        {
            return Math.Abs(value1 - value2) < kCompareDelta;
        }
    }

    [Serializable()]
    public class LowMemoryException : System.Exception
    {
        public LowMemoryException() : base() { }
        public LowMemoryException(string message) : base(message) { }
        public LowMemoryException(string message, System.Exception inner) : base(message, inner) { }
    }
}
