/*
 * Declares only the window's event property, which yields the event object currently being
 * dispatched, through late-bound IDispatch.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace mshtml
{
    // IHTMLWindow2 Interface

    [ComImport, DefaultMember("item"), Guid("332C4427-26CB-11D0-B483-00C04FD90119"), TypeIdentifier, InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLWindow2 : IHTMLFramesCollection2
    {
        IHTMLEventObj @event { [DispId(1152)][return: MarshalAs(UnmanagedType.Interface)] get; }
    }
}
