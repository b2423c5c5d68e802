/*
 * Builds the title bar for a sheet: a grid whose background is the title color, plus the title
 * text and pen, print, color and close icons. Row and column sizes come from static properties
 * read once in the constructor, so changing them affects only title bars created afterwards.
 * Setting TitleColor raises OnTitleColorChange with the new solid color, and this also happens in
 * the constructor, before any handler can be attached. A visible pen or print icon signals that
 * handwriting or printing is not allowed. StartExtApp opens the file at Path as a process and
 * places its window on a second screen when there is one.
 */
namespace Sharp.TouchAndTray.WorkareaControls.Sheets {
    public partial class SheetTitle : System.Windows.Controls.UserControl {
        /// <summary>
        /// CanHandWrite and IsPrintable start true, so the pen and print icons start collapsed.
        /// </summary>
        public SheetTitle() {
            InitializeComponent();
            CanHandWrite = true;
            IsPrintable = true;
            this.grid.RowDefinitions[0].Height = new System.Windows.GridLength(TitleHeight);//タイトル部分の高さを調整する
            TitleColor = SheetBase.TitleColor1;
            this.txtTitle.FontSize = SheetBase.TitleFontSize;
            this.grid.ColumnDefinitions[0].Width = new System.Windows.GridLength(ColorSelectIconWidth);
            this.grid.ColumnDefinitions[2].Width = new System.Windows.GridLength(StatusIconWidth);
        }

        /// <summary>
        /// Zero by default, so the title row has no height unless TitleHeight is set before
        /// construction.
        /// </summary>
        private static double _TitleHeight = 0;
        private string filePath;
        public static double TitleHeight { get { return _TitleHeight; } set { _TitleHeight = value; } }

        private const double DefaultTitleHeight = 0;
        private const double DefaultColorIconWidth = 35;
        private const double DefaultStatusIconWidth = 115;
        private static double _ColorSelectIconWidth = DefaultColorIconWidth;
        public static double ColorSelectIconWidth { get { return _ColorSelectIconWidth; } set { _ColorSelectIconWidth = value; } }
        private static double _StatusIconWidth = DefaultStatusIconWidth;
        public static double StatusIconWidth { get { return _StatusIconWidth; } set { _StatusIconWidth = value; } }

        //タイトルカラーを変更するので、色を渡す
        internal event System.EventHandler<TitleColorChangeEventArgs> OnTitleColorChange = delegate { };
        // track ツール側で、タイトルカラーを設置するために使う色のクラス
        internal class TitleColorChangeEventArgs {
            public System.Windows.Media.Color NewColor { get; set; }
        }

        /// <summary>
        /// タイトルバーの背景色
        /// </summary>
        public System.Windows.Media.Brush TitleColor {
            get { return grid.Background; }
            set {
                // A null value falls back to SheetBase.TitleColor1. The event is raised only when
                // the resulting background is a SolidColorBrush, so other brush types change the
                // background without notifying handlers.
                grid.Background = (value != null) ? value : SheetBase.TitleColor1;
                if ((grid.Background != null) && (grid.Background as System.Windows.Media.SolidColorBrush != null)) {
                    var nowColor = grid.Background as System.Windows.Media.SolidColorBrush;
                    var temp = new TitleColorChangeEventArgs();
                    temp.NewColor = nowColor.Color;
                    this.OnTitleColorChange(this, temp);
                }
            }
        }

        /// <summary>
        /// ページのタイトル
        /// </summary>
        public string Text {
            get { return txtTitle.Text; }
            set { txtTitle.Text = value; }
        }

        public string Path {
            get { return filePath; }
            set { filePath = value; }
        }

        /// <summary>
        /// 手書きが可能か否か
        /// </summary>
        public bool CanHandWrite {
            // Inverted: a visible pen icon means handwriting is not allowed, and the same holds
            // for the print icon below.
            get { return penIcon.Visibility == System.Windows.Visibility.Visible ? false : true; }
            set { penIcon.Visibility = (value ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible); }
        }
        /// <summary>
        /// プリントの可不可
        /// </summary>
        public bool IsPrintable {
            get { return printIcon.Visibility == System.Windows.Visibility.Visible ? false : true; }
            set { printIcon.Visibility = (value ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible); }
        }

        /// <summary>
        /// カラーボタンを表示するか否か
        /// </summary>
        internal bool ColorButtonIsVisible {
            get { return colorIcon.Visibility == System.Windows.Visibility.Visible ? true : false; }
            // Uses Hidden rather than Collapsed, so the icon keeps its layout space when it is not
            // shown. The close button and title text work the same way.
            set {
                if (value == true) {
                    colorIcon.Visibility = System.Windows.Visibility.Visible;
                } else {
                    colorIcon.Visibility = System.Windows.Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// 閉じるボタンを表示するか否か
        /// </summary>
        internal bool CloseButtonIsVisible {
            get { return closeButton.Visibility == System.Windows.Visibility.Visible ? true : false; }
            set {
                if (value == true) {
                    closeButton.Visibility = System.Windows.Visibility.Visible;
                } else {
                    closeButton.Visibility = System.Windows.Visibility.Hidden;
                }
            }
        }
        /// <summary>
        /// 文字を表示するか否か
        /// </summary>
        internal bool TitleIsVisible {
            get { return txtTitle.Visibility == System.Windows.Visibility.Visible; }
            set {
                if (value == true) {
                    txtTitle.Visibility = System.Windows.Visibility.Visible;
                } else {
                    txtTitle.Visibility = System.Windows.Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// 外部アプリを起動する関数
        /// </summary>
        /// <param name="screenCnt"></param>
        private void StartExtApp(int screenCnt) {
            // Starts at (0, 0), the primary screen origin. When screenCnt is above 1, it takes the
            // first non-primary screen's top-left corner instead.
            int x, y = 0;

            x = y = 0;

            if (screenCnt > 1) {
                var p = GetSecondlyLocation();
                x = p.X;
                y = p.Y;
            }

            //アプリケーションへのパスにDBクリックされたアプリケーションを代入
            var psi = new System.Diagnostics.ProcessStartInfo() {
                FileName = filePath
            };

            //アプリケーシを起動する
            using (var p0 = System.Diagnostics.Process.Start(psi))
            if (p0 != null) {
                // Waits for the process to go idle, then checks once a second, up to ten times,
                // for a main window handle. This can block the calling thread for about ten
                // seconds.
                p0.WaitForInputIdle();
                for (int i = 0; i < 10; i++) {
                    System.Threading.Thread.Sleep(1000);
                    if (p0.MainWindowHandle != System.IntPtr.Zero) {
                        break;
                    }
                }

                // The window is restored first. Only if it is then not maximized (IsZoomed) is it
                // moved to (x, y) with SWP_NOSIZE, so the zero width and height are ignored, and
                // then shown with command 3.
                NativeMethods.ShowWindow(p0.MainWindowHandle, NativeMethods.SW_RESTORE);

                //アプリケーションの画面表示ができるか可否判定
                if (!NativeMethods.IsZoomed(p0.MainWindowHandle)) {
                    NativeMethods.SetWindowPos(p0.MainWindowHandle,
                                0,
                                x,
                                y,
                                0,
                                0,
                                NativeMethods.SWP_NOSIZE);

                    NativeMethods.ShowWindow(p0.MainWindowHandle, 3);
                }
            }
        }

       /// <summary>
       /// Returns the top-left corner of the first non-primary screen in Screen.AllScreens order,
       /// or (0, 0) when only the primary screen exists. For example, a second monitor to the right
       /// of a 1920-wide primary gives (1920, 0).
       /// </summary>
       private System.Drawing.Point GetSecondlyLocation() {
            var retValue = new System.Drawing.Point();
            retValue.X = 0;
            retValue.Y = 0;
            foreach (var screenEI in System.Windows.Forms.Screen.AllScreens) {
                if (!screenEI.Primary) {
                    retValue = screenEI.Bounds.Location;
                    break;
                }
            }
            return retValue;
        }
        
        /// <summary>
        /// メイン画面のページと、色が合致するか否か
        /// </summary>
        /// <param name="brush"></param>
        /// <returns></returns>
        private bool IsCommonColor(System.Windows.Media.Brush brush) {
            // Throws NullReferenceException when the brush is not a SolidColorBrush. Otherwise it
            // compares alpha, red, green and blue with the color of the title background.
            var compareSrc = brush as System.Windows.Media.SolidColorBrush;
            if (compareSrc == null) {
                throw new System.NullReferenceException();
            }
            var cmp = compareSrc.Color;
            var nowColor = grid.Background as System.Windows.Media.SolidColorBrush;
            return (cmp.A == nowColor.Color.A && cmp.R == nowColor.Color.R && cmp.G == nowColor.Color.G && cmp.B == nowColor.Color.B);
        }
    }
}
