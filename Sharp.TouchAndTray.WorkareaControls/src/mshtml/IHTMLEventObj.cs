/*
 * Declares only srcElement of the HTML event object, which gives the element that raised the
 * current event.
 */
using System;
using System.Runtime.InteropServices;

namespace mshtml
{
    // Expose the IHTMLEventObj Interface

    [ComImport, TypeIdentifier, Guid("3050F32D-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLEventObj
    {
        IHTMLElement srcElement { [DispId(0x3e9)][return: MarshalAs(UnmanagedType.Interface)] get; }
    }
}
