/*
 * Declares the browser's event dispatch interface so a sink can receive NewWindow2 and cancel or
 * redirect the new window through its ref arguments.
 */
using System;
using System.Runtime.InteropServices;

namespace Sharp.TouchAndTray.WorkareaControls.Sheets {
    [ComImport, TypeLibType(TypeLibTypeFlags.FHidden), Guid("34A715A0-6587-11D0-924A-0020AFC7AC4D"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    internal interface DWebBrowserEvents2 {
        // Methods
        [DispId(0xfb)]
        void NewWindow2([In, Out, MarshalAs(UnmanagedType.IDispatch)] ref object ppDisp, [In, Out] ref bool cancel);
    }
}
