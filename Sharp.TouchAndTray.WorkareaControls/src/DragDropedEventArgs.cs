using System;
using System.Windows;

namespace Sharp.TouchAndTray.WorkareaControls
{
    /// <summary>
    /// Carries the drop position, input device and flags from a drag to its listeners.
    /// </summary>
    public class DragDropedEventArgs : EventArgs
    {
        public enum DeviceType
        {
            Unkown,
            Mouse,
            Stylus,
            Touch
        }

        /// <summary>
        /// Colored Sheets might be dragged between Cyan and Magenta sheet bar.
        /// So I can get the dragging sheet source be one sheet bar.
        /// </summary>
        public bool sourceFromSheetBar { get; set; }

        public DeviceType Device { get; set; }

        public Point PointOnScreen { get; set; }

        public bool MoveCancel { get; set; }

        public int Id { get; set; }

        public bool IsMoveOperation { get; set; }

        public bool IsInertial { get; set; }

        public bool IsEmulateMode { get; set; }

        public DragDropedEventArgs(Point p)
        {
            // IsEmulateMode keeps its default false in both constructors; Device keeps Unkown.
            MoveCancel = false;
            PointOnScreen = p;
            IsMoveOperation = false;
            IsInertial = false;
        }

        /// <summary>
        /// Unlike the other constructor, this one leaves IsInertial at its default false.
        /// </summary>
        public DragDropedEventArgs(Point p, int id)
        {
            MoveCancel = false;
            PointOnScreen = p;
            Id = id;
            IsMoveOperation = false;
        }
    }
}
