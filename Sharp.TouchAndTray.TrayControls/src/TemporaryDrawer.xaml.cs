/*
 * A drawer that passes is_temporary true to its base constructor.
 */
namespace Sharp.TouchAndTray.TrayControls {
	public class TemporaryDrawer : Drawer	{
		public TemporaryDrawer() : base(is_temporary:true) {
		}
	}
}
