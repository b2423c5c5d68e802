/*
 * Plain settable flags for whether an item may rotate, move, scale, drag-drop and double-tap, each
 * paired with a Cur-prefixed flag; nothing here links the members of a pair.
 */
using System.Windows;

namespace Sharp.TouchAndTray.WorkareaControls
{
    public class ItemStatus
    {
        #region Item（XML要素）
        
		public bool CanRotate { get; set; }
		public bool CurCanRotate { get; set; }

		public bool CanMove { get; set; }
		public bool CurCanMove { get; set; }

		public bool CanScale { get; set; }
		public bool CurCanScale { get; set; }

		public bool CanDragDrop { get; set; }
		public bool CurCanDragDrop { get; set; }

		public bool CanDoubleTap { get; set; }
		public bool CurCanDoubleTap { get; set; }
        #endregion
    }
}
