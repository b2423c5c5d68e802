/*
 * Exposes two browser automation properties through late-bound IDispatch: the Application object
 * and the RegisterAsBrowser flag.
 */
using System;
using System.Runtime.InteropServices;

namespace Sharp.TouchAndTray.WorkareaControls.Sheets {
    [ComImport, Guid("D30C1661-CDAF-11D0-8A3E-00C04FC9E26E"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    internal interface IWebBrowser2 {
        // Properties
        object Application { get; }
        bool RegisterAsBrowser { get; set; }
    }
}
