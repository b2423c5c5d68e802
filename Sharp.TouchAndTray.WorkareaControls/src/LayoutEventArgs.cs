/*
 * Event data carrying an item with its number, type, path, layout, stack layout and XML, plus two
 * settable flags that a handler can read or change.
 */
using System;
using System.IO;

namespace Sharp.TouchAndTray.WorkareaControls
{
	public class LayoutEventArgs : EventArgs
    {
		public int No { get; set; }
		public string Type { get; set; }
		public string Path { get; set; }
		public WorkAreaViewItem Item { get; set; }
		public ItemLayoutInfo ItemLayout { get; set; }
		public StackLayoutInfo StackLayout { get; set; }
		public string Xml { get; set; }
		public bool IsProceed { get; set; }
        public bool IsSaveNoStrokeMemo { get; set; }
    }
}
