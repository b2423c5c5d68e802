/*
 * Hosts a handwriting memo sheet whose page is a PNG file at Path, with ink kept beside it in an
 * ISF file. CreateFile writes the blank page, and Create rebuilds a sheet from saved XML. Create
 * sets its size from the saved info, or from the image for version "1.0". Load sizes the sheet
 * from the image and points the canvas at its ISF file. UnLoad and SaveIsf write ink and a
 * thumbnail back. Bind and UnBind attach and detach the handlers of the WorkAreaViewItem that
 * hosts the sheet, and scale changes are forwarded to the color marker.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Sharp.TouchAndTray.ContentsControl;
using Sharp.TouchAndTray.General;

namespace Sharp.TouchAndTray.WorkareaControls.Sheets
{
    /// <summary>
    /// 仮表示用の付箋
    /// </summary>
    public partial class CanvasMemo : SheetBase
    {
        #region イベント
        public event EventHandler OnSaved = (sender, e) => { };
        public event EventHandler OnDeleted = (sender, e) => { };
        #endregion

        #region 静的プロパティ
        /// <summary>
        /// Alpha 0 makes this default gray fully transparent; the shared static value is applied to
        /// every sheet built afterwards.
        /// </summary>
        private static System.Windows.Media.Brush backgroundColor = new SolidColorBrush(Color.FromArgb(0, 125, 125, 125));
        public static System.Windows.Media.Brush BackgroundColor { get { return backgroundColor; } set { backgroundColor = value; } }
        #endregion

        #region SheetBase抽象プロパティ
        internal override HandWriteCanvas HWCanvas { get { return hwCanvas; } }
        internal override SheetTitle SheetTitleObj { get { return sheetTitle; } }
        protected override ColorMarker ColorMarkerObj { get { return colorMaker; } }
        #endregion

        #region 静的メソッド

        /// <summary>
        /// ペイントファイルを規定値で作成する
        /// </summary>
        /// <param name="path">出力先</param>
        /// <returns>作成成功可否</returns>
        public static bool CreateFile(string path, int width, int height)
        {
            // Stays false unless the save below completes, so any failure reports false after
            // logging.
            bool ret = false;
            try
            {
                // The using block disposes the bitmap even when Save throws.
                using (var bitmap = ImageUtility.White(width, height))
                {
                    bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                }
                ret = true;
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, Logger.ClientMethodType.Plugin);
            }
            return ret;
        }

        public static CanvasMemo Create(string xml)
        {
            var wp = new CanvasMemo();
            // The saved Type must equal this class's full name, which GetSeiarizeableSaveInfo
            // writes, or an ArgumentException is thrown.
            var saveInfo = SeiarizeableSaveInfo.Deserialize(xml);
            if (wp.GetType().ToString() != saveInfo.Type)
            {
                throw new ArgumentException("not type");
            }
            wp.hwCanvas.TargetCanvas = wp.grid;
            wp.sheetTitle.Text = Properties.Resources.HandWriteTitle;

            wp.Path = saveInfo.Path;
            // For "1.0" GetSize reads the PNG, so an unreadable image throws InvalidDataException
            // out of Create.
            if (saveInfo.Version == "1.0")
            {
                //1.0の時はサイズ保持が効かないので、ファイルで自作する
                saveInfo.InitialSize = wp.GetSize();
            }
            wp.InitialSize = saveInfo.InitialSize;

            // The sheet and contentsGrid get the same size, so a 800x600 image gives an 800x600
            // sheet and content area.
            wp.Width = wp.contentsGrid.Width = wp.InitialSize.Width;
            wp.Height = wp.contentsGrid.Height = wp.InitialSize.Height;

            //save to scale and translate
            wp.SetTransformGroup(saveInfo.Scale, saveInfo.Translate);

            wp.IsContentsMode = saveInfo.Pinned;

            return wp;
        }
        #endregion

        public CanvasMemo()
            : base(true)
        {
            // InitializeComponent must run first because the lines below use the named XAML
            // elements.
            InitializeComponent();
            hwCanvas.TargetCanvas = grid;
            //ボーダーとタイトルとグリップのカラーを変更する
            BorderBrush = TitleColor1;
            Background = BackgroundColor;
            sheetTitle.Text = Properties.Resources.HandWriteTitle;
            
            //表示領域変更
            this.SizeChanged += CanvasMemo_SizeChanged;
        }
        /// <summary>
        /// 表示領域変更イベント
        /// </summary>
        void CanvasMemo_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            //有効な数値なら
            if (!double.IsNaN(this.Width) && !double.IsNaN(this.Height))
            {
                // The clip follows the set Width and Height rather than the actual size, hiding
                // content outside that rectangle.
                baseGrid.Clip = new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(0, 0, this.Width, this.Height));
            }
        }
        /// <summary>
        /// Only logs when the object is finalized; it releases nothing.
        /// </summary>
        ~CanvasMemo()
        {
            Logger.Debug("デストラクタ", Logger.ClientMethodType.Plugin);
        }

        /// <summary>
        /// Reads the PNG at Path and returns its pixel size, for example 1024x768 gives Size(1024,
        /// 768); a null bitmap throws InvalidDataException instead of returning an empty size.
        /// </summary>
        private Size GetSize()
        {
            Size ret = new Size();
            var bmp = ImageUtility.GetBitmapForFile(this.Path);
            if (bmp != null)
            {
                ret = new Size(bmp.Width, bmp.Height);
            }
            else
            {
                throw new InvalidDataException();
            }
            return ret;
        }

        /// <summary>
        /// pngファイル読み込み
        /// </summary>
        /// <returns>読み込んだ画像（失敗時はnull）</returns>
        private BitmapSource readImage()
        {
            // Any read error is logged and reported as null rather than thrown.
            try
            {
                var bmp = ImageUtility.GetBitmapForFile(this.Path);
                return bmp;
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, Logger.ClientMethodType.Plugin);
            }
            return null;
        }

        public override void Bind(WorkAreaViewItem wi, Point center = new Point())
        {
            wi.Content = this;
            wi.Center = center;
            wi.OnScaleChange += WrokareaViewItem_OnScaleChange;
            // Removing before adding keeps one subscription even when Bind runs again on the same
            // item.
            wi.MouseLeftButtonUp -= WorkAreaViewItem_MouseLeftButtonUp;
            wi.MouseLeftButtonUp += WorkAreaViewItem_MouseLeftButtonUp;
            wi.OnSheetDeactive -= WorkAreaViewItem_OnSheetDeactive;
            wi.OnSheetDeactive += WorkAreaViewItem_OnSheetDeactive;
        }


        public override void UnBind()
        {
            // Handlers are detached only when the parent is a WorkAreaViewItem; base.UnBind runs
            // in every case.
            var wi = this.Parent as WorkAreaViewItem;
            if (wi != null)
            {
                wi.OnScaleChange -= WrokareaViewItem_OnScaleChange;
                wi.MouseLeftButtonUp -= WorkAreaViewItem_MouseLeftButtonUp;
            }
            base.UnBind();
        }

        void WrokareaViewItem_OnScaleChange(object sender, WorkAreaViewItem.OnScaleChangeEventArgs e)
        {
            // Passes the view scale so the marker can cancel it and keep its on-screen size.
            colorMaker.ChangeScale(e.ScaleInfo);
        }

        /// <summary>
        /// PDF化
        /// </summary>
        /// <param name="pdfFile">出力先ファイル</param>
        /// <returns>PDF化の結果</returns>
        public override ToPdfResult ToPdf(string pdfFile)
        {
            // Failed remains unless the image loads and the conversion returns true; a null image
            // also yields Failed.
            ToPdfResult ret = ToPdfResult.Failed;
            try
            {
                var bmp = ImageUtility.GetBitmapForFile(this.Path);
                if (bmp != null)
                {
                    var size = new Size(bmp.Width, bmp.Height);
                    if (IsfContentsHelper.ConvertToPdf(this.Path, pdfFile, size))
                    {
                        ret = ToPdfResult.Success;
                    }
                }
            }
            catch (OutOfMemoryException)
            {
                ret = ToPdfResult.OutOfMemory;
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, Logger.ClientMethodType.Plugin);
            }
            return ret;
        }

        /// <summary>
        /// ファイル読込
        /// </summary>
        public override void Load()
        {
            // With no Path nothing changes; with a Path, GetSize may throw InvalidDataException,
            // which is not caught here.
            if (this.Path != null)
            {
                var size = GetSize();
                this.Width = size.Width;
                this.Height = size.Height;
                contentsGrid.Width = size.Width;
                contentsGrid.Height = size.Height;
                this.InitialSize = size;

                // The ISF path comes from the PNG path, so the ink is bound to the image file.
                var isfPath = IsfContentsHelper.GetSaveIsfFilepath(this.Path, 1);
                hwCanvas.IsfFilePath = isfPath;
            }
        }

        /// <summary>
        /// ファイル保存
        /// </summary>
        public override void UnLoad()
        {
            // The base unload runs first, and ink is saved only when the PNG still exists.
            base.UnLoad();
            if (File.Exists(this.Path))
            {
                this.SaveIsf();
            }
        }

        /// <summary>
        /// ISFファイル保存
        /// </summary>
        public override void SaveIsf()
        {
            try
            {
                // If the ink save throws, the thumbnail step is skipped and the exception is only
                // logged.
                hwCanvas.SaveIsf(this.Path);

                // A null capture means no thumbnail is written.
                var thumbnail = GetCapture(ContentsManager.ThumbnailSize);
                if (thumbnail != null)
                {
                    ContentsManager.SaveThumbnail(Path, thumbnail);
                }
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, Logger.ClientMethodType.Plugin);
            }
        }

        internal override void GetCaptureBaseElement(out System.Windows.FrameworkElement element, out System.Windows.Size clip)
        {
            element = captureGrid;
            // The clip uses the rendered size of captureGrid, so a capture before layout gives a
            // zero-sized area.
            clip = new Size(captureGrid.ActualWidth, captureGrid.ActualHeight);
        }

        protected override SeiarizeableSaveInfo GetSeiarizeableSaveInfo()
        {
            // Type uses the same string that Create compares; CurrentSize reflects the sheet's
            // present Width and Height, while InitialSize keeps the image size.
            return new SeiarizeableSaveInfo
	        {
                Type = GetType().ToString(),
		        Path = Path,
                IsPrintable = IsPrintable,
                CanHandWrite = CanHandWrite,
                CurrentSize = new Size(Width, Height),
                InitialSize = InitialSize,
	        };
        }


        /// <summary>
        /// This and the overrides below give the base class the named XAML elements it works on.
        /// </summary>
        protected override System.Windows.FrameworkElement GetContentsParts()
        {
            return contentsGrid;
        }

        protected override System.Windows.Shapes.Rectangle GetBorderParts()
        {
            return rectBorder;
        }

        internal override System.Windows.Controls.Viewbox GetViewBoxParts()
        {
            return viewBox;
        }

        protected override System.Windows.FrameworkElement GetCaptureAnimeRectangle()
        {
            return rectCaptureAnime;
        }
    }
}
