using System;
using System.Runtime.InteropServices;

namespace LorvoLor
{
    /// <summary>
    /// Loader of the native PDF library (DocConvertMgr._dll). The library is loaded once, on first
    /// use, from the folder of this assembly: "LorvoLorPdf.dll" on Windows, "libLorvoLorPdf.so" on
    /// Linux. Invoke returns a delegate of the given type for one of its exports.
    /// </summary>
    internal class NativeDll
    {
        private readonly string name;
        private IntPtr module = IntPtr.Zero;

        public NativeDll(string name)
        {
            this.name = name;
        }

        public Delegate Invoke(string exportName, Type delegateType)
        {
            lock (this)
            {
                if (module == IntPtr.Zero)
                {
                    module = NativeLibrary.Load(name, typeof(NativeDll).Assembly, DllImportSearchPath.AssemblyDirectory);
                }
            }
            return Marshal.GetDelegateForFunctionPointer(NativeLibrary.GetExport(module, exportName), delegateType);
        }
    }

    /// <summary>
    /// Marshals a byte[] of UTF-16 text, as the callers build it with Encoding.Unicode.GetBytes
    /// (no terminator), to a copy that ends in a two-byte zero, so the library gets a terminated
    /// wide string. null stays a null pointer.
    /// </summary>
    internal class Utf16ZMarshaler : ICustomMarshaler
    {
        private static readonly Utf16ZMarshaler instance = new Utf16ZMarshaler();

        public static ICustomMarshaler GetInstance(string cookie)
        {
            return instance;
        }

        public IntPtr MarshalManagedToNative(object managedObj)
        {
            byte[] bytes = managedObj as byte[];
            if (bytes == null)
            {
                return IntPtr.Zero;
            }
            IntPtr p = Marshal.AllocHGlobal(bytes.Length + 2);
            Marshal.Copy(bytes, 0, p, bytes.Length);
            Marshal.WriteInt16(p, bytes.Length, 0);
            return p;
        }

        public void CleanUpNativeData(IntPtr pNativeData)
        {
            Marshal.FreeHGlobal(pNativeData);
        }

        public object MarshalNativeToManaged(IntPtr pNativeData)
        {
            throw new NotSupportedException();
        }

        public void CleanUpManagedData(object managedObj)
        {
        }

        public int GetNativeDataSize()
        {
            return -1;
        }
    }
}
