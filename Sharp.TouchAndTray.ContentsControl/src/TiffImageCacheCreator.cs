/*
 * Turns a multi-page TIFF into PNG page images: either one thumbnail, or a full set of pages drawn
 * at a common paper size. The worker entry chooses the path from WorkKind. The full path runs in
 * two passes. ConvertPng first writes each wanted frame, unchanged, to an extensionless "\Pnnnnn"
 * file. CreatePng then takes the first page's size, caps it to ImageUtility.LIMIT_SIZE, and has
 * ResizePng draw each page centred on a white canvas of that size as "\Pnnnnn.png", deleting the
 * raw file. decoderMaxCount is set by ConvertPng and read by the later steps, so ConvertPng must
 * run first on the same instance.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Sharp.TouchAndTray.General;
using System.ComponentModel;
using System.Windows.Threading;
using LorvoLor;


namespace Sharp.TouchAndTray.ContentsControl
{
    /// <summary>
    /// TIFFのイメージキャッシュ作成クラス
    /// </summary>
    internal class TiffImageCacheCreator : ImageCacheCreator
    {
        /// <summary>
        /// TIFF frame count taken by ConvertPng. CreatePng loops up to it and ResizePng reports it
        /// as the requested page count. It stays 0 until ConvertPng runs, and then CreatePng's page
        /// loop does nothing.
        /// </summary>
        private int decoderMaxCount = 0;


        /// <summary>
        /// 非同期のメイン処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected override void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            General.Logger.Debug("[Contents Start] " + DocumentPath, General.Logger.ClientMethodType.Contents);

            bool isThumbnail = (WorkKind == WorkKinds.Thumbnail);

            // Every TIFF result is marked Printable, whichever path runs and whether or not it
            // succeeds.
            CompleteInfo res = new ImageCacheCreator.CompleteInfo();
            res.DocAttribute = ContentsManager.DocAttribute.Printable;
            e.Result = res;

            // A thumbnail run writes only into ThumbFolderPath. A full run writes only into
            // ImageFolderPath.
            if (isThumbnail)
            {
                //イメージキャッシュ作成
                res.Result = CreateThumbnail(DocumentPath, ThumbFolderPath);
            }
            else
            {
                //イメージキャッシュ作成
                res.Result = ConvertPng(DocumentPath, ImageFolderPath);
                // CreatePng depends on the raw files and on decoderMaxCount left by ConvertPng, so
                // it only runs after a successful conversion. A cancel or error from ConvertPng is
                // returned as is.
                if (res.Result == ContentsManager.Result.Success)
                {
                    // PageSize receives the first page's size after capping, which is the canvas
                    // size used for every page.
                    res.Result = CreatePng(DocumentPath, ImageFolderPath, out res.PageSize);
                }
            }

        }

        /// <summary>
        /// サムネイルイメージの作成
        /// </summary>
        /// <param name="_readPath">TIFF読み込みパス</param>
        /// <param name="_writePath">書き込みパス</param>
        /// <returns>処理結果</returns>
		private ContentsManager.Result CreateThumbnail(string _readPath, string _writePath)
        {
            // Stays Error unless the whole sequence completes.
            ContentsManager.Result ret = ContentsManager.Result.Error;

            Stream _fs = null;
            TiffBitmapDecoder _decoder = null;

            // The same P00001.png is written twice: first as the full-size first frame, then
            // overwritten with the scaled thumbnail read back from it.
            string _fileName = "\\P00001.png";

            try
            {
                //ストリーム情報取得
                _fs = new FileStream(_readPath, FileMode.Open, FileAccess.Read);

                //TIFF画像取得
                _decoder = new TiffBitmapDecoder(_fs, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);

                //サムネイルを作る前に一旦PNGで保存
                SavePng(_decoder, 0, _writePath, _fileName);

                //保存したPNGをサムネイル作成用に取得
                BitmapImage _img = ImageUtility.GetBitmapForFile(_writePath + _fileName, 0);
                // A null bitmap is turned into an exception so the generic catch reports Error.
                if (_img == null)
                {
                    throw new NullReferenceException();
                }
                //サムネイル化
                System.Windows.Size thumb_size = ContentsManager.ThumbnailSize;
                _img = ImageUtility.GetThumbnail(_img, thumb_size, false);

                //サムネイルイメージからPNG化
                BitmapFrame _frame = BitmapFrame.Create(_img);
                BitmapEncoder _encoder = new PngBitmapEncoder();
                using (FileStream _stream = new FileStream(_writePath + _fileName, FileMode.Create, FileAccess.Write))
                {
                    _encoder.Frames.Add(_frame);
                    _encoder.Save(_stream);
                }
                // Only frame 0 is used, however many pages the TIFF has.
                ret = ContentsManager.Result.Success;
            }
            catch (LowMemoryException ex) 
            {
                // Both the custom low-memory exception and the runtime's OutOfMemoryException map
                // to the LowMemory result.
                Logger.Exception(ex, Logger.ClientMethodType.Contents);

                ret = ContentsManager.Result.LowMemory;
            }
            catch (OutOfMemoryException ex)
            {
                Logger.Exception(ex, Logger.ClientMethodType.Contents);

                ret = ContentsManager.Result.LowMemory;
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, Logger.ClientMethodType.Contents);

                ret = ContentsManager.Result.Error;
            }
            finally
            {
                // The decoder reads from this stream, so it is closed only here, after every frame
                // has been encoded.
                if (_fs != null)
                {
                    _fs.Close();
                }
            }
            return ret;
        }

        /// <summary>
		/// TIFFをPNGファイルに変換し保存する
		/// </summary>
		/// <param name="_readPath">TIFF読み込みパス</param>
		/// <param name="_writePath">書き込みパス</param>
		/// <returns>処理結果</returns>
		private ContentsManager.Result ConvertPng(string _readPath, string _writePath)
        {
            ContentsManager.Result ret = ContentsManager.Result.Error;

            Stream _fs = null;
            TiffBitmapDecoder _decoder = null;

            try
            {
                // A non-null result from MemCheck counts as a low-memory condition and aborts
                // before the file is opened.
                if (PlatformUtility.MemCheck(112) != null)
                {
                    throw new LowMemoryException();
                }
                //ストリーム情報取得
                _fs = new FileStream(_readPath, FileMode.Open, FileAccess.Read);

                //TIFF画像取得
                //※PNG変換時に表示された際、実データを確保できるようにする。
                //DelayCreationにすると画像が取得出来るだけで、実データは取得しない。
                _decoder = new TiffBitmapDecoder(_fs, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);

                //全ページPNGファイルに保存
                decoderMaxCount = _decoder.Frames.Count;
                string _fileName;
                // Frames are taken by zero-based index; page numbers used in names and RestPages
                // are index + 1.
                for (int _nowNum = 0; _nowNum < decoderMaxCount; _nowNum++)
                {
                    bool _isTarget = true;

                    //表示制限がある場合はRestPageのページのみ作成する
                    if (RestPages != null)
                    {
                        // Find returns the default 0 when no entry matches, and page numbers start
                        // at 1, so a mismatch means the page is not listed. Example: RestPages
                        // {1,3} makes page 2 give 0 ≠ 2, so it is skipped.
                        if ((_nowNum + 1) != RestPages.Find(page => page == (_nowNum + 1)))
                        {
                            _isTarget = false;
                        }
                    }

                    if (_isTarget)
                    {
                        // Index 0 gives "\P00001" with no extension; CreatePng and ResizePng look
                        // for exactly these names.
                        _fileName = "\\P" + string.Format("{0:D5}", _nowNum + 1);
                        SavePng(_decoder, _nowNum, _writePath, _fileName);
                    }

                    // Cancellation is checked after every page, skipped or not. Pages already
                    // written are left on disk when the loop is aborted.
                    if (IsCancelCalled())
                    {
                        throw new OperationCanceledException();
                    }

                    if (Token != null)
                    {
                        if (Token.Value.IsCancellationRequested)
                        {
                            throw new OperationCanceledException();
                        }
                    }
                }
                ret = ContentsManager.Result.Success;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is not logged, unlike the other outcomes.
                ret = ContentsManager.Result.Cancel;
            }
            catch (LowMemoryException ex)
            {
                Logger.Exception(ex, Logger.ClientMethodType.Contents);

                ret = ContentsManager.Result.LowMemory;
            }
            catch (OutOfMemoryException ex)
            {
                Logger.Exception(ex, Logger.ClientMethodType.Contents);

                ret = ContentsManager.Result.LowMemory;
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, Logger.ClientMethodType.Contents);

                ret = ContentsManager.Result.Error;
            }
            finally
            {
                if (_fs != null)
                {
                    _fs.Close();
                }
            }
            return ret;
        }

        /// <summary>
        /// TIFFからPng作成
        /// </summary>
        /// <param name="_readPath">TIFF読み込みパス</param>
        /// <param name="_writePath">書き込みパス</param>
        /// <param name="size">用紙サイズ</param>
		private ContentsManager.Result CreatePng(string _readPath, string _writePath, out System.Windows.Size size)
        {
            ContentsManager.Result ret = ContentsManager.Result.Error;
            // Base name of the first page, without extension, used to find the reference size.
            string _fileName = "\\P00001";
            size = new System.Windows.Size();
            try
            {
                if (PlatformUtility.MemCheck(112) != null)
                {
                    throw new LowMemoryException();
                }
                System.Drawing.Size _size = new System.Drawing.Size();

                // The raw extensionless file is preferred. The ".png" name is used only if the raw
                // file is gone, for example when the page was already resized. If neither exists
                // the result is Error.
                if( System.IO.File.Exists(_writePath + _fileName) )
                {
                    _size = ImageUtility.GetDimensions(_writePath + _fileName);
                }
                else if (System.IO.File.Exists(_writePath + _fileName + ".png"))
                {
                    _size = ImageUtility.GetDimensions(_writePath + _fileName + ".png");
                }
                else
                {
                    throw new NullReferenceException();
                }

                //1ページ目だけロックする
                if (_size.Width > ImageUtility.LIMIT_SIZE.Width ||
                    _size.Height > ImageUtility.LIMIT_SIZE.Height)
                {
                    var size_wh = new System.Windows.Size(_size.Width, _size.Height);
                    System.Windows.Size fit_size = ImageUtility.CalcFitSize(size_wh, new System.Windows.Size(ImageUtility.LIMIT_SIZE.Width, ImageUtility.LIMIT_SIZE.Height));
                    _size.Width = (int)fit_size.Width;
                    _size.Height = (int)fit_size.Height;
                }
                size.Width = _size.Width;
                size.Height = _size.Height;

                // Uses the frame count from ConvertPng instead of reopening the TIFF.
                for (int _nowNo = 0; _nowNo < decoderMaxCount; _nowNo++)
                {
                    //表示制限がある場合はRestPageのページのみ作成する
                    if (RestPages != null)
                    {
                        // Same RestPages filter as ConvertPng, so only pages that have raw files
                        // are resized.
                        if ((_nowNo + 1) != RestPages.Find(page => page == (_nowNo + 1)))
                        {
                            continue;
                        }
                    }
                    //ページ番号をファイル名に付加
                    _fileName = "\\P" + string.Format("{0:D5}", _nowNo + 1);
                    // A cancel raised inside ResizePng ends the loop here. Pages already converted
                    // keep their ".png" files.
                    ResizePng(_writePath + _fileName, _nowNo, size);
                }
                ret = ContentsManager.Result.Success;
            }
            catch (OperationCanceledException)
            {
                ret = ContentsManager.Result.Cancel;
            }
            catch (LowMemoryException ex)
            {
                Logger.Exception(ex, Logger.ClientMethodType.Contents);

                ret = ContentsManager.Result.LowMemory;
            }
            catch (OutOfMemoryException ex)
            {
                Logger.Exception(ex, Logger.ClientMethodType.Contents);

                ret = ContentsManager.Result.LowMemory;
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, Logger.ClientMethodType.Contents);

                ret = ContentsManager.Result.Error;
            }
            return ret;
        }

        /// <summary>
        /// Png作成実処理
        /// </summary>
        /// <param name="_decoder">Tiffデコーダー</param>
        /// <param name="_writePath">保存先</param>
        /// <param name="_fileName">ファイル名</param>
        private void SavePng(TiffBitmapDecoder _decoder, int _nowNum, string _writePath, string _fileName)
        {
            //PNG変換
            BitmapEncoder _encoder = new PngBitmapEncoder();
            // FileMode.Create overwrites any existing file. The output is PNG data whether or not
            // _fileName carries an extension.
            using (Stream _stream = new FileStream(_writePath + _fileName, FileMode.Create, FileAccess.Write))
            {
                _encoder.Frames.Add(_decoder.Frames[_nowNum]);
                _encoder.Save(_stream);
            }
        }

        #region Resize関連
        /// <summary>
        /// PNG作成実処理
        /// </summary>
        /// <param name="_filePath">対象ファイル</param>
        /// <param name="_nowNo">ページ番号</param>
        /// <param name="_topSize">用紙サイズ</param>
        private void ResizePng(string _filePath, int _nowNo, System.Windows.Size _topSize)
        {
            // CompletedPageCount is the page number, not a running count, so with RestPages it
            // jumps. Example: pages {2,5} report 2 and then 5.
            CreatePageFilesProgressChangedEventArgs progres = new CreatePageFilesProgressChangedEventArgs();
            progres.RequestPageCount = decoderMaxCount;
            progres.CompletedPageCount = _nowNo + 1;
            progres.PageNum = _nowNo + 1;

            try
            {
                // Reads the extensionless raw page written by ConvertPng.
                BitmapImage _img = ImageUtility.GetBitmapForFile(_filePath, 0);
                if (_img == null)
                {
                    throw new NullReferenceException();
                }

                //ビジュアル作成
                DrawingVisual _drawingVisual = new DrawingVisual();
                // The drawing is committed only when the context is disposed, so SaveResizePng
                // must run after this block.
                using (var drawingContext = _drawingVisual.RenderOpen())
                {
                    //ビジュアルを描写
                    CreateImage(drawingContext, _img, _topSize);
                }
                //保存
                SaveResizePng(_drawingVisual, _img, _topSize, _filePath + ".png");

                // The raw file is removed only after the resized ".png" is saved. If saving
                // throws, the raw file remains.
                System.IO.File.Delete(_filePath);

                progres.ProgressResult = LorvoLor.Result.Success;
                progres.Destination = _filePath + ".png";
                // Progress for this page is sent before the cancel check, so a page finished just
                // before a cancel is still reported.
                ImageConvert_CreatePageFilesProgressChanged(this, progres, -1);

                if (IsCancelCalled())
                {
                    throw new OperationCanceledException();
                }

                if (Token != null)
                {
                    if (Token.Value.IsCancellationRequested)
                    {
                        throw new OperationCanceledException();
                    }
                }
            }
            catch (Exception)
            {
                // Rethrows unchanged so CreatePng can map the exception to a result.
                throw;
            }
            finally
            {
                // After every page, success or failure, a full collection runs synchronously on
                // the UI dispatcher. This waits for finalizers between the two passes before the
                // next page is loaded.
                if (Application.Current.Dispatcher != null)
                {
                    Application.Current.Dispatcher.Invoke
                    (
                        new Action
                        (
                            () =>
                            {
                                GC.Collect();
                                GC.WaitForPendingFinalizers();
                                GC.Collect();
                            }
                        )
                    );
                }
            }
        }

        /// <summary>
        /// サイズ変更したイメージの作成
        /// </summary>
        /// <param name="_drawingContext">ビジュアルのコンテキスト</param>
        /// <param name="_img">読み込んだpng</param>
        /// <param name="_topSize">用紙サイズ</param>
        private void CreateImage(DrawingContext _drawingContext, BitmapImage _img, System.Windows.Size _topSize)
        {
            //背景白で塗りつぶし
            _drawingContext.DrawRectangle(System.Windows.Media.Brushes.White, null, new Rect(0, 0, _topSize.Width, _topSize.Height));

            // The page is letterboxed: white fills the whole canvas and the image covers the
            // centred rectangle from GetResize.
            var rect = GetResize(_img, _topSize);

            //描写
            _drawingContext.DrawImage(_img, rect);
        }

        /// <summary>
        /// リサイズしたときの座標計算用メソッド
        /// </summary>
        /// <param name="_nowSize">リサイズしたいサイズ</param>
        /// <param name="_maxSize">用紙サイズ</param>
        /// <param name="_adjustSize">変えたい値</param>
        private double GetAspectResize(double _nowSize, double _maxSize, double _adjustSize)
        {
            // Scales _adjustSize by _maxSize/_nowSize. Example: nowSize 2000, maxSize 1000,
            // adjustSize 1500 gives 750.
            double _per = _maxSize / _nowSize;
            double _adjust = _adjustSize * _per;
            return _adjust;
        }

        /// <summary>
        /// リサイズ処理
        /// </summary>
        /// <param name="_img">読み込んだpng</param>
        /// <param name="_topSize">用紙サイズ</param>
        /// <returns>矩形</returns>
        private Rect GetResize(BitmapImage _img, System.Windows.Size _topSize)
        {
            // サイズと座標
            double _h = 0;
            double _w = 0;
            double _t = 0;
            double _l = 0;

            // Landscape: fit the width first. Example: a 2000x1000 image on 1000x1400 gives _w
            // 1000 and _h 500, which fits. _t is (1400-500)/2 = 450 and _l stays 0.
            if (_img.PixelHeight < _img.PixelWidth)
            {
                _h = GetAspectResize(_img.PixelWidth, _topSize.Width, _img.PixelHeight);
                _w = _topSize.Width;
                // If the width-fitted height still overflows, the height is fitted instead and the
                // image is centred horizontally.
                if (_topSize.Height < _h)
                {
                    _w = GetAspectResize(_h, _topSize.Height, _w);
                    _h = _topSize.Height;
                    _l = (_topSize.Width - _w) / 2;
                }
                _t = (_topSize.Height - _h) / 2;
            }
            else if (_img.PixelHeight >= _img.PixelWidth)
            {
                _h = _topSize.Height;
                _w = GetAspectResize(_img.PixelHeight, _topSize.Height, _img.PixelWidth);
                // If the height-fitted width overflows, the width is fitted and the image is
                // centred vertically.
                if (_topSize.Width < _w)
                {
                    _h = GetAspectResize(_w, _topSize.Width, _h);
                    _w = _topSize.Width;
                    _t = (_topSize.Height - _h) / 2;
                }
                _l = (_topSize.Width - _w) / 2;
            }

            // The coordinates are in canvas units, which match pixels because the canvas is
            // rendered at 96 DPI.
            Rect _rect = new Rect(_l, _t, _w, _h);
            return _rect;
        }

        /// <summary>
        /// 作成したビジュアルの保存処理
        /// </summary>
        /// <param name="_drawingVisual">ビジュアル</param>
        /// <param name="_img">読み込んだpng</param>
        /// <param name="_topSize">用紙サイズ</param>
        /// <param name="_filePath">保存先</param>
        private void SaveResizePng(DrawingVisual _drawingVisual, BitmapImage _img, System.Windows.Size _topSize, string _filePath)
        {
            // Memory is checked again before allocating the full-size render target.
            if (PlatformUtility.MemCheck(112) != null)
            {
                throw new LowMemoryException();
            }
            double _w = 0;
            double _h = 0;

            _w = _topSize.Width;
            _h = _topSize.Height;

            //ビジュアルから保存用のイメージ作成
            RenderTargetBitmap _bmp = new RenderTargetBitmap((int)_w, (int)_h, 96, 96, PixelFormats.Pbgra32);
            _bmp.Render(_drawingVisual);

            //PNG化
            BitmapFrame _frame = BitmapFrame.Create(_bmp);
            BitmapEncoder _encoder = new PngBitmapEncoder();

            // Writes the final "\Pnnnnn.png" next to the raw file that ResizePng deletes
            // afterwards.
            using (FileStream _fs = new FileStream(_filePath, FileMode.Create, FileAccess.Write))
            {
                _encoder.Frames.Add(_frame);
                _encoder.Save(_fs);
            }
        }
        #endregion
    }
}
