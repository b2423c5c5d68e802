/*
 * Declares only the element members this code uses: id, which can be read and written, and the
 * read-only tagName. Each maps to a fixed dispatch id with BSTR marshaling.
 */
using System;
using System.Runtime.InteropServices;

namespace mshtml
{
    // Expose the IHTMLElement Interface

    [ComImport, TypeIdentifier, Guid("3050F1FF-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLElement
    {
        string id
        {
            [DispId(-2147417110)][return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(-2147417110)][param: In, MarshalAs(UnmanagedType.BStr)]
            set;
        }
        string tagName { [DispId(-2147417108)][return: MarshalAs(UnmanagedType.BStr)] get; }
    }
}
