/*
 * Delegate signature for handlers raised when the browser requests a new window.
 */
namespace Sharp.TouchAndTray.WorkareaControls.Sheets
{
    internal delegate void WebBrowserNewWindow2EventHandler(object sender, WebBrowserNewWindow2EventArgs e);
}
