/*
 * Event data pairing a path with an enable flag, both set by the constructor.
 */
using System;

namespace Sharp.TouchAndTray.WorkareaControls
{
	public class UpdateSheetArgs : EventArgs
	{
		public string Path;
		public bool Enable;

		public UpdateSheetArgs(string path, bool enable)
		{
			Path = path;
			Enable = enable;
		}
	}
}
