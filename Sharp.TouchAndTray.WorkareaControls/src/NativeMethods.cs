/*
 * Gathers Win32 P/Invoke declarations from user32 and ole32, with the constants passed to them,
 * for finding, walking, positioning, showing and drawing native windows by raw handle. The class
 * keeps no state, so each call stands alone.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;

namespace Sharp.TouchAndTray.WorkareaControls
{
    internal static class NativeMethods
    {
        /// <summary>
        /// Passed in uFlags of SetWindowPos so the window keeps its current size and cx and cy are
        /// ignored.
        /// </summary>
        public const int SWP_NOSIZE = 0x0001;
        /// <summary>
        /// Show commands for ShowWindow; IsZoomed reports whether a window is currently maximized.
        /// </summary>
        public const int SW_MAXMIZE = 3;
        public const int SW_RESTORE = 9;

        public enum GETWINDOWCMD : int
        {
            GW_HWNDFIRST = 0x0000,
            GW_HWNDLAST = 0x0001,
            GW_HWNDNEXT = 0x0002,
            GW_HWNDPREV = 0x0003,
            GW_OWNER = 0x0004,
            GW_CHILD = 0x0005,
            GW_ENABLEDPOPUP = 0x0006
        }

        /// <summary>
        /// Window messages WebBrowserEx watches for: a child window's WM_DESTROY arrives wrapped
        /// in WM_PARENTNOTIFY.
        /// </summary>
        public enum WINDOW_MESSAGE : int
        {
            WM_DESTROY = 0x0002,
            WM_PARENTNOTIFY = 0x0210
        }

        /// <summary>
        /// Returns IntPtr.Zero when no window has the requested relation, which is how a walk over
        /// siblings ends.
        /// </summary>
        [DllImport("USER32.DLL", EntryPoint = "GetWindow")]
        public static extern IntPtr GetWindow(
            IntPtr hWnd,
            GETWINDOWCMD uCmd);

        [DllImport("USER32.DLL", EntryPoint = "SetWindowPos")]
        public static extern bool SetWindowPos(
            System.IntPtr hwnd,
            Int32 hWndInsertAfter,
            int X,
            int Y,
            int cx,
            int cy,
            Int32 uFlags);

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        public static extern bool ShowWindow(
           IntPtr hWnd,
           int cmds);

        [DllImport("user32.dll", EntryPoint = "IsZoomed")]
        public static extern bool IsZoomed(
           IntPtr hWnd);

        [DllImport("ole32.dll", EntryPoint = "OleDraw")]
        public static extern int OleDraw(IntPtr pUnk, int dwAspect, IntPtr hdcDraw, ref Rectangle lprcBounds);

        /// <summary>
        /// Returns IntPtr.Zero when no top-level window matches; ThrowOnUnmappableChar makes a name
        /// that cannot be converted to ANSI raise an exception.
        /// </summary>
        [DllImport("User32.dll", BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("User32.dll")]
        public static extern int SendMessage(IntPtr hwnd, int wMsg, int wParam, int lParam);
    }
}
