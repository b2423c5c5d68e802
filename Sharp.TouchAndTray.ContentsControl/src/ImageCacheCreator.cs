/*
 * Runs one document's image conversion as a background job and provides the shared steps that
 * concrete converters call from their own Worker_DoWork. StartAsync starts the BackgroundWorker
 * from the UI dispatcher. After a short delay the worker thread runs the subclass work, which can
 * call ConvertThumbnail, ResizeImage and the progress handler. Those helpers write PNG files under
 * ThumbFolderPath, update page data through ContentsManager.dbAccess and report each result to
 * every handler in UserCallBacks. Completion is raised again as this object's RunWorkerCompleted
 * event, cancellation goes through CancelAsync or SetAbortByDelete, and CompareTo orders queued
 * creators by priority and then by offer number.
 */
using Sharp.TouchAndTray.ContentsControl.Properties;
using Sharp.TouchAndTray.General;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Sharp.TouchAndTray.ContentsControl
{
    /// <summary>
    /// 非同期画像化処理スレッドクラス
    /// 画像化スレッド管理側はこのスレッド経由で画像化を指示する
    /// 画像化完了はスレッド外へ通知
    /// </summary>
    abstract class ImageCacheCreator : IComparable, IDisposable
    {
        #region イベント・デリゲート
        /// <summary>
        /// Raised from Worker_RunWorkerCompleted with this creator as the sender, so listeners can
        /// read CacheInfo, AbortDelete and the other properties of the job that finished.
        /// </summary>
        public event EventHandler<RunWorkerCompletedEventArgs> RunWorkerCompleted;
        #endregion

        #region データメンバ
        /// <summary>画像化の優先度</summary>
        internal enum WorkPriority
        {
            /// <summary>高い</summary>
            High = 0,
            /// <summary>中間</summary>
            Middle = 1,
            /// <summary>低い</summary>
            Low = 2,
        }

        /// <summary>画像化処理の種類</summary>
        public enum WorkKinds
        {
            /// <summary>縮小画像作成専用</summary>
            Thumbnail = 0,
            /// <summary>部分取得専用</summary>
            PageImage = 1,
            /// <summary>通常画像化(フルゲットキャッシュ作成：全ページ)</summary>
            All = 2
        }

        /// <summary>キャッシュ情報</summary>
        public ContentsManager.CacheInfo CacheInfo;

        /// <summary>
        /// 未使用
        /// </summary>
        public CancellationToken? Token { get; set; }

        /// <summary>
        /// アプリケーションを閉じるときに、ドキュメントビューワがすでに閉じていた場合のページ
        /// </summary>
        public List<int> RestPages { get; set; }

        /// <summary>ファイルパス（所属するContents配下のみ。Document配下は無効なパス指定）</summary>
        public string DocumentPath { get; set; }

        /// <summary>画像フォルダパス（所属するContents配下のみ。Document配下は無効なパス指定）</summary>
        public string ContentsFolderPath { get; set; }

        /// <summary>Contentsフォルダ管理Id</summary>
        public Guid ContentsFolderId { get; set; }

        /// <summary>
        /// MicrosoftOffice画像化Dpi
        /// </summary>
        public Point Dpi { get; set; }

        /// <summary>
        /// オファー番号。
        /// </summary>
        public long OfferNumber { get; set; }

        /// <summary>
        /// 画像格納先パス
        /// </summary>
        public string ImageFolderPath
        {
            get
            {
                // The path is built by plain concatenation, so a null ContentsFolderPath gives
                // just "\image".
                return $"{ContentsFolderPath}\\image";
            }
        }

        /// <summary>
        /// サムネイルフォルダパスを返す
        /// </summary>
        public string ThumbFolderPath
        {
            get
            {
                // ConvertThumbnail, SaveTopThumbnail and the progress handler all write their PNG
                // files into this folder.
                return $"{ContentsFolderPath}\\thumb";
            }
        }

        /// <summary>
        /// 優先度。
        /// </summary>
        public WorkPriority Priority { get; set; }

        /// <summary>
        /// 画像化種類。
        /// </summary>
        public WorkKinds WorkKind { get; set; }
        #endregion

        #region privateメンバ
        /// <summary>
        /// 画像化ライブラリのコールバックへ設定する関数・ポインタリスト
        /// Contents情報の更新をすべて通知する
        /// </summary>
        public HashSet<ICacheCreateHandler> UserCallBacks = new HashSet<ICacheCreateHandler>();

        /// <summary>非同期スレッド</summary>
        protected BackgroundWorker worker = new BackgroundWorker();

        /// <summary>キャッシュ削除による外部から強制中断された場合のフラグ</summary>
        public bool AbortDelete { get; set; }

        /// <summary>当処理スレッドによるキャッシュフォルダ削除。</summary>
        public bool IsDeleteFolder { get; set; }

        /// <summary>
        /// 明示的に画像化を中止した場合にtrueとなる
        /// ユーザによる画像化キャンセル・アプリケーションによる画像化キャンセル
        /// </summary>
        private bool IsCancelAsyncCalled { get; set; }
        #endregion

        /// <summary>
        /// Runs on the worker thread and is reached only through Local_DoWork, after the 200 ms
        /// delay; IsCancelCalled is the check that sees both kinds of cancellation.
        /// </summary>
        protected abstract void Worker_DoWork(object sender, DoWorkEventArgs e);

        /// <summary>
        /// キャッシュ完了後情報（渡された引数がBackgroundWorkerのe.Resultの型になる）
        /// </summary>
        internal class CompleteInfo
        {
            /// <summary>ドキュメント属性</summary>
            public ContentsManager.DocAttribute DocAttribute { get; set; }

            /// <summary>
            /// Stays at 0 x 0 unless the worker sets a measured size.
            /// </summary>
            public System.Windows.Size PageSize = new Size(0, 0);

            /// <summary>処理結果</summary>
            public ContentsManager.Result Result { get; set; }

            public CompleteInfo() :base()
            {
                // The result starts as Error, so a job that never sets it is reported as a
                // failure.
                Result = ContentsManager.Result.Error;
            }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ImageCacheCreator()
        {
            //ワーカースレッドのキャンセル対応
            worker.WorkerSupportsCancellation = true;
            // Only the completion handler is attached here; DoWork is attached in StartAsync.
            worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
        }

        /// <summary>
        /// このオブジェクトが強制削除により破棄されることを通知する。
        /// </summary>
        /// <param name="allDelete"></param>
        public void SetAbortByDelete(bool allDelete)
        {
            // The flags are set before CancelAsync so a completion handler can already read them.
            // IsCancelAsyncCalled is left false, so this abort is seen only through
            // CancellationPending.
            AbortDelete = true;
            IsDeleteFolder = allDelete;
            worker.CancelAsync();
        }

        /// <summary>
        /// 非同期処理完了イベント時の処理(キャッシュ完了)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected virtual void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (RunWorkerCompleted != null)
            {
                // This is reached only when a listener is subscribed.
                RunWorkerCompleted(this, e);
            }
        }

        /// <summary>
        /// 画像化を開始する
        /// </summary>
        public void StartAsync()
        {
            //BackgroundWorkerがオブジェクトの作成スレッドとは異なるスレッドで「スレッド間の操作が無効です。」とException発行。
            //メインUIスレッドでBeginInvokeしてあげれば行けるかと。
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Because RunWorkerAsync is called on the UI thread, BackgroundWorker raises
                // RunWorkerCompleted on that thread too. Calling StartAsync again while the worker
                // is still busy makes RunWorkerAsync throw on the dispatcher.
                worker.DoWork += new DoWorkEventHandler(Local_DoWork);
                worker.RunWorkerAsync();
            }));
        }

        /// <summary>
        /// 画像化前や待ちに入れるための、SleepからのDoWorkを呼び出す
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Local_DoWork(object sender, DoWorkEventArgs e)
        {
            // A cancel requested during this pause is still seen by Worker_DoWork through
            // IsCancelCalled or CancellationPending.
            System.Threading.Thread.Sleep(200);
            Worker_DoWork(sender, e);
        }

        /// <summary>
        /// 画像化を中止する。
        /// </summary>
        public virtual void CancelAsync()
        {
            try
            {
                // The flag is set before CancelAsync, so IsCancelCalled reports true even if
                // CancelAsync throws and the exception is only logged.
                IsCancelAsyncCalled = true;
                worker.CancelAsync();
            }
            catch (Exception e)
            {
                Logger.Exception(e);
            }
        }

        /// <summary>
        /// 画像化中止が行われたかどうかを返す
        /// ワーカースレッド用
        /// </summary>
        /// <returns>画像化中止されたらtrue</returns>
        protected internal bool IsCancelCalled()
        {
            // CancellationPending covers SetAbortByDelete as well as CancelAsync, while the
            // private flag covers only CancelAsync.
            return worker.CancellationPending || IsCancelAsyncCalled;
        }

        /// <summary>
        /// 優先度の比較を行う。
        /// デリゲートは優先度の高い順(値の小さい順)に並ぶ。
        /// </summary>
        /// <param name="obj"></param>
        /// <returns>prioritiesの差</returns>
        public int CompareTo(object obj)
        {
            // A value that is not an ImageCacheCreator compares as equal, so its position among
            // other items is unchanged.
            ImageCacheCreator additional = obj as ImageCacheCreator;
            if (additional == null) return 0;

            // Lower numbers sort first. For example, a High (0) creator compared with a Low (2)
            // one gives -2, so High comes first. With the same priority, offer numbers 7 and 3
            // give 4, so the later offer sorts after the earlier one.
            if (Priority - additional.Priority == 0)
            {
                //優先度が同じ場合はOfferNumberを比較する
                return (int)(OfferNumber - additional.OfferNumber);
            }
            return Priority - additional.Priority;
        }

        /// <summary>
        /// 指定した数値に合うようにリサイズ化を行う
        /// </summary>
        /// <param name="inputPath">入力パス</param>
        /// <param name="outputPath">出力パス</param>
        /// <param name="width">横幅値</param>
        /// <param name="height">高さ</param>
        /// <param name="e">バックグラウンドワーカーイベント（キャンセル用）</param>
        /// <returns>処理成功ならtrue、失敗ならfalse</returns>
        protected bool ResizeImage(string inputPath, string outputPath, int width, int height, DoWorkEventArgs e)
        {
            Logger.Debug("ResizeImage Start");

            BitmapImage bi = new BitmapImage();
            Size size = new Size(0, 0);

            // The source pixel size and the requested width and height box give the size the image
            // is decoded to.
            System.Drawing.Size pixelSize = ImageUtility.GetDimensions(inputPath);
            size = ImageUtility.CalcFitSize(new Size(pixelSize.Width, pixelSize.Height), new Size(width, height));

            // Setting e.Cancel makes RunWorkerCompleted report Cancelled. Returning false here
            // leaves outputPath untouched.
            if (worker.CancellationPending)
            {
                e.Cancel = true;
                return false;
            }

            // FileMode.Open throws if the input is missing, and that exception is not caught here.
            // OnLoad decodes the whole image before the stream is closed, and setting both decode
            // dimensions forces exactly the fitted size.
            using (FileStream fs = new FileStream(inputPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                bi.BeginInit();
                bi.DecodePixelWidth = (int)size.Width;
                bi.DecodePixelHeight = (int)size.Height;
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = fs;
                bi.EndInit();
            }

            // The second check stops the job before anything is written, when cancellation arrives
            // during decoding.
            if (worker.CancellationPending)
            {
                e.Cancel = true;
                return false;
            }
            else
            {
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bi));
                // FileMode.Create replaces any existing file at outputPath.
                using (FileStream fs = new FileStream(outputPath, FileMode.Create))
                {
                    encoder.Save(fs);
                }
                bi = null;
                Logger.Debug("ResizeImage End");
                return true;
            }
        }


        /// <summary>
        /// 縮小画像作成(画像化ライブラリ呼び出し部分共通化 使用クラス(ｸﾗｽ)：ImageCacheCreator)
        /// </summary>
        /// <param name="e">BackgroundWorkerのEventArgs</param>
        /// <param name="pageSize">ページの大きさ(幅、高さ：px)</param>
        /// <returns>ContentsManager.Result</returns>
        protected ContentsManager.Result ConvertThumbnail(DoWorkEventArgs e, ref Size pageSize)
        {
            //画像化ライブラリにて変換完了・中断・ページ数通知された場合のResult値
            LorvoLor.Result result = LorvoLor.Result.Error;

            ContentsManager.Result setResult = ContentsManager.Result.Error;

            // This file name has to match what the library writes for page 1 with the "P" prefix.
            // SaveTopThumbnail later overwrites the same file with the scaled image.
            string binaryPath = $"{ThumbFolderPath}\\P00001.png";

            try
            {
                LorvoLor.ImageConvert imageConvertClass = new LorvoLor.ImageConvert();
                LorvoLor.CreateImageParam createImageParam = new LorvoLor.CreateImageParam();
                // Only page 1 is requested, because this path produces the first-page thumbnail.
                List<int> pageNums = new List<int>() { 1 };

                createImageParam.BackgroundColor = Colors.White;
                createImageParam.Format = LorvoLor.ImageFormat.Png;
                createImageParam.Dpi = 96;
                createImageParam.OutSize = new System.Drawing.Size(-1, -1);
                createImageParam.OutputType = LorvoLor.OutputType.Normal;
                createImageParam.IsConvertedDirectly = true;

                // The library writes the page straight into the thumbnail folder, not into
                // ImageFolderPath.
                result = imageConvertClass.CreatePageFiles(DocumentPath, pageNums, ThumbFolderPath, "P", createImageParam);
                if (result == LorvoLor.Result.Error)
                {
                    Logger.Error("画像化ライブラリのCreatePageFiles でエラー");
                }

                // For these password results the key icon is written in place of a page picture.
                // pageSize is not changed, and the job ends as Success instead of Protected.
                if ((result == LorvoLor.Result.ReferenceProtected) ||
                    (result == LorvoLor.Result.Protected) ||
                    (result == LorvoLor.Result.EditProtected))
                {
                    //パスワードつきファイルは、キー画像を出す
                    BitmapImage bmp = ImageUtility.BmpToBitmapImage(Resources.key_s);

                    //PNGにして保存
                    using (var fileStream = new FileStream(binaryPath, FileMode.Create))
                    {
                        PngBitmapEncoder encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(bmp));
                        encoder.Save(fileStream);
                    }
                    result = LorvoLor.Result.Success;             //パスワード付きファイルは成功扱いとして処理しない限りエラー扱いになって表示されない
                }
                else
                {
                    // The library's own return code is discarded from here on. Success depends
                    // only on whether the page file can be loaded and saved as a thumbnail, so a
                    // canceled or failed call without a file ends as Error.
                    result = LorvoLor.Result.Error;             //縮小画像が正常に取れていない場合は、後で出す

                    BitmapImage tempBmp = ImageUtility.GetBitmapForFile(binaryPath, 0);

                    if (tempBmp != null)
                    {
                        // BitmapImage Width and Height are in WPF device-independent units, not in
                        // raw pixels.
                        pageSize = new Size(tempBmp.Width, tempBmp.Height);

                        //一番上だけ縮小画像作る
                        if (SaveTopThumbnail(tempBmp))
                        {
                            result = LorvoLor.Result.Success;           //縮小画像が正常に作られていたら、SUCCESSだったとして処理する
                        }
                    }
                }

                // Through ResultConvert, Success maps to Success and Error maps to Error.
                setResult = ResultConvert(result);
            }
            catch (OperationCanceledException)
            {
                // Setting e.Cancel lets the BackgroundWorker completion report Cancelled for this
                // outcome.
                e.Cancel = true;

                setResult = ContentsManager.Result.Cancel;
            }
            catch (LowMemoryException ex)
            {
                Logger.Exception(ex);
                // Memory exhaustion is reported separately from other failures so callers can tell
                // the two apart.
                setResult = ContentsManager.Result.LowMemory;
            }
            catch (Exception ex)
            {
                Logger.Exception(ex);
                setResult = ContentsManager.Result.Error;
            }
            return setResult;
        }

        /// <summary>
        /// フルゲット画像の１ページ目を縮小してサムネイル用に保存する
        /// 保存先：ThumbFolderPath + "\\P00001.png"
        /// </summary>
        /// <param name="bmp">２回目以降のフルゲット画像、PDFページ画像のBitmapImage</param>
        private bool SaveTopThumbnail(BitmapImage bmp)
        {
            bool ret = false;

            try
            {
                BitmapSource sMaster;
                // The page bitmap is scaled to ContentsManager.ThumbnailSize before it is saved
                // over P00001.png.
                sMaster = ImageUtility.GetThumbnail(bmp, new Size(ContentsManager.ThumbnailSize.Width, ContentsManager.ThumbnailSize.Height));

                if (sMaster != null)
                {
                    using (var fileStream = new FileStream($"{ThumbFolderPath}\\P00001.png", System.IO.FileMode.Create))
                    {
                        PngBitmapEncoder encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(sMaster));
                        encoder.Save(fileStream);
                    }
                }
                ret = true;
            }
            catch (Exception ex)
            {
                // Any exception is logged and becomes a false result, so callers never see the
                // exception itself.
                Logger.Exception(ex);
            }
            return ret;
        }

        /// <summary>
        /// ライブラリが画像化を行う度に呼び出されるコールバック関数
        /// 部分取得完了通知を送る
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void ImageConvert_CreatePageFilesProgressChanged(object sender, EventArgs e, int allPages = -1)
        {
            // Callbacks receive 0 x 0 when the page was not converted successfully or when
            // measuring it failed.
            System.Drawing.Size pagePixelSize = new System.Drawing.Size(0, 0);

            var ev = e as LorvoLor.CreatePageFilesProgressChangedEventArgs;

            if (ev != null)
            {
                // Each progress event concerns one page: ev.PageNum is the page, and
                // ev.Destination is the file the library just wrote.
                Logger.Warn($"ProgressChanged 開始 ページ={ev.PageNum}");

                Exception ex = null;

                try
                {
                    if (ev.ProgressResult == LorvoLor.Result.Success)
                    {
                        BitmapImage tempBmp = ImageUtility.GetBitmapForFile(ev.Destination, 400);

                        // Every 'P' in the file stem becomes 'T', so "P00001.png" is saved as
                        // "T00001.png" next to the first-page thumbnail.
                        string widgetName = Path.GetFileNameWithoutExtension(ev.Destination).Replace('P', 'T') + Path.GetExtension(ev.Destination);       //縮小画像のファイル名はT00001.pngになる

                        using (var fileStream = new FileStream($"{ThumbFolderPath}\\{widgetName}", FileMode.Create))
                        {
                            PngBitmapEncoder encoder = new PngBitmapEncoder();
                            encoder.Frames.Add(BitmapFrame.Create(tempBmp));
                            encoder.Save(fileStream);
                        }

                        // Rounding the bitmap DPI up before the conversion matters for the size.
                        // For example, a 1654 x 2339 image at 200 dpi gives 1654*0.48 and
                        // 2339*0.48, which truncate to 793 x 1122.
                        Size pixelSize = CalcSizeBy200DpiPic(ev.Destination, Math.Ceiling(tempBmp.DpiX), Math.Ceiling(tempBmp.DpiY));
                        pagePixelSize = new System.Drawing.Size((int)pixelSize.Width, (int)pixelSize.Height);

                        //1ページ目はContentsInfoテーブルも更新
                        if (ev.PageNum == 1)
                        {
                            // Only the first page's event stores the document-wide page count and
                            // page size, so both come from page 1.
                            ContentsManager.dbAccess.UpdatePageCount(DocumentPath, ev.RequestPageCount);
                            ContentsManager.dbAccess.UpdatePageSize(DocumentPath, pagePixelSize.Width, pagePixelSize.Height);

                            if (SaveTopThumbnail(tempBmp))
                            {
                                // The thumbnail flag in the database is set only when the scaled
                                // first-page thumbnail was saved.
                                ContentsManager.dbAccess.UpdateThumbInfo(DocumentPath, true);
                            }

                            //パスワード案内
                            PostOfficePasswordDispEvent(false, ev.ProgressResult);
                        }
                        tempBmp = null;
                    }
                }
                catch (LowMemoryException lex)
                {
                    // LowMemoryException is kept without logging. All other exceptions are logged,
                    // and both kinds are reported to the callbacks instead of being rethrown to
                    // the library.
                    ex = lex;
                }
                catch (Exception ecp)
                {
                    Logger.Exception(ecp);
                    ex = ecp;
                }

                foreach (ICacheCreateHandler cb in UserCallBacks)
                {
                    var result = ContentsManager.Result.Error;
                    if (ex == null)
                    {
                        // Codes not listed here, such as EditProtected, stay Error. That differs
                        // from ResultConvert, which maps EditProtected to Protected.
                        switch (ev.ProgressResult)
                        {
                            case LorvoLor.Result.Cancel:
                                result = ContentsManager.Result.Cancel;
                                break;
                            case LorvoLor.Result.Success:
                                result = ContentsManager.Result.Success;
                                break;
                            case LorvoLor.Result.Error:
                                result = ContentsManager.Result.Error;
                                break;
                            case LorvoLor.Result.ReferenceProtected:
                            case LorvoLor.Result.Protected:
                                result = ContentsManager.Result.Protected;
                                break;
                        }
                    }
                    else
                    {
                        if (ex is LowMemoryException)
                        {
                            result = ContentsManager.Result.LowMemory;
                        }
                        else
                        {
                            result = ContentsManager.Result.Error;
                        }
                    }

                    //同時画像化数が設定ファイルで機能無効(Common.xmlでServerInfoタグ MaxConnection属性の値が０以下)になっていた場合は、ページ数情報が引き渡せないため、画像化後にページ数情報が取れた時点で通知する
                    if (allPages == -1) allPages = ev.RequestPageCount;

                    // Every handler gets the same page result, path and size. The content type is
                    // always PageImage, even for page 1.
                    cb.ImageCacheCompleteHandler(this.DocumentPath, result, ContentsManager.ContentsType.PageImage, ev.Destination, allPages, ev.CompletedPageCount, pagePixelSize, ev.PageNum);
                }

                // Nothing is reported to the callbacks when the event arguments are not progress
                // arguments.
                Logger.Warn($"ProgressChanged 終了 ページ={ev.PageNum}");
            }
        }

        /// <summary>
        /// フォルダ部分取得指定画像化ライブラリ経由でOfficeパスワードダイアログの表示有無を通知する。
        /// </summary>
        /// <param name="isVisible">パスワードダイアログを表示するならtrue</param>
        /// <param name="result">画像化ライブラリの結果コード</param>
        protected void PostOfficePasswordDispEvent(bool isVisible, LorvoLor.Result result)
        {
            // When isVisible is true, the result code is ignored and every handler receives false
            // as the third argument.
            if (isVisible)
            {
                //MicrosoftOfficeパスワードダイアログ判定(表示)
                foreach (ICacheCreateHandler cb in UserCallBacks)
                {
                    //外部呼び出し　Password則とじメソッド(ダイアログ表示状態)を呼出し
                    //壁紙の場合は False指定にして繋ぎ込みしないとダメ
                    cb.MsOfficePasswordDialogNotify(this.DocumentPath, isVisible, false);
                }
            }
            else
            {
                //MicrosoftOfficeパスワードダイアログ判定(非表示)
                foreach (ICacheCreateHandler cb in UserCallBacks)
                {
                    // For the hidden case the third argument defaults to true and becomes false
                    // only for the three password-related codes.
                    bool flag = true;

                    //パスワード関連の結果の場合は失敗になる。
                    if (result == LorvoLor.Result.ReferenceProtected ||      //パスワードファイルで、かつ、
                        result == LorvoLor.Result.Protected ||     //開くパスワード違い or
                        result == LorvoLor.Result.EditProtected)            //→暗号化オブジェクトでもOK？
                        flag = false;

                    cb.MsOfficePasswordDialogNotify(this.DocumentPath, isVisible, flag);
                }
            }
        }

        /// <summary>
        /// 変換後画像サイズを96dpi換算で計算して返す
        /// </summary>
        /// <param name="path">ファイルパス</param>
        /// <param name="dpiX">画像のdpi X方向(既定200dpi)</param>
        /// <param name="dpiY">画像のdpi Y方向(既定200dpi)</param>
        /// <returns></returns>
        protected Size CalcSizeBy200DpiPic(string path, double dpiX = 200, double dpiY = 200)
        {
            System.Drawing.Size pixelSize = ImageUtility.GetDimensions(path);
            //96dpi換算
            double w, h;
            // Pixel counts are scaled to 96 dpi and truncated. For example, 1700 px at the default
            // 200 dpi becomes 1700*0.48 = 816.
            w = pixelSize.Width * (96 / dpiX);
            h = pixelSize.Height * (96 / dpiY);
            return new Size((int)w, (int)h);
        }

        /// <summary>
        /// Dispose のコアの部分
        /// </summary>
        /// <param name="disposing">マネージド解放なら</param>
        protected virtual void Dispose(bool disposing)
        {
            // 2 度以上呼ばれた場合
            if (_disposed)
            {
                // Repeated calls, including a finalizer run after Dispose, return here without
                // doing anything.
                return;
            }

            //マネージドリソースの解放
            if (disposing)
            {
                //worker.CancelAsync()では中断せず、そのまま続行されるものを解放（中断タイミングでまとめて破棄してくれるメソッド）
                worker.Dispose();
            }

            // The flag is set on both paths, so the worker is never disposed twice.
            _disposed = true;
        }

        /// <summary>
        /// IDisposable での必須実装。
        /// </summary>
        public void Dispose()
        {
            // 今回は実際に呼ばれるから、true。
            Dispose(true);
            // すでに解放されたと GC に伝えます。
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// ファイナライザ
        /// </summary>
        ~ImageCacheCreator()
        {
            // The finalizer passes false, so the BackgroundWorker is left alone during garbage
            // collection.
            Dispose(false);
        }

        /// <summary>Dispose 実行済種別</summary>
        private bool _disposed = false;

        /// <summary>
        /// 画像化ライブラリの結果をContentsManager.Resultに変換する
        /// </summary>
        /// <param name="val">変換元の値</param>
        /// <returns>結果</returns>
        protected ContentsManager.Result ResultConvert(LorvoLor.Result val)
        {
            // This mapping is shared by the conversion helpers to turn library codes into the
            // viewer's own results.
            ContentsManager.Result result = ContentsManager.Result.Error;

            switch (val)
            {
                case LorvoLor.Result.Cancel:   //中断された場合
                    result = ContentsManager.Result.Cancel;
                    break;
                case LorvoLor.Result.Error:  //エラー・FILE IO エラー
                    result = ContentsManager.Result.Error;
                    break;
                case LorvoLor.Result.ReferenceProtected:  //パスワードなしファイルはダメ
                case LorvoLor.Result.Protected: //開くパスワードが間違って入力された
                case LorvoLor.Result.EditProtected:  //要調査 開くパスワードの違うやり方で保護された開くパスワードがない場合　おそらく、暗号化。
                    result = ContentsManager.Result.Protected;
                    break;
                case LorvoLor.Result.Success:  //画像化成功
                // Any code not listed above, not only Success, is treated as Success.
                default:
                    result = ContentsManager.Result.Success;
                    break;
            }

            return result;
        }
    }
}
