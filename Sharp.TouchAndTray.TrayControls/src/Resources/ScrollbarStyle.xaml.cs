/*
 * Holds static, settable defaults for the scrollbar thumb: height 4.0, bottom margin 10 and corner
 * radius 2. The values are shared process-wide, so a change affects every later reader.
 */
using System.Windows;

namespace Sharp.TouchAndTray.TrayControls.Resources {
	public partial class ScrollbarStyle : ResourceDictionary {

		///
		/// 縦スクロールバーのつまみの高さ
		/// 
		public static double VirticalThumbHeight {
			// This is a plain static pass-through with no validation, so zero or negative heights
			// are stored as given.
			get { return _virticalThumbHeight; }
			set { _virticalThumbHeight = value; }
		}

		//! 縦スクロールバーのつまみのマージン
		public static Thickness HorizontalMargin {
			get { return _horizontalMargin; }
			set { _horizontalMargin = value; }
		}

		//! 縦スクロールバーのつまりのコーナー半径
		public static CornerRadius ThumbCornerRadius {
			get { return _thumbCornerRadius; }
			set { _thumbCornerRadius = value; }
		}

		//! 縦スクロールバーのつまみの高さの初期値
		private static double _virticalThumbHeight = 4.0;
		//! 縦スクロールバーのつまみのマージンの初期値
		private static Thickness _horizontalMargin = new Thickness(0, 0, 0, 10);
		//! 縦スクロールバーのつまりのコーナー半径の初期値
		private static CornerRadius _thumbCornerRadius = new CornerRadius(2);

	}
}
