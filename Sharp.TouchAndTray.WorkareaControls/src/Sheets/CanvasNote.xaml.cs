/*
 * Shows a handwritten note file as a resizable sheet on the work area. Load reads the note from
 * Path, sizes the sheet and its canvas, and copies the note's strokes into a separate ISF file
 * that the hand-write canvas reads. SaveIsf writes edited strokes back out: first the ISF file and
 * a thumbnail, then, through SaveNote, rescaled strokes into the note file itself. Create restores
 * a sheet from serialized XML and sets isRoadedXml, so that Load keeps the restored size instead
 * of taking it from the file. Path must be set before Load, SaveIsf or ToPdf, since each of them
 * reads the note at that path.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Sharp.TouchAndTray.General;
using System.Windows.Media.Animation;


namespace Sharp.TouchAndTray.WorkareaControls.Sheets
{
    public partial class CanvasNote : SheetBase
    {
        /// <summary>背景色</summary>
        public static System.Windows.Media.Brush BackgroundColor { get; set; }
            = new SolidColorBrush(Color.FromArgb(0x00, 0x7d, 0x7d, 0x7d));

        /// <summary>
        /// Set only by Create; Load reads it to decide whether the sheet's size comes from the note
        /// file or from the restored settings.
        /// </summary>
        private bool isRoadedXml = false;

        /// <summary>パス変更</summary>
        public override string Path
        {
            set
            {
                // Only the first assignment, made while the canvas has no original size, reads the
                // note file; later path changes keep the size already recorded.
                bool canSetOriginalCanvasSize = !hwCanvas.OriginalCanvasSize.HasValue;
                base.Path = value;
                if (canSetOriginalCanvasSize == true)
                {
                    General.NoteLib.NoteReaderWriter rw = new General.NoteLib.NoteReaderWriter();
                    rw.Load(Path, false);
                    // Converts the file's integer System.Drawing size to a WPF Size; SaveIsf falls
                    // back to this value when no ISF canvas size has been stored.
                    hwCanvas.OriginalCanvasSize = new Size(rw.Info.CanvasSize.Width, rw.Info.CanvasSize.Height);
                }

            }

            get { return base.Path; }
        }

        #region コンストラクタ

        public CanvasNote(System.Windows.Size initialSize)
            : base(true)
        {
            InitializeComponent();

            // SaveNote divides this grid's rendered size by the file's canvas size to get the
            // stroke scale ratio.
            this.hwCanvas.TargetCanvas = this.grid;

            this.BorderBrush = SheetBase.TitleColor1;
            // Each sheet takes the static brush as it is when the sheet is constructed; its alpha
            // of 0x00 makes the default fully transparent.
            this.Background = BackgroundColor;
            this.sheetTitle.Text = "";

            this.SizeChanged += CanvasNote_SizeChanged;
            this.InitialSize = initialSize;
        }

        private void CanvasNote_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Width and Height stay NaN until they are set explicitly, so no clip is made for an
            // auto-sized sheet; the clip follows the set size, not the rendered size.
            if (double.IsNaN(this.Width) == false && double.IsNaN(this.Height) == false)
            {
                this.baseGrid.Clip = new System.Windows.Media.RectangleGeometry(
                    new Rect(0, 0, this.Width, this.Height), 0, 0);
            }
        }

        internal override HandWriteCanvas HWCanvas
        {
            get { return hwCanvas; }
        }

        internal override SheetTitle SheetTitleObj
        {
            get { return sheetTitle; }
        }


        /// <summary>手書きファイル作成</summary>
        /// <param name="path">出力ファイルパス</param>
        /// <param name="width">幅</param>
        /// <param name="height">高さ</param>
        /// <returns>成功したか</returns>
        public static bool CreateFile(string path, int width, int height)
        {
            // Writes a note that holds only its canvas size; any exception is logged and reported
            // as false instead of being thrown.
            bool isSuccess = false;
            try
            {
                General.NoteLib.NoteReaderWriter rw = new General.NoteLib.NoteReaderWriter();
                rw.Info.CanvasSize = new System.Drawing.Size(width, height);
                rw.Save(path);
                isSuccess = true;
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, Logger.ClientMethodType.WorkArea);
            }
            return isSuccess;
        }


        public static CanvasNote Create(string xml)
        {
            SheetBase.SeiarizeableSaveInfo deserializedObj =
                 SheetBase.SeiarizeableSaveInfo.Deserialize(xml);

            // The constructor stores the saved InitialSize, which sets Width and Height on the
            // following lines.
            CanvasNote retobj = new CanvasNote(deserializedObj.InitialSize);
            // タイプのチェック
            if (retobj.GetType().ToString() != deserializedObj.Type)
            {
                // The saved type name must equal this class's full type name, so XML saved by
                // another sheet type is rejected.
                throw new ArgumentException("not type");
            }

            retobj.isRoadedXml = true;
            retobj.hwCanvas.TargetCanvas = retobj.grid;
            retobj.sheetTitle.Text = Properties.Resources.HandWriteTitle;
            // Setting Path here may read the note file to record the original canvas size, as the
            // Path setter does.
            retobj.Path = deserializedObj.Path;
            retobj.Width = retobj.contentsGrid.Width = retobj.InitialSize.Width;
            retobj.Height = retobj.contentsGrid.Height = retobj.InitialSize.Height;
            retobj.SetTransformGroup(deserializedObj.Scale, deserializedObj.Translate);
            retobj.IsContentsMode = deserializedObj.Pinned;
            return retobj;
        }

        protected override SheetBase.SeiarizeableSaveInfo GetSeiarizeableSaveInfo()
        {
            return new SheetBase.SeiarizeableSaveInfo
            {
                Type = this.GetType().ToString(),
                Path = this.Path,
                IsPrintable = this.IsPrintable,
                CanHandWrite = this.CanHandWrite,
                CurrentSize = new Size(Width, Height),
                InitialSize = InitialSize,
            };
        }

        public override void Bind(WorkAreaViewItem wi,
            System.Windows.Point center = new Point())
        {
            wi.Content = this;
            wi.Center = center;
            // Removing each handler before adding it means a repeated Bind on the same item does
            // not attach it twice.
            wi.MouseLeftButtonUp -= WorkAreaViewItem_MouseLeftButtonUp;
            wi.MouseLeftButtonUp += WorkAreaViewItem_MouseLeftButtonUp;

            wi.OnSheetDeactive -= WorkAreaViewItem_OnSheetDeactive;
            wi.OnSheetDeactive += WorkAreaViewItem_OnSheetDeactive;
        }

        public override void UnBind()
        {
            // The mouse handler is detached only when the parent is a WorkAreaViewItem;
            // base.UnBind runs in either case.
            WorkAreaViewItem wi = Parent as WorkAreaViewItem;
            if (wi != null)
            {
                wi.MouseLeftButtonUp -= WorkAreaViewItem_MouseLeftButtonUp;
            }
            base.UnBind();
        }

        #endregion

        #region 基底オーバーライド

        public override void Load()
        {
            // A missing path or file leaves the sheet and canvas untouched.
            if (Path != null && System.IO.File.Exists(Path))
            {
                General.NoteLib.NoteReaderWriter rw = new General.NoteLib.NoteReaderWriter();
                rw.Load(Path, true);
                System.Drawing.Size canvasSize = rw.Info.CanvasSize;
                Point ratio = WorkAreaView.DisplayRatio;
                // The file size is scaled to display units and truncated, e.g. 1000 x 800 with a
                // ratio of (1.5, 1.5) gives 1500 x 1200; an explicitly set Width and Height
                // replace this below.
                canvasSize.Width = (int)(canvasSize.Width * ratio.X);
                canvasSize.Height = (int)(canvasSize.Height * ratio.Y);
                if (double.IsNaN(Width) == false && double.IsNaN(Height) == false)
                {
                    canvasSize.Width = (int)Width;
                    canvasSize.Height = (int)Height;
                }

                // A sheet restored from saved settings already had Width and Height set in Create,
                // so only a new sheet takes its size from the file, which is also its initial size.
                if (!isRoadedXml)
                {
                    Width = canvasSize.Width;
                    Height = canvasSize.Height;
                    InitialSize = new Size(Width, Height);
                }

                // The canvas and contents grid always take the chosen size, whether it came from
                // the file or from the sheet.
                hwCanvas.Width = canvasSize.Width;
                hwCanvas.Height = canvasSize.Height;
                contentsGrid.Width = canvasSize.Width;
                contentsGrid.Height = canvasSize.Height;

                // Strokes read from the note are written to a separate ISF file, and the
                // hand-write canvas reads them from there.
                string path = Sharp.TouchAndTray.ContentsControl
                    .IsfContentsHelper.GetSaveIsfFilepath(Path, 1);
                // Strokesが存在する場合に書き込み
                // Strokesが存在しない場合、すでにストロークが存在すれば削除
                if (rw.Strokes != null && rw.Strokes.Count > 0)
                {
                    using (System.IO.FileStream fs =
                        new System.IO.FileStream(path, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                    {
                        rw.Strokes.Save(fs);
                    }
                    // The unscaled canvas size from the file is stored with the ISF file, and
                    // SaveIsf reads it back through GetIsfCanvasSize.
                    Sharp.TouchAndTray.ContentsControl
                        .IsfContentsHelper.SaveIsfCanvasSize(Path, new Size(rw.Info.CanvasSize.Width, rw.Info.CanvasSize.Height));
                }
                else if (System.IO.File.Exists(path))
                {
                    // Removing the old ISF file stops strokes from an earlier load from
                    // reappearing; a failed delete is ignored.
                    try { System.IO.File.Delete(path); }
                    catch { }
                }

                // The path is assigned even when no ISF file exists.
                hwCanvas.IsfFilePath = path;
            }
        }

        public override void UnLoad()
        {
            base.UnLoad();

            // Strokes are saved only while the note file still exists, and only after base.UnLoad
            // has run.
            if (System.IO.File.Exists(Path))
            {
                SaveIsf();
            }
        }

        internal override void GetCaptureBaseElement(
            out FrameworkElement element, out Size clipSize)
        {
            element = captureGrid;
            // The capture covers captureGrid at its rendered size, not the set Width and Height.
            clipSize = new Size(captureGrid.ActualWidth, captureGrid.ActualHeight);
        }

        protected override ColorMarker ColorMarkerObj
        {
            get { return colorMaker; }
        }

        /// <summary>
        /// シートの情報をファイルに保存する
        /// </summary>
        public override void SaveIsf()
        {
            // Exceptions are logged, not rethrown, so a failed save leaves the sheet open and
            // usable.
            try
            {
                // 描画更新があれば保存
                if (hwCanvas.IsStrokeUpdated == true)
                {
                    Size canvasSize =
                        ContentsControl.IsfContentsHelper.GetIsfCanvasSize(Path);

                    // A zero width or height means no canvas size was stored, so the original size
                    // from the Path setter is saved; if none was recorded, .Value throws and the
                    // catch below logs it.
                    if (canvasSize.Width == 0 || canvasSize.Height == 0)
                    {
                        ContentsControl.IsfContentsHelper.SaveIsfCanvasSize(
                            Path, hwCanvas.OriginalCanvasSize.Value);
                    }
                    // ISFを書き出し
                    hwCanvas.SaveIsf(Path);

                    // サムネイル保存
                    BitmapImage thumbnail = GetCapture(ContentsControl.ContentsManager.ThumbnailSize);
                    if (thumbnail != null)
                    {
                        ContentsControl.ContentsManager.SaveThumbnail(Path, thumbnail);
                    }
                    // The note file is rewritten only after the ISF file and the thumbnail have
                    // been saved.
                    SaveNote();
                }
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, Logger.ClientMethodType.WorkArea);
            }
        }

        private void SaveNote()
        {
            try
            {
                General.NoteLib.NoteReaderWriter rw = new General.NoteLib.NoteReaderWriter();
                rw.Load(Path, false);
                // For example, a grid rendered 1500 wide over a note canvas 1000 wide gives a
                // width ratio of 1.5.
                Size ratio = new Size(
                    hwCanvas.TargetCanvas.ActualWidth / rw.Info.CanvasSize.Width,
                    hwCanvas.TargetCanvas.ActualHeight / rw.Info.CanvasSize.Height);

                // The ratios are applied to a clone, so the strokes shown on the canvas are left
                // unchanged.
                StrokeCollection strokeCol = hwCanvas.Strokes.Clone();
                ImageUtility.StrokeScaleChange(strokeCol, ratio.Width, ratio.Height, false);

                rw.Strokes = strokeCol;
                // The note was loaded first, so the rewritten file keeps its other information and
                // replaces only its strokes.
                rw.Save(Path);

                // 更新日時変更
                ContentsControl.ContentsManager.UpdateTimeStamp(Path);
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, Logger.ClientMethodType.WorkArea);
            }
        }

        #endregion

        #region 基底の実装メソッド

        /// <summary>
        /// These part accessors hand the named XAML elements to the base class, which works with
        /// them through these overrides.
        /// </summary>
        protected override FrameworkElement GetContentsParts()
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

        public override ToPdfResult ToPdf(string pdfFile)
        {
            // Conversion uses InitialSize; a false result or any exception other than
            // OutOfMemoryException leaves the result as Failed, and only those other exceptions
            // are logged.
            ToPdfResult result = ToPdfResult.Failed;
            try
            {
                if (ContentsControl.IsfContentsHelper.ConvertToPdf(
                    Path, pdfFile, InitialSize))
                {
                    result = ToPdfResult.Success;
                }
            }
            catch (OutOfMemoryException)
            {
                result = ToPdfResult.OutOfMemory;
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, Logger.ClientMethodType.WorkArea);
            }
            return result;

        }

        protected override FrameworkElement GetCaptureAnimeRectangle()
        {
            return rectCaptureAnime;
        }

        #endregion
    }
}
