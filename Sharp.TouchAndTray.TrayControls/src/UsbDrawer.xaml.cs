/*
 * A monitored drawer that unmounts in two steps. PrepareUnmount stops watching and cancels preview
 * loads, then either ConfirmUnmount unloads the drawer or CancelUnmount resumes watching.
 */
namespace Sharp.TouchAndTray.TrayControls {
	//!USB引出し
	//!　USB接続時は自動マウントする。切断時は強制アンマウント
	public class UsbDrawer : MonitoredDrawer {
		//! コンストラクタ
		public UsbDrawer(IsSheetExistsDelegate isSheetExists, bool IsShowFilesFromMonitoredFolder, bool displayAllShetsInWA, bool autoMount = false)
		: base(isSheetExists, IsShowFilesFromMonitoredFolder, displayAllShetsInWA, autoMount) {
		}

		//! アンマウント可能か
		public bool PrepareUnmount() {
			StopWatcher();
			foreach(DrawerItem item in ItemDataSource) {
				ContentsControl.ContentsManager.CancelAsync(item.FilePath, ContentsControl.ContentsManager.ContentsType.Thumbnail);
			}
			// This always reports true, so the check never refuses an unmount.
			return true;
		}

		//! アンマウントを確定
		public void ConfirmUnmount() {
			StopWatcher();
			UnLoad();
		}

		//! アンマウントを解除
		public void CancelUnmount() {
			// Restarts the watcher that PrepareUnmount stopped.
			StartWatcher();
		}
	}
}
