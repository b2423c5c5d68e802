/*
 * Event data that carries a single WorkAreaViewItem for the event.
 */
using System;

namespace Sharp.TouchAndTray.WorkareaControls
{
	public class StackItemClickEventArgs : EventArgs
    {
		#region Item（XML要素）
		public WorkAreaViewItem workAreaViewItem { get; set; }
		#endregion
    }
}
