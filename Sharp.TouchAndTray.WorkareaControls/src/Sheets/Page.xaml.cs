/*
 * Shows one page thumbnail: a bitmap from ImageFilePath in pageImage, a handwriting canvas
 * (hwCanvas) over it, a page-number label and a selection border on btnBlink. A busy animation
 * stays visible from construction until Load, UpdateThumbnail or SetImage puts an image in place,
 * and double taps are ignored while it shows. Stylus gestures and buttons become the Click,
 * OnFullScreen and OnDoubleTap events for the owner to handle. Saved ink is found from Path and
 * PageNumber, so PageNumber must be set before a load calls LoadIsf.
 */
namespace Sharp.TouchAndTray.WorkareaControls.Sheets {
    public partial class Page : SheetBase {
        private int _PageNumber;
        /// <summary>
        /// Numbers the page 0 and passes false to the base. The internal constructor passes true
        /// and takes the number. Both set the canvas target before any image load.
        /// </summary>
        public Page() : base(false) {
            this.InitializeComponent();
            PageNumber = 0;
            busyAnimation.Visibility = System.Windows.Visibility.Visible;
            hwCanvas.TargetCanvas = pageImage;
            btnBlink.BorderThickness = new System.Windows.Thickness(BlinkBorderThicness);
        }
        internal Page(int pageNum) : base(true) {
            this.InitializeComponent();
            PageNumber = pageNum;
            hwCanvas.TargetCanvas = pageImage;
            btnBlink.BorderThickness = new System.Windows.Thickness(BlinkBorderThicness);
            busyAnimation.Visibility = System.Windows.Visibility.Visible;
        }
        /// <summary>
        /// These are static, so BlinkBorderThicness and BlinkColor are shared by all pages. The
        /// thickness is read only in the constructors, so changing it affects only pages created
        /// afterwards.
        /// </summary>
        private static double _blinkBorderThicness = 10;
        public static double IconWidth { get; set; }
        public static double IconHeight { get; set; }
        public static double BlinkBorderThicness { get { return _blinkBorderThicness; } set { _blinkBorderThicness = value; } }
        private static System.Windows.Media.Color _blinkColor = System.Windows.Media.Colors.Aqua;
        public static System.Windows.Media.Color BlinkColor { get { return _blinkColor; } set { _blinkColor = value; } }
        private System.Windows.Thickness? _lblPageNoBasePadding;
        private double _lblPageNoBaseWidth;
        private double _lblPageNoBaseHeight;

        /// <summary>
        /// Loads the bitmap and saved ink only when no image is shown yet, so repeated calls keep
        /// the current image and strokes; UpdateThumbnail forces a reload. A null ImageFilePath
        /// clears the image but leaves the canvas strokes.
        /// </summary>
        public override void Load() {

            if (ImageFilePath == null) {
                pageImage.Source = null;
            } else if (pageImage.Source == null) {
                pageImage.Source = Sharp.TouchAndTray.General.ImageUtility.GetBitmapForFile(ImageFilePath);
                LoadIsf();
            }

            this.lblPageNo.FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            // Label metrics are multiplied by the page resolution factors, e.g. a factor of 1.5
            // gives a 25.5 font. The padding, width and height multiply the label's original
            // values, so a further Load does not scale them again.
            if (_lblPageNoBasePadding == null) {
                _lblPageNoBasePadding = lblPageNo.Padding;
                _lblPageNoBaseWidth = lblPageNo.Width;
                _lblPageNoBaseHeight = lblPageNo.Height;
            }
            System.Windows.Thickness basePadding = _lblPageNoBasePadding.Value;
            this.lblPageNo.FontSize = 17 * PageResolutionWidth;
            // For example, with PageResolutionWidth 1.5 and PageResolutionHeight 2, a base padding
            // of 4 on every side becomes 6 left and right and 8 top and bottom.
            this.lblPageNo.Padding = new System.Windows.Thickness(basePadding.Left * PageResolutionWidth, basePadding.Top * PageResolutionHeight, basePadding.Right * PageResolutionWidth, basePadding.Bottom * PageResolutionHeight);
            this.lblPageNo.Width = _lblPageNoBaseWidth * PageResolutionWidth;
            this.lblPageNo.Height = _lblPageNoBaseHeight * PageResolutionHeight;

            busyAnimation.Visibility = System.Windows.Visibility.Collapsed;
        }

        public override void UnLoad() {
            base.UnLoad();
        }


        /// <summary>
        /// Unlike Load, this always replaces the image. It clears all strokes before LoadIsf, so
        /// ink drawn for the previous image is not left over the new one.
        /// </summary>
        internal void UpdateThumbnail() {
            if (ImageFilePath == null) {
                pageImage.Source = null;
                hwCanvas.StorokeAllClear();
            } else {
                pageImage.Source = Sharp.TouchAndTray.General.ImageUtility.GetBitmapForFile(ImageFilePath);
                hwCanvas.StorokeAllClear();
                LoadIsf();
            }
            busyAnimation.Visibility = System.Windows.Visibility.Collapsed;
        }

        public int PageNumber {
            get { return _PageNumber; }
            // Also shows the number in lblPageNo, so the label follows every assignment.
            set { lblPageNo.Content = value; _PageNumber = value; }
        }

        /// <summary>
        /// Selection is read back from the border color. It is true only while btnBlink's border is
        /// a solid brush equal to the current BlinkColor, so changing BlinkColor after selecting
        /// makes the getter return false. Deselecting sets a transparent border and a fixed dark
        /// label background.
        /// </summary>
        internal bool IsSelect {
            get {
                System.Windows.Media.SolidColorBrush brush = btnBlink.BorderBrush as System.Windows.Media.SolidColorBrush;
                return brush.Color.Equals(BlinkColor);
            }
            set {
                if (value == false) {
                    this.btnBlink.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent);
                    System.Windows.Media.BrushConverter brushConverter = new System.Windows.Media.BrushConverter();
                    this.lblPageNo.Background = (System.Windows.Media.Brush)brushConverter.ConvertFrom("#FF3B3B3B");
                } else {
                    this.btnBlink.BorderBrush = new System.Windows.Media.SolidColorBrush(BlinkColor);
                    this.lblPageNo.Background = new System.Windows.Media.SolidColorBrush(BlinkColor);

                }
            }
        }
        public bool IsSelectMode {
            get { return btnBlink.Visibility == System.Windows.Visibility.Visible; }
            set { btnBlink.Visibility = value ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed; }
        }

        internal string ImageFilePath { get; set; }
        internal System.Windows.Media.ImageSource GetImage() {
            return pageImage.Source;
        }
        /// <summary>
        /// Sets an image directly and ends the busy state, without touching ImageFilePath, the
        /// strokes or LoadIsf.
        /// </summary>
        internal void SetImage(System.Windows.Media.Imaging.BitmapImage bmp) {
            pageImage.Source = bmp;
            busyAnimation.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Initialized with an empty delegate so the handlers below can raise it without a null
        /// check.
        /// </summary>
        public event System.EventHandler<System.Windows.RoutedEventArgs> Click = delegate { };//__ 2014-11-14 子Pageのクリックイベント
        private void btnBlink_Click(object sender, System.Windows.RoutedEventArgs e) {
            this.Click(this, e);
            e.Handled = true;
        }
        public event System.EventHandler<System.Windows.RoutedEventArgs> OnFullScreen = delegate { }; //__ 2014-11-14 子Page全画面モード

        private void SheetBase_PreviewStylusSystemGesture(object sender, System.Windows.Input.StylusSystemGestureEventArgs e) {
            // A two-finger tap raises OnFullScreen, the same as btnFullScreen.
            if (e.SystemGesture == System.Windows.Input.SystemGesture.TwoFingerTap) {
                this.OnFullScreen(this, e);
                e.Handled = true;
            }
        }
        private void btnFullScreen_Click(object sender, System.Windows.RoutedEventArgs e) {
            this.OnFullScreen(this, e);
            e.Handled = true;
        }

        internal void LoadIsf() {
            string isfFile = Sharp.TouchAndTray.ContentsControl.IsfContentsHelper.GetSaveIsfFilepath(Path, PageNumber);
            // A null result leaves any earlier IsfFilePath on the canvas in place.
            if (isfFile != null) {
                hwCanvas.IsfFilePath = isfFile;
            }
        }

        //ダブルタップで、単独ファイルとして開く(to MainWindow) 
        private Sharp.TouchAndTray.General.Tap tapObj = new Sharp.TouchAndTray.General.Tap();
        public event System.EventHandler<System.Windows.RoutedEventArgs> OnDoubleTap = delegate { };
        /// <summary>
        /// Only stylus input reaches tapObj, which decides from successive positions whether this
        /// is a second tap. The event is handed to ActionDelayUiThread with 100 instead of being
        /// raised inline. It is skipped while the busy animation is visible, that is, before an
        /// image has been loaded.
        /// </summary>
        private void mainGrid_StylusDown(object sender, System.Windows.Input.StylusDownEventArgs e) {

            if (e.StylusDevice != null) {
                if (this.tapObj.IsDoubleTap(e.GetPosition(this))) {
                    if (this.busyAnimation.Visibility == System.Windows.Visibility.Collapsed) {
                        Sharp.TouchAndTray.General.PlatformUtility.ActionDelayUiThread(
                            () => {
                                this.OnDoubleTap(this, e);
                            },
                            100
                        );
                    }
                }
            }
        }

        internal override HandWriteCanvas HWCanvas {
            get { return hwCanvas; }
        }
        /// <summary>
        /// A page has no title bar or color marker, so both members return null.
        /// </summary>
        internal override SheetTitle SheetTitleObj {
            get { return null; }
        }

        protected override ColorMarker ColorMarkerObj {
            get { return null; }
        }
        public double PageResolutionWidth{get;set;}
        public double PageResolutionHeight { get; set; }

        //PDFの作成
        public override ToPdfResult ToPdf(string pdfFile) {
            // Pages never export to PDF; the result is always Failed.
            return ToPdfResult.Failed;
        }

        internal override void GetCaptureBaseElement(out System.Windows.FrameworkElement element, out System.Windows.Size clip) {
            element = this.mainGrid;
            clip = new System.Windows.Size(this.mainGrid.ActualWidth, this.mainGrid.ActualHeight);
        }
		
        //非表示ページの再生成
        protected override Sharp.TouchAndTray.WorkareaControls.Sheets.SheetBase.SeiarizeableSaveInfo GetSeiarizeableSaveInfo() {
            // The page-specific info is only the page number and image path, joined by SaveInfo.
            // Path and the two flags are carried as separate fields.
            return new SheetBase.SeiarizeableSaveInfo() { 
                Type = GetType().ToString(),
                Path = this.Path,
                info = new SaveInfo(PageNumber, ImageFilePath).EncodeText(),
                IsPrintable = this.IsPrintable,
                CanHandWrite = this.CanHandWrite
            };
        }

        class SaveInfo {
            public int PageNumber;
            public string ImageFilePath;
            public SaveInfo(int n, string path) {
                PageNumber = n;
                ImageFilePath = path;
            }
            /// <summary>
            /// For example, page 3 with image path p.png encodes as "3", a tab, then "p.png". A
            /// null path encodes as "3" plus a tab and decodes back as an empty string.
            /// </summary>
            public string EncodeText() { return PageNumber.ToString() + "\t" + ImageFilePath; }
            public void DecodeText(string param) {
                // Only the first two tab-separated items are read, so an image path containing a
                // tab is cut at that tab. int.Parse throws if the first item is not a number.
                string[] items = param.Split('\t');
                PageNumber = int.Parse(items[0]);
                ImageFilePath = items[1];
            }
        }

        protected override void OnRender(System.Windows.Media.DrawingContext drawingContext) {
            //マーカーなどの描画
        }

        protected override System.Windows.FrameworkElement GetContentsParts() {
            //MainWindowを使用するので、nullを返す
            return null;
        }
    }




}
