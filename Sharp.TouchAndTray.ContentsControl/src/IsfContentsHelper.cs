/*
 * Manages handwritten ink (ISF) data kept per document in a GUID-named folder under
 * ContentsManager.rootFolder, with ContentsManager.dbAccess mapping each document path to its
 * folder. GetSaveIsfFilepath resolves page file paths and creates the record and folder on first
 * use. GetIsfFileList and GetIsfCanvasSize read back the isf folder and the hwcanvas.xml size that
 * SaveIsfCanvasSize writes. ConvertToPdf gathers page images and ink files, and CreatePdfFile
 * renders each page through CreatePageImage into temporary JPEGs before converting them to a PDF.
 * InsertStrokeToPDF writes the ink into a copy of an existing PDF, asking for passwords through a
 * callback. Most public entry points need dbAccess set and cleanerWorker unset, and throw
 * InvalidOperationException otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Media;
using Sharp.TouchAndTray.General;
using System.Xml.Serialization;



using System.IO;
using Sharp.TouchAndTray.General.NoteLib;

namespace Sharp.TouchAndTray.ContentsControl
{
    /// <summary>
    /// isfコンテンツ管理用
    /// </summary>
    public static class IsfContentsHelper
    {
        /// <summary>
        /// ページのコピー
        /// </summary>
        /// <param name="srcDocumentPath">コピー元のドキュメントパス</param>
        /// <param name="dstDocumentPath">ページのコピー先となるドキュメントパス</param>
        /// <param name="pageNumber">ページ番号</param>
        /// <returns>true 成功 false 失敗</returns>
        public static bool CopyPage(string srcDocumentPath, string dstDocumentPath, int pageNumber)
        {
            // Argument and state checks throw instead of returning false, so a false result only
            // reports an exception caught inside the copy block below.
            if(srcDocumentPath == null || dstDocumentPath == null)
            {
                throw new ArgumentNullException("param is null");
            }

            if(Path.IsPathRooted(srcDocumentPath) == false)
            {
                throw new ArgumentException("not absolute path." + srcDocumentPath);
            }

            if (Path.IsPathRooted(dstDocumentPath) == false)
            {
                throw new ArgumentException("not absolute path." + dstDocumentPath);
            }

            // Same state guard as the ISF path helpers: nothing runs while
            // ContentsManager.cleanerWorker is set.
            if(ContentsManager.cleanerWorker != null)
            {
                throw new InvalidOperationException();
            }

            if(ContentsManager.dbAccess == null)
            {
                throw new InvalidOperationException();
            }

            if (File.Exists(srcDocumentPath) == false)
            {
                throw new FileNotFoundException("not found." + srcDocumentPath);
            }

            // The destination document file must already exist. Only its cached ink data is
            // replaced, not the document itself.
            if (File.Exists(dstDocumentPath) == false)
            {
                throw new FileNotFoundException("not found." + dstDocumentPath);
            }

            bool result = false;
            try
            {
                // コピー元とコピー先のパスが同じ場合は何もしない
                if (srcDocumentPath.Equals(dstDocumentPath, StringComparison.CurrentCultureIgnoreCase) == false)
                {
                    // DBにレコードがあったらまず削除(必ず一つのはず)
                    ContentsManager.CacheInfo dstInfo = ContentsManager.dbAccess.GetCacheInfo(dstDocumentPath);
                    // Removing the old record makes the destination get a brand-new GUID folder
                    // below instead of writing into its previous one.
                    if (dstInfo != null)
                    {
                        ContentsManager.dbAccess.DeleteRecord(dstDocumentPath);
                    }

                    // 取得元のドキュメントパスの情報を取得
                    ContentsManager.CacheInfo srcInfo = ContentsManager.dbAccess.GetCacheInfo(srcDocumentPath);

                    // If the source has no record, nothing is copied, yet the method still returns
                    // true, and the destination record deleted above stays deleted.
                    if (srcInfo != null)
                    {
                        // DBにコピー先のドキュメント分のキャッシュ情報を作成
                        Guid guid = Guid.NewGuid();
                        // New record takes the source's thumbnail and image flags and attribute,
                        // but a fresh GUID so the two documents never share a folder.
                        ContentsManager.dbAccess.Insert(dstDocumentPath, guid, srcInfo.CreatedThumb, srcInfo.CreatedImage, srcInfo.Attribute);

                        // コピー先フォルダ作成
                        ContentsManager.CreateFolder(ContentsManager.rootFolder + "\\"+ guid.ToString());
    					 
						// サムネイルファイル作成（コピー）
                        if (File.Exists(ContentsManager.rootFolder + "\\" + srcInfo.FolderName + "\\thumb\\P00001.png"))
                        {
                            // Only the first-page thumbnail P00001.png is copied.
                            File.Copy(ContentsManager.rootFolder + "\\" + srcInfo.FolderName + "\\thumb\\P00001.png"
                                    , ContentsManager.rootFolder + "\\" + guid.ToString() + "\\thumb\\P00001.png");
                        }

                        // ページのコピー
                        string srcFile = GetSaveIsfFilepath(srcDocumentPath, pageNumber);
                        // The chosen page always becomes page 1 of the destination, e.g.
                        // pageNumber 3 copies …\isf\P00003.isf to the new folder's P00001.isf. The
                        // destination lookup finds the record inserted above, so it returns a path
                        // in the new folder rather than creating another record.
                        string dstFile = GetSaveIsfFilepath(dstDocumentPath, 1);
                        if (File.Exists(srcFile))
                        {
                            // File.Copy without the overwrite flag throws if the target already
                            // exists. That exception ends up in the catch below and yields false.
                            File.Copy(srcFile, dstFile);
                        }

                        // 学習機能用CanvasSizeファイルを保存
                        string srcIsfCanvas = ContentsManager.rootFolder + "\\" + srcInfo.FolderName + "\\isf\\hwcanvas.xml";
                        string dstIsfCanvas = ContentsManager.rootFolder + "\\" + guid.ToString() + "\\isf\\hwcanvas.xml";
                        // Copying hwcanvas.xml lets GetIsfCanvasSize return the same recorded
                        // canvas size for the destination, so the copied strokes scale the same
                        // way.
                        if (File.Exists(srcIsfCanvas))
                        {
                            File.Copy(srcIsfCanvas, dstIsfCanvas);
                        }

                    }
                }
                // Also reached when both paths are equal (compared case-insensitively with the
                // current culture): that case is a successful no-op.
                result = true;

            }
            catch (Exception e)
            {
                // Failures are logged and reported as false. Database changes made before the
                // failure are left as they are.
                Logger.Exception(e, Logger.ClientMethodType.Touch);
            }

            return result;

        }

        #region PNGファイル作成

        /// <summary>
        /// ページを結合したPNGファイルを生成する
        /// </summary>
        /// <param name="saveFileName">保存するページの画像ファイル名</param>
        /// <param name="pageImageFileName">ページファイル名</param>
        /// <param name="outSize">ページの出力サイズ</param>
        /// <param name="isfFileName">保存対象ISFファイルパス</param>
        /// <param name="inkCanvasSize">ISFファイル作成時のインク描画領域のサイズ</param>
        /// <param name="encorder">出力エンコーダ</param>
        /// <returns>true 成功 false　失敗</returns>
        private static bool CreatePageImage(string saveFileName, string pageImageFileName,
                                                    Size outSize, string isfFileName,
                                                    Size inkCanvasSize,
                                                    BitmapEncoder encorder = null)
        {
            // Builds an off-screen canvas: the page bitmap stretched to outSize, plus an optional
            // ink layer scaled from the recorded canvas size. The canvas is rendered and then
            // encoded into saveFileName.
            Canvas canvas = new Canvas();
            System.Windows.Controls.Image pageImage = new System.Windows.Controls.Image();

            //
            // ページ画像を取得する
            //
            BitmapImage pageBmpImage = null;
            // Any failure loading the page image, including a null result that is turned into an
            // exception, returns false before any file is written.
            try
            {
                pageBmpImage = General.ImageUtility.GetBitmapForFile(pageImageFileName, 0);
                if (pageBmpImage == null)
                {
                    throw new NullReferenceException();
                }
            }
            catch (Exception)
            {
                // ここに入る場合 ページ画像が存在しないものは処理できない
                return false;
            }

            double width = outSize.Width;
            double height = outSize.Height;

            // Canvas and image share outSize. The explicit Measure and Arrange give the canvas a
            // layout even though it is never placed in a window.
            canvas.Width = pageImage.Width = width;
            canvas.Height = pageImage.Height = height;

            canvas.Measure(new Size(canvas.Width, canvas.Height));
            canvas.Arrange(new Rect(new Size(canvas.Width, canvas.Height)));

            pageImage.Source = pageBmpImage;
            // Fill ignores the bitmap's aspect ratio, so the page image always covers outSize
            // exactly.
            pageImage.Stretch = System.Windows.Media.Stretch.Fill;
            canvas.Children.Add(pageImage);

            //
            // ストローク情報があれば取得する
            //
            if (isfFileName != null && File.Exists(isfFileName) &&
                inkCanvasSize.Height > 0 && inkCanvasSize.Width > 0)
            {
                // The ink layer is added only when the ISF file exists and the recorded canvas
                // size is positive. GetIsfCanvasSize returns 0x0 when no hwcanvas.xml exists, so
                // such pages render without ink.
                InkCanvas inkCanvas = new InkCanvas();
                inkCanvas.Background = new SolidColorBrush(Colors.Transparent);
                inkCanvas.Width = width;
                inkCanvas.Height = height;
                // Strokes were recorded on a canvas of inkCanvasSize and are scaled to the output,
                // e.g. output 1240x1754 over recorded 620x877 gives factors 2.0 and 2.0.
                Size strokesScale = new Size(
                                            width / inkCanvasSize.Width,
                                            height / inkCanvasSize.Height);

                StrokeCollection strokes = null;
                // Errors opening or parsing the ISF file are not caught here and propagate to the
                // caller.
                using (FileStream isfCollectionStream = new FileStream(isfFileName, FileMode.Open, FileAccess.Read))
                {
                    strokes = new StrokeCollection(isfCollectionStream);
                }

                if (strokes != null)
                {
                    General.ImageUtility.StrokeScaleChange(strokes, strokesScale.Width, strokesScale.Height, true);
                    inkCanvas.Strokes = strokes;
                    canvas.Children.Add(inkCanvas);
                }
            }

            //
            // 画像として保存する
            // 保存を失敗（例外発生）した場合は戻り値を返して処理を終了する
            // 途中まで書かれたファイルが残ったままになるので、その後さらに
            // CreatePdfファイルではさらに処理を中断する
            //
            canvas.UpdateLayout();
            // Pixel dimensions follow the page image's DPI: 800 units wide at 144 DPI gives
            // 800*144/96 = 1200 pixels, truncated to int.
            RenderTargetBitmap bmp = new RenderTargetBitmap
                ((int)(width * pageBmpImage.DpiX / 96.0d), (int)(height * pageBmpImage.DpiY / 96.0d),
                                                            pageBmpImage.DpiX, pageBmpImage.DpiY,
                                                            PixelFormats.Pbgra32);
            bmp.Render(canvas);

            // エンコーダの初期化がある場合のみ実行（引数なしの場合はpngで実行）
            if (encorder == null)
            {
                // PNG is the default. CreatePdfFile always passes a JPEG encoder instead.
                encorder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            }
            encorder.Frames.Add(BitmapFrame.Create(bmp));

            try
            {
                using (Stream stream = File.Create(saveFileName))
                {
                    encorder.Save(stream);
                }
            }
            catch(Exception e)
            {
                Logger.Exception(e, Logger.ClientMethodType.Touch);

                // 保存失敗の為falseを返す
                return false;
            }
            finally
            {
                // Runs after both a successful save and a failed save, detaching the image and ink
                // layers from the canvas.
                canvas.Children.Clear();
                canvas = null;
            }

            return true;
        }
        #endregion
        #region PDFファイル作成

        /// <summary>
        /// ページを結合したPNGファイルを生成する
        /// PNG作成後 PDFファイルを作成する
        /// </summary>
        /// <param name="documentPath">ドキュメントファイルのパス</param>
        /// <param name="saveFilePath">保存するPDFファイル名</param>
        /// <param name="imgList">ページ画像ファイル名のリスト</param>
        /// <param name="isfList">ページ番号ごとのISFファイル名</param>
        /// <param name="outSize">出力サイズ 無指定の場合はドキュメントの用紙サイズ</param>
        /// <returns>true 成功 false 失敗</returns>
        /// <exception cref="OutOfMemoryException">pdf変換その他で問題を起こしました</exception>
        private static bool CreatePdfFile(string documentPath, string saveFilePath, List<string> imgList, Dictionary<int, string> isfList,
                                            Size? outSize = null)
        {
            // Records every JPEG written, so the finally block can delete them whether the PDF is
            // produced or not.
            List<string> saveImgList = new List<string>();
            bool result = false;
            // With no page images or no temp directory, the try body does nothing and the method
            // returns false.
            string tmpDir = ContentsManager.GetPdfTempDirectry(documentPath);
            string code = null;
            string tempPdfFilename = null;
            try
            {
                if (imgList.Count > 0 && tmpDir != null)
                {
                    // 一時フォルダを念のため掃除
                    try
                    {
                        // A failed cleanup of the temp folder is logged with its error code but
                        // does not stop PDF creation.
                        FileUtility.DeleteFiles(tmpDir, "*.*");
                    }
                    catch (Exception e)
                    {
                        Logger.Error("ErrorCode 1201004", Logger.ClientMethodType.Touch);
                        Logger.Exception(e, Logger.ClientMethodType.Touch);
                    }

                    // 出力サイズが無指定ならば、ドキュメントファイルから用紙サイズを取得
                    if (!outSize.HasValue)
                    {
                        // One size applies to every page: the document's paper size unless the
                        // caller passed outSize.
                        outSize = ContentsManager.GetPageSize(documentPath);
                    }
                    // Read once for all pages, since the recorded ink canvas size is per document,
                    // not per page.
                    Size isfCanvasSize = GetIsfCanvasSize(documentPath);

                    for (int i = 0; i < imgList.Count; i++)
                    {
                        // Images are numbered from zero (C00000.jpg, C00001.jpg, …) while isfList
                        // keys are 1-based page numbers, hence i + 1: image 0 takes page 1's
                        // strokes.
                        string saveFileName = tmpDir + "\\C" + string.Format("{0:00000}", i) + ".jpg";
                        string strokeFile = null;
                        if (isfList.ContainsKey(i + 1))
                        {
                            strokeFile = isfList[i + 1];
                        }

                        // PDF変換用の画像はjpeg で出力する(使用できない機能が多い為)
                        if (CreatePageImage(saveFileName, imgList[i], outSize.Value, strokeFile, isfCanvasSize,
                                    new System.Windows.Media.Imaging.JpegBitmapEncoder()) == false)
                        {
                            // One failed page aborts the whole PDF. The finally block still
                            // removes the JPEGs already written.
                            return false;
                        }
                        saveImgList.Add(saveFileName);

                        // forループ単位でGC
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                    }

                    // imgフォルダから指定対象のファイルのみを配列にして渡す
                    tempPdfFilename = GetTempPdfFilename();
                    // PDFファイルに変換する
                    code = "1201002";
                    // code names the current stage (conversion, then copy) so the general catch
                    // can log which step failed.
                    LorvoLor.ImageConvert cnv = new LorvoLor.ImageConvert();
                    cnv.ConvertPdf(saveImgList.ToArray(), tempPdfFilename, true);

                    // 一時フォルダからコア上のフォルダに差分ファイルをコピーしてくる
                    code = "1201004";
                    // The converter writes to a file in the system temp folder. The result is then
                    // copied over saveFilePath, overwriting any existing file.
                    File.Copy(tempPdfFilename, saveFilePath, true);
                    result = true;
                }
            }
            catch (OutOfMemoryException e)
            {
                Logger.Exception(e, Logger.ClientMethodType.Touch);

                // Out-of-memory failures are logged and rethrown to the caller. Every other
                // exception is logged and reported as false.
                throw;
            }
            catch (Exception e)
            {
                if (code != null)
                {
                    Logger.Error("ErrorCode " + code, Logger.ClientMethodType.Touch);
                }
                Logger.Exception(e, Logger.ClientMethodType.Touch);
            }
            finally
            {
                try
                {
                    // JPEG削除
                    foreach (string f in saveImgList)
                    {
                        if (string.IsNullOrEmpty(f) == false)
                        {
                            FileUtility.ForceDeleteFile(f);
                        }
                    }
                    saveImgList.Clear();

                    // tempPdfFilename is still null if a failure happened before conversion;
                    // File.Exists(null) returns false, so this step is skipped.
                    if (File.Exists(tempPdfFilename))
                    {
                        FileUtility.ForceDeleteFile(tempPdfFilename);
                    }
                }
                catch
                {
                }
            }

            return result;
        }

        /// <summary>
        /// 一時ファイルのファイル名
        /// </summary>
        /// <returns></returns>
        private static string GetTempPdfFilename()
        {
            // Draws random GUIDs until <temp>\<guid>.pdf names no existing file. The file itself
            // is not created here.
            string guid;
            string filePath;
            do
            {
                guid = Guid.NewGuid().ToString();
                filePath = Path.Combine(Path.GetTempPath(), guid + ".pdf");
            } while (File.Exists(filePath) == true);

            return filePath;
        }
        #endregion

        /// <summary>
        /// ISFファイルをPNGに変換して保存
        /// </summary>
        /// <param name="isfFilePath">変換対象のISFファイルパス</param>
        /// <param name="saveFileName">PNGファイル名</param>
        /// <param name="inkcanvasSize">ISFファイル作成時のインク描画領域のサイズ</param>
        /// <param name="outSize">出力サイズ</param>
        /// <returns>true 成功 false 失敗</returns>
        public static bool ConvertIsfToPng(string isfFilePath, string saveFileName, Size inkcanvasSize, Size outSize)
        {
            // The work runs in a delegate handed to PlatformUtility.CheckThread with the
            // application dispatcher. ret is set inside that delegate and read after CheckThread
            // returns.
            Size canvasSize = outSize;
            bool ret = false;
            PlatformUtility.CheckThread(System.Windows.Application.Current.Dispatcher, new Action(delegate
            {
                InkCanvas canvas = new InkCanvas();
                canvas.Width = canvasSize.Width;
                canvas.Height = canvasSize.Height;

                try
                {
                    // A missing ISF file gives false and writes no PNG.
                    if (File.Exists(isfFilePath))
                    {
                        StrokeCollection strokes = null;
                        // 対象のisfファイルのストローク情報を取得
                        using (FileStream file = new FileStream(isfFilePath, FileMode.Open, FileAccess.Read))
                        {
                            strokes = new StrokeCollection(file);
                        }

                        // Scales strokes from the recorded canvas to the output, e.g. recorded
                        // 800x600 to output 200x150 gives 0.25 and 0.25.
                        Size strokesScale = new Size(canvasSize.Width / inkcanvasSize.Width,
                                                     canvasSize.Height / inkcanvasSize.Height);

                        // 拡大処理
                        Sharp.TouchAndTray.General.ImageUtility.StrokeScaleChange(strokes, strokesScale.Width, 
                                                                                        strokesScale.Height, true);

                        canvas.Strokes = strokes;
                        canvas.Measure(new Size(canvasSize.Width, canvasSize.Height));
                        canvas.Arrange(new Rect(new Size(canvasSize.Width, canvasSize.Height)));
                        // Rendered at 96 DPI, so the pixel size equals outSize in
                        // device-independent units, truncated to int.
                        RenderTargetBitmap bmp = new RenderTargetBitmap((int)canvasSize.Width, (int)canvasSize.Height,
                                                                         96, 96, PixelFormats.Default);
                        bmp.Render(canvas);

                        PngBitmapEncoder encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(bmp));
                        using (Stream stream = File.Open(saveFileName, FileMode.Create))
                        {
                            encoder.Save(stream);
                        }
                        ret = true;
                    }
                    else
                    {
                        ret = false;
                    }
                }
                catch (Exception e)
                {
                    // Any failure while reading, rendering or saving is logged and reported as
                    // false.
                    Logger.Exception(e, Logger.ClientMethodType.Touch);
                    ret = false;
                }

                return;
            }));
            return ret;
        }

        /// <summary>
        /// ドキュメントからPDFを作成
        /// </summary>
        /// <param name="documentPath">ドキュメントファイルのパス（絶対パス）</param>
        /// <param name="pdfPath">保存先のパス（絶対パス）</param>
        /// <returns>true 成功 false 失敗</returns>
	    public static bool ConvertToPdf(string documentPath, string pdfPath, Size? outSize = null)
        {
            // Checks run in order (null, existence, rooted path, pdfPath null), so a relative path
            // that does not exist reports FileNotFoundException first.
            if (documentPath == null )
            {
                throw new ArgumentNullException("documentPath is null");
            }

            if (File.Exists(documentPath) == false)
            {
                throw new FileNotFoundException("not fund " + documentPath);

            }

            if (Path.IsPathRooted(documentPath) == false)
            {
                throw new ArgumentException("not absolute path");
            }

            if(pdfPath == null)
            {
                throw new ArgumentNullException("pdfPath is null");
            }

            bool result = false;

            Dictionary<int, string> isfList = new Dictionary<int, string>();
            List<string> imgList = new List<string>();

            // The document type decides where the page images come from. Types not listed fall
            // through and return false.
            FileUtility.DocumentType docType = FileUtility.GetDocumentType(documentPath);
            switch (docType)
            {
                case FileUtility.DocumentType.PDF:
                case FileUtility.DocumentType.MSOffice:
                case FileUtility.DocumentType.Tiff:
                    // ドキュメントの場合
                    bool isCreateContents = ContentsManager.IsCreated(documentPath, ContentsManager.ContentsType.PageImage);

                    // 対象のドキュメントからイメージ作成をしていない場合は対象外
                    if (isCreateContents == false)
                    {
                        result = false;
                    }
                    else
                    {
                        // イメージのファイルリストを取得
                        imgList = ContentsManager.GetImageFileList(documentPath, false);

                        // ISFファイルのファイルリストを取得
                        isfList = GetIsfFileList(documentPath);

                        
                        result = CreatePdfFile(documentPath, pdfPath, imgList, isfList, outSize);

                        

                    }
                    break;
                case FileUtility.DocumentType.Image:
                case FileUtility.DocumentType.Memo:
                    // Picture and memo: the file itself is the page image
                    imgList.Add(documentPath);

                    // ISFファイルのファイルリストを取得
                    isfList = GetIsfFileList(documentPath);

                    result = CreatePdfFile(documentPath, pdfPath, imgList, isfList, outSize);
                    break;
                case FileUtility.DocumentType.Note:
                    // A note without a cache record produces no PDF and returns false.
                    ContentsManager.CacheInfo cacheInfo = ContentsManager.GetCacheInfo(documentPath);
                    if (cacheInfo != null)
                    {
                        // The note's background image is written as P00001.png into the note's own
                        // cache image folder, replacing any file of that name, and is then used as
                        // the single page image.
                        string tmp = ContentsManager.rootFolder + "\\" + cacheInfo.FolderName + "\\image\\P00001.png";
                        NoteReaderWriter noteFile = new NoteReaderWriter();
                        noteFile.Load(documentPath, true);
                        using (FileStream stm = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                        {
                            System.Windows.Media.Imaging.PngBitmapEncoder encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                            System.Windows.Media.Imaging.BitmapFrame frame = System.Windows.Media.Imaging.BitmapFrame.Create(noteFile.BackGroundImage);
                            encoder.Frames.Add(frame);
                            encoder.Save(stm);
                        }
                        imgList.Add(tmp);
                        isfList = GetIsfFileList(documentPath);

                        result = CreatePdfFile(documentPath, pdfPath, imgList, isfList, outSize);
                    }
                    break;
            }

            // false for unlisted types, for paged documents without generated images, and for
            // notes without a record.
            return result;
        }

        /// <summary>
        /// 指定したドキュメントファイルのISFファイルのパスを取得
        /// </summary>
        /// <param name="documentPath">ドキュメントファイルのパス</param>
        /// <param name="pageNum">ページ番号</param>
        /// <returns>ISFファイルのパス</returns>
        public static string GetSaveIsfFilepath(string documentPath, int pageNum)
        {
            // 引数チェック
            if (documentPath == null)
            {
                throw new ArgumentNullException("documentPath is null");
            }

            if (Path.IsPathRooted(documentPath) == false)
            {
                throw new ArgumentException("not absolute path");
            }

            // Page numbers are 1-based, so 0 or a negative number is rejected.
            if (pageNum <= 0)
            {
                throw new ArgumentException("pageNum ");
            }

            // ContentsManagerの初期化をチェック
            if (ContentsManager.dbAccess == null)
            {
                throw new InvalidOperationException();
            }

            if (ContentsManager.cleanerWorker != null)
            {
                throw new InvalidOperationException();
            }

            string saveFile = null;

            // DBキャッシュ情報を取得
            ContentsManager.CacheInfo info = ContentsManager.dbAccess.GetCacheInfo(documentPath);
            // データベースにない場合は確実に保存する
            if (info != null)
            {
                // レコードがある場合はレコードの情報からファイル名取得
                saveFile = ContentsManager.rootFolder + "\\" + info.FolderName + "\\isf\\P" + String.Format("{0:00000}", pageNum) + ".isf";
            }
            else
            {
                // フォルダ名を決める
                Guid guid = Guid.NewGuid();
                // 対象がなかったら新しくデータを作るとともに
                // DBに情報を挿入
                ContentsManager.dbAccess.Insert(documentPath, guid, false, false, ContentsManager.DocAttribute.None);
                // For a document without a record, this call inserts one with no thumbnail or
                // image flags and creates its folder, so later calls reuse the same GUID.
                ContentsManager.CreateFolder(ContentsManager.rootFolder + "\\" + guid.ToString());
                // ファイル名取得
                saveFile = ContentsManager.rootFolder + "\\" + guid.ToString() + "\\isf\\P" + String.Format("{0:00000}", pageNum) + ".isf";
            }
            // Only the path is returned. The ISF file itself is neither created nor checked.
            return saveFile;
        }

        /// <summary>
        /// ISFファイルを作成する際のインク描画領域を、
        /// 次回用に記憶する
        /// </summary>
        /// <param name="documentPath">ドキュメントファイルのパス</param>
        /// <param name="size">インク描画領域のサイズ（px）</param>
        public static void SaveIsfCanvasSize(string documentPath, System.Windows.Size size)
        {
            if (documentPath == null)
            {
                throw new ArgumentNullException("documentPath");
            }

            if (Path.IsPathRooted(documentPath) == false)
            {
                throw new ArgumentException("not absolute path");
            }

            if (ContentsManager.dbAccess == null)
            {
                throw new InvalidOperationException();
            }

            if (ContentsManager.cleanerWorker != null)
            {
                throw new InvalidOperationException();
            }

            // DBキャッシュ情報を取得
            ContentsManager.CacheInfo info = ContentsManager.dbAccess.GetCacheInfo(documentPath);
            // Without a cache record nothing is saved.
            if (info != null)
            {
                string path = ContentsManager.rootFolder + "\\" + info.FolderName + "\\isf\\hwcanvas.xml";

                // Written only once: while hwcanvas.xml exists, later sizes for the same document
                // are ignored.
                if (!File.Exists(path))
                {
                    using (FileStream stream = File.Create(path))
                    {
                        // XML form of the Size, read back by GetIsfCanvasSize with the same
                        // serializer type.
                        XmlSerializer xmlSerializer = new XmlSerializer(typeof(Size));
                        xmlSerializer.Serialize(stream, size);
                    }
                }
            }
        }

        /// <summary>
        /// 指定したドキュメントファイルのISFファイルのパスを取得
        /// </summary>
        /// <param name="documentPath">ドキュメントファイルのパス</param>
        /// <returns>ISFファイルのパス</returns>
        public static Dictionary<int, string> GetIsfFileList(string documentPath)
        {
            // 引数チェック
            if (documentPath == null)
            {
                throw new ArgumentNullException("documentPath");
            }

            if (Path.IsPathRooted(documentPath) == false)
            {
                throw new ArgumentException("not absolute path");
            }


            // ContentsManagerの初期化をチェック
            if (ContentsManager.dbAccess == null)
            {
                throw new InvalidOperationException();
            }

            if (ContentsManager.cleanerWorker != null)
            {
                throw new InvalidOperationException();
            }

            // Maps a page number to its ISF file path. It is empty when the document has no record
            // or no isf folder.
            Dictionary<int, string> result = new Dictionary<int, string>();

            // DBキャッシュ情報を取得
            ContentsManager.CacheInfo info = ContentsManager.dbAccess.GetCacheInfo(documentPath);
            // データベースにない場合は画像出来ていないので処理継続不能
            // イメージファイル作成する前段階でここに入ることは考えられないので念のためチェック
            if (info != null)
            {
                string isfFolderPath = ContentsManager.rootFolder + "\\" + info.FolderName + "\\isf";
                if (Directory.Exists(isfFolderPath))
                {
                    // Only *.isf files directly inside the isf folder are listed, not subfolders.
                    string[] isfList = Directory.GetFiles(isfFolderPath, "*.isf");

                    for (int i = 0; i < isfList.Length; i++)
                    {
                        // Files for which GetPageNumFromFileName returns 0 or less are skipped.
                        // Two files with the same page number make Dictionary.Add throw.
                        int pageNum = ContentsManager.GetPageNumFromFileName(isfList[i]);
                        if (pageNum > 0)
                            result.Add(pageNum, isfList[i]);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// 指定したドキュメントのISFファイルの
        /// インク描画領域を取得する
        /// </summary>
        /// <param name="documentPath">ドキュメントファイルのパス</param>
        /// <returns>インク描画領域のサイズ</returns>
        public static System.Windows.Size GetIsfCanvasSize(string documentPath)
        {
            // 引数チェック
            if (documentPath == null)
            {
                throw new ArgumentNullException("documentPath");
            }

            if (Path.IsPathRooted(documentPath) == false)
            {
                throw new ArgumentException("not absolute path");
            }


            // ContentsManagerの初期化をチェック
            if (ContentsManager.dbAccess == null)
            {
                throw new InvalidOperationException();
            }

            if (ContentsManager.cleanerWorker != null)
            {
                throw new InvalidOperationException();
            }

            // The default Size is 0x0 and is returned when there is no record or no hwcanvas.xml.
            // CreatePageImage treats that as "draw no strokes".
            Size result = new Size();

            // DBキャッシュ情報を取得
            ContentsManager.CacheInfo info = ContentsManager.dbAccess.GetCacheInfo(documentPath);
            if (info != null)
            {
                string path = ContentsManager.rootFolder + "\\" + info.FolderName + "\\isf\\hwcanvas.xml";

                if (File.Exists(path))
                {
                    using (FileStream stream = File.OpenRead(path))
                    {
                        XmlSerializer xmlSerializer = new XmlSerializer(typeof(Size));
                        object isfCanvas = xmlSerializer.Deserialize(stream);
                        if (isfCanvas != null)
                        {
                            // The serializer was built for Size, so the deserialized object
                            // unboxes directly.
                            result = (Size)isfCanvas;

                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// ドキュメントのインクストロークをPDFファイルに書き込む
        /// </summary>
        /// <param name="documentPath">ドキュメントファイルのパス</param>
        /// <param name="saveFilePath">保存先のPDFファイルのパス</param>
        /// <param name="callback">パスワード入力用のコールバック</param> 
        public static InsertStrokeResult InsertStrokeToPDF(string documentPath, string saveFilePath, InsertStrokeToPDFCallback callback)
        {
            // -1 means no converter document is open. The finally block closes only a real handle.
            int cvtid = -1;
            LorvoLor.ImageConvert cvt = new LorvoLor.ImageConvert();
            InsertStrokeResult ret = InsertStrokeResult.Failed;
            List<string> imgFiles = new List<string>();
            string tempSrcPdf = null;
            try
            {
                // 作業用PDFファイルに複製
                tempSrcPdf = GetTempPdfFilename();
                // All writing goes to a writable temporary copy. saveFilePath receives the result
                // only after the whole merge succeeds.
                System.IO.File.Copy(documentPath, tempSrcPdf, true);
                FileInfo tempSrcPdfInfo = new FileInfo(tempSrcPdf);
                tempSrcPdfInfo.IsReadOnly = false;

                // ISFファイルのファイルリストを取得
                Dictionary<int, string> isfList = GetIsfFileList(documentPath);

                // With no ISF files, the copy is written to saveFilePath unchanged and the result
                // is Success.
                if (isfList.Count > 0)
                {
                    string refPass = null;
                    string editPass = null;

                    bool result = true;

                    // ドキュメントの情報を取得
                    ContentsManager.CacheInfo contInfo = ContentsManager.GetCacheInfo(documentPath);
                    // No cache record means there is no page count, so the merge stops with
                    // Failed. The finally block still removes the temporary copy.
                    if (contInfo == null)
                    {
                        return InsertStrokeResult.Failed;
                    }

                    // ここからISFファイルをpdfにマージ
                    // ストローク情報がないページの場合はnullにセット
                    Size isfCanvasSize = GetIsfCanvasSize(documentPath);
                    // One entry per page, with null for pages without ink, so array index i
                    // matches page i + 1, e.g. 3 pages with ink only on page 2 give [null,
                    // …\P00002.isf, null].
                    for (int i = 0; i < contInfo.PageCount; i++)
                    {
                        if (isfList.ContainsKey(i + 1))
                        {
                            imgFiles.Add(isfList[i + 1]);
                        }
                        else
                        {
                            imgFiles.Add(null);
                        }
                    }

                    // InsertStrokeToPDFでの引数ポインタ部分がnullの場合は現在のパスワードを使う
                    bool retryDoc = false;
                    bool retryPermision = false;

                    // The first Open uses null passwords. Code 100601 prompts once for the
                    // document password (callback false) and 100602 once for the permissions
                    // password (callback true). A second failure of the same kind is rethrown to
                    // the outer catch.
                    while (true)
                    {
                        try
                        {
                            cvtid = cvt.Open(tempSrcPdf, refPass, editPass, false);
                            break; // ループ終了処理へ                            
                        }
                        catch (LorvoLor.ShUnauthorizedAccessException e)
                        {
                            // UnauthorizedAccessによる復帰なので以前のパスワードは捨て
                            // 再度パスワードを入力した値を採用
                            if (e.HResult == 100601)
                            {
                                if (retryDoc == false)
                                {
                                    // Clears the override cursor so the password prompt is not
                                    // shown under a busy cursor.
                                    System.Windows.Input.Mouse.OverrideCursor = null;

                                    // ドキュメントパスワードの再入力
                                    callback(false, out refPass, out result);

                                    // キャンセルされたら処理終了
                                    if (result == false)
                                    {
                                        // The user cancelled the prompt. The finally block still
                                        // clears the temp file and the cursor.
                                        return InsertStrokeResult.Cancel;
                                    }
                                    retryDoc = true;
                                    continue;
                                }
                                else
                                {
                                    throw e;
                                }
                            }
                            else if (e.HResult == 100602)
                            {
                                if (retryPermision == false)
                                {
                                    System.Windows.Input.Mouse.OverrideCursor = null;

                                    // 権限パスワードの再入力
                                    callback(true, out editPass, out result);

                                    // キャンセルされたら処理終了
                                    if (result == false)
                                    {
                                        return InsertStrokeResult.Cancel;
                                    }
                                    retryPermision = true;
                                    continue;
                                }
                                else
                                {
                                    throw e;
                                }
                            }
                            else
                            {
                                // Any other code from Open is rethrown and ends up as Failed in
                                // the outer catch.
                                ret = InsertStrokeResult.Failed;
                                throw e;
                            }
                        } // catch
                    } // while

                    // EventManagerの仕様でここでカーソル状態をリセットしないと
                    // キャンセルカーソルから切り替わらない
                    System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

                    // PDFファイル作成
                    cvt.WriteInkToPdf(imgFiles.ToArray(), cvtid, (int)isfCanvasSize.Width, (int)isfCanvasSize.Height, false);
                    // Closed here and reset to -1 so the finally block does not close the same
                    // handle twice.
                    cvt.Close(cvtid);
                    cvtid = -1;
                }

                // PDF書き込み
                System.IO.File.Copy(tempSrcPdf, saveFilePath, true);

                // Set only after the copy to saveFilePath has succeeded.
                ret = InsertStrokeResult.Success;
            }
            catch (LorvoLor.ShUnauthorizedAccessException e)
            {
                // Password errors rethrown from the open loop, or raised by later converter calls,
                // map to a specific result by their code.
                if (e.HResult == 100601)
                {
                    ret = InsertStrokeResult.RefPasswordErr;
                }
                else if (e.HResult == 100602)
                {
                    ret = InsertStrokeResult.EditPasswordErr;
                }
                else
                {
                    ret = InsertStrokeResult.Failed;
                }
            }
            catch (Exception e)
            {
                // ret stays at its initial Failed value for any other exception.
                Logger.Exception(e, Logger.ClientMethodType.Touch);       
            }
            finally
            {
                if (cvtid != -1)
                {
                    cvt.Close(cvtid);
                }
                if (System.IO.File.Exists(tempSrcPdf))
                {
                    try
                    {
                        Sharp.TouchAndTray.General.FileUtility.ForceDeleteFile(tempSrcPdf);
                    }
                    catch (Exception)
                    {
                    }
                }
                // Cleared on every exit path, including cancel and failure, undoing the wait
                // cursor set before writing.
                System.Windows.Input.Mouse.OverrideCursor = null;
            }

            return ret;
        }

        /// <summary>
        /// InsertStrokeToPDFの戻り値
        /// </summary>
        public enum InsertStrokeResult
        {
            /// <summary>
            /// Result of InsertStrokeToPDF. Only Success means saveFilePath was written.
            /// </summary>
            Success = 0,
            RefPasswordErr,
            EditPasswordErr,
            Cancel,
            Failed,
        }

        /// <summary>
        /// InsertStrokeToPDFの暗号化のステータス
        /// </summary>
        private enum ProtectedType
        {
            None = 0,
            RefPassword,
            EditPassword,
            Both,
        }

        /// <summary>
        /// InsertStrokeToPDFで使用するコールバックメソッドのデリゲート
        /// </summary>
        /// <param name="isPermissionsPassword">権限パスワード true or ドキュメントパスワードfalse</param>
        /// <param name="password">入力値</param>
        /// <param name="isEntry">null確定  ok true ・ キャンセル false</param>
        public delegate void InsertStrokeToPDFCallback(bool isPermissionsPassword, out string password, out bool isEntry);

    }
}
