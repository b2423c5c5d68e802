/*
 * Win32 functions used by General: window rectangle and position for CommonDialogPositionController,
 * and the INI profile functions that read and write .url shortcuts for FileUtility.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Sharp.TouchAndTray.General
{
    /// <summary>
    /// Declares P/Invoke signatures only; callers pass window handles and file paths straight
    /// through, and each bool result is false when the Win32 call fails.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// Sequential layout keeps the four fields in Win32 RECT order, so the native call fills
        /// them by position.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            /// <summary>
            /// Screen coordinates in pixels; width is right minus left and height is bottom minus
            /// top.
            /// </summary>
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetWindowRect(IntPtr hWnd, ref RECT rect);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

        /// <summary>
        /// Copies at most size characters into returnedString and returns how many were copied,
        /// without the terminating null; defaultValue is copied when the key is missing.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern uint GetPrivateProfileString(string section, string key, string defaultValue,
            StringBuilder returnedString, uint size, string fileName);

        /// <summary>
        /// Returns nonzero on success; a null value deletes the key.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern uint WritePrivateProfileString(string section, string key, string value, string fileName);
    }
}
