/*
 * Centers the next dialog shown by a window inside a given screen rectangle. The constructor hooks
 * the window's message loop. On the first WM_ENTERIDLE it receives, it reads the dialog's size
 * with GetWindowRect and moves the dialog with SetWindowPos so it sits in the middle of
 * displayRect. The controller has to exist before the dialog opens so the hook sees its messages,
 * and disposing it removes the hook. When control is off, or the window is null or minimized, no
 * hook is installed and Dispose does nothing.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace Sharp.TouchAndTray.General
{
    /// <summary>
    /// COMダイアログのポジションを制御
    /// </summary>
    public class CommonDialogPositionController : IDisposable
    {
        private WmEnterIdleHandler _eventHandler = null;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="targetWindow">対象ウインドウ</param>
        /// <param name="displayRect">表示領域</param>
        /// <param name="doControl">制御するしないの選択</param>
        public CommonDialogPositionController(Window targetWindow, Rect displayRect, bool doControl = true)
        {
            if (doControl == false)
            {
                return;
            }

            if (targetWindow == null)
            {
                return;
            }

            Point topLeft = new Point();
            Window mainWindow = Application.Current.MainWindow;
            if (targetWindow != null && targetWindow.WindowState != WindowState.Minimized)
            {
                // 表示領域の中央にウインドウ位置を補正する
                Action<IntPtr> act = (IntPtr ptr) =>
                {
                    NativeMethods.RECT rect = new NativeMethods.RECT();
                    NativeMethods.GetWindowRect(ptr, ref rect);
                    Size size = new Size();
                    size.Width = rect.right - rect.left;
                    size.Height = rect.bottom - rect.top;
                    // Example: a display rectangle at (0, 0) sized 1920 by 1080 and an 800 by 600
                    // dialog give a top left of (560, 240). A dialog wider than the rectangle gets
                    // a negative offset and overhangs both sides equally.
                    topLeft.X = displayRect.X + (displayRect.Width - size.Width) / 2;
                    topLeft.Y = displayRect.Y + (displayRect.Height - size.Height) / 2;

                    // The size is passed back unchanged, so only the position moves. The int casts
                    // truncate fractional offsets.
                    NativeMethods.SetWindowPos(
                        ptr, IntPtr.Zero, (int)topLeft.X, (int)topLeft.Y, (int)size.Width, (int)size.Height, 0);
                };

                // targetWindow must already have a window handle backed by an HwndSource, since
                // the handler hooks that source directly.
                _eventHandler = new WmEnterIdleHandler(targetWindow, act);
            }
        }

        #region Dispose
        /// <summary>
        /// リソース解放処理
        /// </summary>
        void IDisposable.Dispose()
        {
            if (this._eventHandler != null)
            {
                this._eventHandler.Dispose();
            }
        }
        #endregion Dispose

        /// <summary>
        /// WM_ENTERIDLEウインドウメッセージ取得クラス
        /// </summary>
        private class WmEnterIdleHandler
        {
            #region 定数
            /// <summary>
            /// Win32 sends this message to a modal dialog's owner when the dialog has no more
            /// messages to process, with the dialog's handle in lParam.
            /// </summary>
            private const int WM_ENTERIDLE = 0x0121;
            #endregion 定数

            #region プロパティ
            protected HwndSource Source { get; private set; }
            #endregion プロパティ

            #region フィールド
            protected Action<IntPtr> EnterIdleAction { get; private set; } = null;
            /// <summary>
            /// Set after the first idle message, so the dialog is positioned once and can then be
            /// moved freely. Later idle messages pass through untouched.
            /// </summary>
            private bool doActionExecuted = false;
            #endregion フィールド

            #region コンストラクタ
            public WmEnterIdleHandler(Window window, Action<IntPtr> enterIdleAction)
                : this(new WindowInteropHelper(window).Handle, enterIdleAction)
            {
            }

            public WmEnterIdleHandler(IntPtr hwnd, Action<IntPtr> enterIdleAction)
            {
                this.EnterIdleAction = enterIdleAction;
                this.Source = HwndSource.FromHwnd(hwnd);
                this.Source.AddHook(WindowMessageHandler);
            }
            #endregion コンストラクタ

            #region Dispose
            public void Dispose()
            {
                if (this.Source != null)
                {
                    this.Source.RemoveHook(WindowMessageHandler);
                    // Clearing Source makes repeated Dispose calls do nothing.
                    this.Source = null;
                }
            }
            #endregion Dispose

            #region メソッド
            protected virtual IntPtr WindowMessageHandler(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
            {
                if (msg == WM_ENTERIDLE && this.doActionExecuted == false)
                {
                    this.EnterIdleAction(lParam);
                    this.doActionExecuted = true;
                }

                // Leaving handled unchanged lets WPF process the message normally after the hook.
                return System.IntPtr.Zero; //何もしない
            }
            #endregion メソッド
        }
    }
}
