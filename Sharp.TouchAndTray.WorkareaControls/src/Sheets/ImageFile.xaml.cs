/*
 * Shows an image file as a workspace sheet with a hand-writing canvas layered over it. A sheet is
 * built either by the constructor or by Create from serialized save info. Load then reads the
 * bitmap, points the canvas at its stroke file, and fits the display size. UnLoad saves strokes
 * and a thumbnail before releasing the image. The remaining overrides expose this sheet's parts to
 * SheetBase and handle PDF export and zoom changes from the view it is bound to.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Sharp.TouchAndTray.ContentsControl;
using Sharp.TouchAndTray.General;

namespace Sharp.TouchAndTray.WorkareaControls.Sheets
{
    /// <summary>画像表示キャンバス</summary>
    public partial class ImageFile : SheetBase
    {
        /// <summary>シート最小スタックアップサイズ</summary>
        public static Size SheetStackUpSize = new Size(240, 180);  // param

        /// <summary>
        /// Shared by all instances and read once in each constructor, so changing BackgroundColor
        /// affects only sheets built afterwards.
        /// </summary>
        private static System.Windows.Media.Brush backgroundColor =
            new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 125, 125, 125)); // param

        /// <summary>
        /// シート削除時のイベント
        /// </summary>
        public event EventHandler<EventArgs> OnDeleted = delegate { };

        /// <summary>Borderの背景色</summary>
        public static Brush BackgroundColor
        {
            get
            {
                return ImageFile.backgroundColor;
            }

            set
            {
                ImageFile.backgroundColor = value;
            }
        }

        /// <summary>
        /// 画像シートを生成する
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public static ImageFile Create(string xml)
        {
            var inst = new ImageFile();
            // Marks the sheet as restored, so Load keeps the Width and Height set here instead of
            // using the fitted size.
            inst.isRoadedXml = true;
            var hash = SeiarizeableSaveInfo.Deserialize(xml);
            // The stored Type must equal this class's full runtime name, which is what
            // GetSeiarizeableSaveInfo writes.
            if (inst.GetType().ToString() != hash.Type)
            {
                throw new ArgumentException("not type");
            }

            inst.paintCanvas.TargetCanvas = inst.img;
            inst.Path = hash.Path;
            // Save info of version "1.0" has no initial size, so the size the sheet had when saved
            // is used instead.
            if (hash.Version == "1.0")
            {
                hash.InitialSize = hash.CurrentSize;
            }

            inst.InitialSize = hash.InitialSize;
            // The sheet, its ink canvas and its content grid are all given the same initial size.
            inst.Width = inst.paintCanvas.Width = inst.contentsGrid.Width = inst.InitialSize.Width;
            inst.Height = inst.paintCanvas.Height = inst.contentsGrid.Height = inst.InitialSize.Height;

            inst.SetTransformGroup(hash.Scale, hash.Translate);

            // The pinned flag from the save info becomes contents mode.
            inst.IsContentsMode = hash.Pinned;

            return inst;
        }

        internal override HandWriteCanvas HWCanvas { get { return this.paintCanvas; } }

        /// <summary>背景を透過しているかどうか</summary>
        public bool IsTransparent { get { return this._isTransparent; } }

        /// <summary>タイトルへのアクセサ</summary>
        internal override SheetTitle SheetTitleObj
        {
            get { return this.sheetTitle; }
        }

        /// <summary>色マーカへのアクセサ</summary>
        protected override ColorMarker ColorMarkerObj
        {
            get { return this.colorMaker; }
        }

        // XMLから作成したかどうか
        private bool isRoadedXml;
        private bool _isTransparent = false;

        /// <summary>
        /// ImageFileクラスのインスタンスを初期化する
        /// </summary>
        public ImageFile() : base(true)
        {
            this.InitializeComponent();
            // The ink canvas measures its stroke scale against the image element.
            this.paintCanvas.TargetCanvas = this.img;

            this.BorderBrush = TitleColor1;
            // Load replaces this background with a transparent brush when the image itself has
            // transparency.
            this.Background = ImageFile.BackgroundColor;

            this.Loaded += this.ImageFile_Loaded;
            SizeChanged += ImageFile_SizeChanged;
        }

        /// <summary>
        /// デストラクタ
        /// </summary>
        ~ImageFile()
        {
            Logger.Debug("デストラクタ");
        }

        private void ImageFile_Loaded(object sender, RoutedEventArgs e)
        {
            // Makes the ink layer match the image as laid out.
            this.paintCanvas.Width = this.img.ActualWidth;
            this.paintCanvas.Height = this.img.ActualHeight;
        }

        /// <summary>
        /// サイズ変更時の処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void ImageFile_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Width or Height is NaN while the sheet has no explicit size, and then no clip is
            // set.
            if ((!double.IsNaN(this.Width)) && (!double.IsNaN(this.Height)))
            {
                // 拡大縮小するとクリップ範囲が広がるため、シートのサイズでクリップをかける。
                this.baseGrid.Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, this.Width, this.Height));
            }
        }

        #region override

        /// <summary>
        /// Viewにバインドされた時の処理。<see cref="SheetBase.Bind"/>を参照のこと。
        /// </summary>
        /// <param name="wi"></param>
        /// <param name="center"></param>
        public override void Bind(WorkAreaViewItem wi, Point center = default(Point))
        {
            base.Bind(wi, center);
            // Zoom changes of the view are passed to the color marker until UnBind removes the
            // handler.
            wi.OnScaleChange += this.WorkAreaViewItem_OnScaleChange;
        }

        /// <summary>
        /// Viewから離れるときの処理を行う。<see cref="SheetBase.UnBind"/>を参照のこと。
        /// </summary>
        public override void UnBind()
        {
            // The handler is removed only when the parent is a WorkAreaViewItem.
            WorkAreaViewItem item = this.Parent as WorkAreaViewItem;
            if (item != null)
            {
                item.OnScaleChange -= this.WorkAreaViewItem_OnScaleChange;
            }

            base.UnBind();
        }

        /// <summary>
        /// 表示倍率変更の処理を行う。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void WorkAreaViewItem_OnScaleChange(object sender, WorkAreaViewItem.OnScaleChangeEventArgs e)
        {
            this.colorMaker.ChangeScale(e.ScaleInfo);
        }

        /// <summary>
        /// PDF保存
        /// </summary>
        /// <param name="pdfFile">PDFファイル保存フルパス</param>
        public override ToPdfResult ToPdf(string pdfFile)
        {
            // The result stays Failed when the converter returns false or any exception other than
            // OutOfMemoryException occurs; those exceptions are logged.
            var ret = ToPdfResult.Failed;

            try
            {
                // The page size passed to the converter is the image file's own pixel size, not
                // the sheet's display size.
                var size = ImageUtility.GetDimensions(this.Path);
                var imageSize = new Size(size.Width, size.Height);
                if (IsfContentsHelper.ConvertToPdf(this.Path, pdfFile, imageSize))
                {
                    ret = ToPdfResult.Success;
                }
            }
            catch (OutOfMemoryException)
            {
                ret = ToPdfResult.OutOfMemory;
            }
            catch (Exception ex)
            {
                Logger.Exception(ex);
            }

            return ret;
        }

        public override void Load()
        {
            // Throws on a missing file or an undecodable bitmap before any layout or stroke state
            // is touched.
            if (!File.Exists(this.Path))
            {
                throw new System.IO.FileNotFoundException();
            }

            this._isTransparent = false;
            BitmapSource src = ImageUtility.GetBitmapForFile(this.Path);

            if (src == null)
            {
                throw new InvalidDataException("failed to read the image, path = " + this.Path);
            }
            // ISFのロード
            this.LoadIsf();

            Size dispSize = new Size();
            // With an explicit sheet size, the image is fitted into it; otherwise it is fitted
            // into the default page size.
            if ((!double.IsNaN(this.Width)) && (!double.IsNaN(this.Height)))
            {
                // 表示サイズが0でないときは、表示サイズ内に収まるよう表示画像のサイズを調整する
                dispSize = ImageUtility.CalcFitSize(new Size(src.PixelWidth, src.PixelHeight), new Size(this.Width, this.Height));
                // param 上下左右端調整
                if ((dispSize.Height <= ImageFile.SheetStackUpSize.Height) && (dispSize.Width >= ImageFile.SheetStackUpSize.Width))
                {
                    // 高さの調整
                    dispSize.Height = ImageFile.SheetStackUpSize.Height;
                    // 位置調整
                    this.paintCanvas.VerticalAlignment = VerticalAlignment.Top;
                    // Raises a short, wide fit to the stack-up height and pins the layers to the
                    // top. For example, a fitted 800×150 becomes 800×180.
                    this.contentsGrid.VerticalAlignment = VerticalAlignment.Top;
                    this.img.VerticalAlignment = VerticalAlignment.Top;
                }
                else if ((dispSize.Width <= ImageFile.SheetStackUpSize.Width) && (dispSize.Height >= ImageFile.SheetStackUpSize.Height))
                {
                    // 幅の調整
                    dispSize.Width = ImageFile.SheetStackUpSize.Width;
                    // 位置調整
                    this.paintCanvas.HorizontalAlignment = HorizontalAlignment.Left;
                    // Raises a narrow, tall fit to the stack-up width and pins the layers to the
                    // left edge.
                    this.contentsGrid.HorizontalAlignment = HorizontalAlignment.Left;
                    this.img.HorizontalAlignment = HorizontalAlignment.Left;
                }
            }
            else
            {
                // 表示サイズが未設定の場合、デフォルトページサイズに収まるよう表示画像のサイズを調整する
                var defSize = ContentsManager.DefaultPageSize;
                dispSize = ImageUtility.CalcFitSize(new System.Windows.Size(src.PixelWidth, src.PixelHeight),
                    new System.Windows.Size(defSize.Width, defSize.Height));
            }

            // The minimum size replaces the fit only when both sides are below the minimum, and
            // then both are replaced, without keeping the aspect ratio.
            if (dispSize.Width < SheetBase.DispMinSize.Width && dispSize.Height < SheetBase.DispMinSize.Height)  // param
            {
                dispSize = new System.Windows.Size(SheetBase.DispMinSize.Width, SheetBase.DispMinSize.Height);
            }
            else
            {
                dispSize = new System.Windows.Size(dispSize.Width, dispSize.Height);
            }
            // A sheet restored by Create keeps its stored size; only new sheets take the fitted
            // size.
            if (this.isRoadedXml == false)
            {
                this.Width = dispSize.Width;
                this.Height = dispSize.Height;
            }
            // 表示サイズを描画部分とContentsGridに反映する
            this.paintCanvas.Width = dispSize.Width;
            this.paintCanvas.Height = dispSize.Height;
            this.contentsGrid.Width = dispSize.Width;
            this.contentsGrid.Height = dispSize.Height;
            // 背景が透過しているかを確認し表示を切り替える
            this._isTransparent = ImageUtility.CheckForTransparentImage(src);
            // The gray border background is dropped for images that have transparency.
            if (this._isTransparent)
            {
                this.Background = Brushes.Transparent;
            }
            // 画像の読み込み
            this.img.Source = src;
            // Recorded so GetSeiarizeableSaveInfo can store it for later restores.
            this.InitialSize = dispSize;
        }

        public override void UnLoad()
        {
            base.UnLoad();
            if (File.Exists(this.Path))
            {
                // Strokes are saved only while the image file still exists. SaveIsf checks
                // img.Source, so this call has to run before the source is cleared below.
                this.SaveIsf();
            }

            this.img.Source = null;
        }

        protected override void OnRender(System.Windows.Media.DrawingContext drawingContext)
        {
            // Nothing is drawn before the sheet is loaded; a custom frame, when set, replaces the
            // standard border.
            if (this.IsLoaded == false)
            {
                return;
            };
            // 枠・矢印追加部品描画
            if (this.SheetFrame != null)
            {
                this.SheetFrame.Render(drawingContext);
            }
            else
            {
                // 標準枠（黒枠）描画
                this.DrawStandardBorders(drawingContext);
            }
        }

        /// <summary>ISFの保存</summary>
        public override void SaveIsf()
        {
            try
            {
                // A null source means the image was never loaded or has already been unloaded, so
                // nothing is saved.
                if (this.img.Source != null)
                {
                    this.paintCanvas.SaveIsf(this.Path);

                    // サムネイル保存
                    var cap = this.GetCapture(ContentsManager.ThumbnailSize);
                    // The thumbnail is stored only when a capture is produced.
                    if (cap != null)
                    {
                        ContentsManager.SaveThumbnail(this.Path, cap);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Exception(ex);
            }
        }

        /// <summary>ISF（描画データファイル）をロードする</summary>
        private void LoadIsf()
        {
            // The stroke file path is derived from the image path; assigning it makes the canvas
            // load the file now or once it is loaded.
            var filePath = IsfContentsHelper.GetSaveIsfFilepath(this.Path, 1);

            this.paintCanvas.IsfFilePath = filePath;
        }

        internal override void GetCaptureBaseElement(out FrameworkElement element, out System.Windows.Size clip)
        {
            // Captures are taken from captureGrid and clipped to its laid-out size.
            element = this.captureGrid;
            clip = new System.Windows.Size(this.captureGrid.ActualWidth, this.captureGrid.ActualHeight);
        }

        protected override SeiarizeableSaveInfo GetSeiarizeableSaveInfo()
        {
            // CurrentSize records the rendered size, which Create uses as the initial size when
            // reading version "1.0" save info.
            return new SeiarizeableSaveInfo()
                {
                    Type = this.GetType().ToString(),
                    Path = this.Path,
                    IsPrintable = this.IsPrintable,
                    CanHandWrite = this.CanHandWrite,
                    CurrentSize = new Size(this.ActualWidth, this.ActualHeight),
                    InitialSize = this.InitialSize,
                };
        }

        /// <summary>View box パーツを取得する</summary>
        internal override System.Windows.Controls.Viewbox GetViewBoxParts()
        {
            return this.viewBox;
        }

        /// <summary>コンテンツパーツを取得する</summary>
        protected override System.Windows.FrameworkElement GetContentsParts()
        {
            return this.contentsGrid;
        }

        /// <summary>ボーダーパーツを取得する</summary>
        protected override System.Windows.Shapes.Rectangle GetBorderParts()
        {
            return this.rectBorder;
        }

        /// <summary>キャプチャーアニメーション用の矩形を取得する</summary>
        protected override System.Windows.FrameworkElement GetCaptureAnimeRectangle()
        {
            return this.rectCaptureAnime;
        }

        #endregion override
    }
}
