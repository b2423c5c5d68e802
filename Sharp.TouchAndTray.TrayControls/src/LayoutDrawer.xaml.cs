/*
 * A non-temporary drawer limited to single selection that accepts only PNG paths and titles its
 * items without their extension.
 */
using System.Windows.Controls;
using System;

namespace Sharp.TouchAndTray.TrayControls {
	//! LAYOUT引出し
	public class LayoutDrawer : Drawer {
		//コンストラクタ
		public LayoutDrawer() : base(is_temporary:false) {
			TrayListBox.SelectionMode = SelectionMode.Single;
		}

		//! パスがpngならトレーに表示する
		protected override bool IsValidFile(string path) {
			// Paths at or above VALID_FILEPATH_MAX characters are rejected before the extension is
			// checked.
			if(path.Length >= VALID_FILEPATH_MAX) {
				return false;
			}
			string ext = System.IO.Path.GetExtension(path);
			// The comparison ignores case, so "A.PNG" passes while "a.png.bak" does not.
			return ext.Equals(".png", StringComparison.CurrentCultureIgnoreCase);
		}

		//!　Titleに表示するファイル名
		//!  拡張子を除く
		protected override string GetTitleDispFileName(string path) {
			return System.IO.Path.GetFileNameWithoutExtension(path);
		}

	}
}
