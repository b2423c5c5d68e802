using System;
using System.Runtime.InteropServices;

namespace mshtml
{
    // IHTMLFramesCollection2 Interface: the base of IHTMLWindow2; none of its members is called

    [ComImport, Guid("332C4426-26CB-11D0-B483-00C04FD90119"), TypeIdentifier]
    public interface IHTMLFramesCollection2
    {
    }
}
