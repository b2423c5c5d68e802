/*
 * Makes a Document that ignores mouse and stylus presses and moves: each override is empty and
 * does not call the base, so the inherited handling in those methods never runs for the
 * full-screen sheet.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Ink;

namespace Sharp.TouchAndTray.WorkareaControls.Sheets
{
    class FullScreenDocument : Document
    {
        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            // none
        }

        protected override void OnPreviewStylusDown(StylusDownEventArgs e)
        {
            // none
        }

        protected override void OnStylusDown(StylusDownEventArgs e)
        {
        }

        protected override void OnStylusMove(StylusEventArgs e)
        {
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
        }

    }
}
