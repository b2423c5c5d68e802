/*
 * Plain data for an ink application gesture: its bounds, its center point and an optional last
 * point.
 */
using System.Windows.Ink;
using System.Windows;

namespace Sharp.TouchAndTray.WorkareaControls
{
    public class GestureInfo
    {
        public ApplicationGesture Gesture { get; set; }

        public Rect Bounds { get; set; }

        public Point Center { get; set; }

        public Point? LastPoint { get; set; }
    }
}
