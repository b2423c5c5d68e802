/*
 * Carries one object through a cancelable event; handlers can set Cancel or replace ppDisp.
 */
using System;
using System.ComponentModel;

namespace Sharp.TouchAndTray.WorkareaControls.Sheets
{
    class WebBrowserNewWindow2EventArgs : CancelEventArgs
    {
        public Object ppDisp { get; set; }
        public WebBrowserNewWindow2EventArgs(Object ppDisp)
        {
            this.ppDisp = ppDisp;
        }
    }
}
