/*
 * Converts Office documents into page images or a thumbnail through the conversion library on a
 * background worker. Worker_DoWork sends thumbnail work to ConvertThumbnail and page work to
 * ConvertPageImage, running PowerPoint page work under a process-wide lock so only one such
 * conversion runs at a time. ConvertPageImage first converts without a password dialog. When the
 * library reports an encrypted document, it takes a shared semaphore, announces the prompt and
 * retries once with the library's own dialog enabled. The progress handler frees that semaphore at
 * the first page event and counts successful pages, which decides whether a successful run really
 * produced pages.
 */
using System.Windows;
using System.Threading;
using System;
using Sharp.TouchAndTray.General;
using LorvoLor;
using System.ComponentModel;
using System.Windows.Media;

namespace Sharp.TouchAndTray.ContentsControl
{
    /// <summary>
    /// MSOfficeドキュメントの画像キャッシュ作成クラス
    /// </summary>
    class MSOfficeImageCacheCreator : ImageCacheCreator
    {
        /// <summary>
        /// Static, so it serialises page conversion of PowerPoint files across all instances;
        /// thumbnail work does not take it.
        /// </summary>
        private static object _msPowerPointLock = new object();

        /// <summary>
        /// 全ページ数
        /// </summary>
        private int _allPageCount = -1;

        /// <summary>
        /// セマフォ（ImageConvert.CreatePageFilesProgressChanged用）
        /// </summary>
        private volatile bool IsSemLock = false;

        /// <summary>
        /// 画像化した数
        /// </summary>
        private int _outCount = 0;

        /// <summary>
        /// セマフォ（ダイアログ表示用）
        /// </summary>
        private static SemaphoreSlim _semaphore = new SemaphoreSlim(1);

        #region ImageCacheCreator抽象メソッド実装

        /// <summary>
        /// ワーカースレッドのイベント処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected override void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            Logger.Debug("[Contents Start] " + DocumentPath);
            bool needsThumbnail = WorkKind == ImageCacheCreator.WorkKinds.Thumbnail;
            CompleteInfo completeInfo = new CompleteInfo();
            e.Result = completeInfo;
            Size pageSize = new Size();
            ContentsManager.DocAttribute attribute = ContentsManager.DocAttribute.None;
            
            // サムネイル作成
            if (needsThumbnail)
            {
                completeInfo.Result = ConvertThumbnail(e, ref pageSize);
            }
            // ページ画像作成
            else
            {
                bool lockTaken = false;
                if (FileUtility.IsMsPowerPoint(DocumentPath))
                {
                    try
                    {
                        // Monitor.Enter with lockTaken lets the finally block exit the lock only
                        // when it was really taken.
                        Monitor.Enter(_msPowerPointLock, ref lockTaken);

                        completeInfo.Result = this.ConvertPageImage(e, ref pageSize, ref attribute);
                    }
                    finally
                    {
                        if (lockTaken)
                            Monitor.Exit(_msPowerPointLock);
                    }
                }
                else
                {
                    completeInfo.Result = this.ConvertPageImage(e, ref pageSize, ref attribute);
                }
            }


            completeInfo.PageSize = pageSize;
            completeInfo.DocAttribute = attribute;
        }

        /// <summary>
        /// 作成処理を本体
        /// </summary>
        /// <param name="e">ワーカースレッドのイベント引数</param>
        /// <param name="pageSize">ページサイズ</param>
        /// <param name="atribute">　属性　</param>
        /// <returns></returns> 
        private ContentsManager.Result ConvertPageImage(DoWorkEventArgs e, ref Size pageSize, ref ContentsManager.DocAttribute attribute)
        {
            ContentsManager.Result result = ContentsManager.Result.Error;
            ImageConvert conv = new ImageConvert();
            attribute = ContentsManager.DocAttribute.None;
            try
            {
                //画像化ライブラリ用設定
                CreateImageParam param = new CreateImageParam();


                // This must be zero before converting, because the ErrPageZero decision below is
                // read from this counter.
                _outCount = 0;

                //パスワードダイアログ表示なし
                var passParam = new PasswordParam();
                passParam.ShowPasswordDialog = false;

                param.Format = ImageFormat.Png;
                param.BackgroundColor = Colors.White;
                param.OutputType = OutputType.Normal;
                // The 200 passed to CalcSizeBy200DpiPic below matches this default.
                param.Dpi = -1;      // 初回はデフォルト指定（200）
                param.IsConvertedDirectly = true;
                param.PassParam = passParam;
                if (this.Token != null)
                {
                    param.Token = Token.Value;
                }

                // 切り出しを行わない
                param.OutSize = new System.Drawing.Size(-1, -1);
                conv.CreatePageFilesProgressChanged += new EventHandler(conv_CreatePageFilesProgressChanged);

                var ret = LorvoLor.Result.Error;

                bool showDialog = false;

                // The loop runs at most twice. The first pass converts without a dialog; if the
                // library reports one of the three encrypted results, the second pass converts
                // again with ShowPasswordDialog on. Any encrypted result after that breaks out
                // because showDialog is already true, and every other result ends the loop at
                // once.
                while (true)
                {
                    // With RestPages set, only those pages are converted, and the total page count
                    // is read first so progress can be reported against it. Otherwise every page
                    // is written to ImageFolderPath with the prefix P.
                    if (RestPages != null)
                    {
                        _allPageCount = ContentsManager.GetAllPageCount(DocumentPath);
                        Logger.Warn("CreatePageFiles 開始");
                        ret = conv.CreatePageFiles(DocumentPath, RestPages, ImageFolderPath, "P", param);
                        Logger.Warn("GetDocumentInfo 終了");
                        if (ret == LorvoLor.Result.Error)
                        {
                            Logger.Error("画像化ライブラリのCreatePageFiles でエラー");
                        }
                    }
                    else
                    {
                        Logger.Warn("CreateAllPageFiles 開始");
                        ret = conv.CreateAllPageFiles(DocumentPath, ImageFolderPath, "P", param);
                        Logger.Warn("CreateAllPageFiles 終了");
                        if (ret == LorvoLor.Result.Error)
                        {
                            Logger.Error("画像化ライブラリのCreateAllPageFiles でエラー");
                        }
                    }
                    // キャンセル処理
                    if (this.IsCancelCalled())
                    {
                        throw new OperationCanceledException();
                    }

                    if (this.Token != null && this.Token.Value.IsCancellationRequested)
                    {
                        throw new OperationCanceledException();
                    }

                    if (ret == LorvoLor.Result.ReferenceProtected ||
                        ret == LorvoLor.Result.EditProtected ||
                        ret == LorvoLor.Result.Protected)
                    {
                        if (showDialog) break;
                        // Taken before the prompt is announced and released by the progress
                        // handler at the first page event, or in finally if none arrives. Other
                        // instances that want to prompt wait here meanwhile.
                        _semaphore.Wait();
                        IsSemLock = true;

                        PostOfficePasswordDispEvent(true, LorvoLor.Result.ReferenceProtected);

                        passParam.ShowPasswordDialog = true;

                        showDialog = true;
                    }
                    else
                    {
                        break;
                    }
                }

                // パスワード付ならダイアログを閉じる
                if (ret == LorvoLor.Result.ReferenceProtected ||
                    ret == LorvoLor.Result.EditProtected ||
                    ret == LorvoLor.Result.Protected)
                {
                    // Still encrypted after the dialog pass, so the prompt is announced as closed,
                    // together with the library's final result.
                    PostOfficePasswordDispEvent(false, ret);
                }

                if (this.IsCancelCalled() || ret == LorvoLor.Result.Cancel)
                {
                    e.Cancel = true;
                    result = ResultConvert(ret);
                }
                else if (ret == LorvoLor.Result.Success)
                {
                    // The library can report Success without producing a page. If no progress
                    // event succeeded, the result is ErrPageZero.
                    if (_outCount == 0)
                        result = ContentsManager.Result.ErrPageZero;
                    else
                    {
                        //この時点で作成されているpngファイルからオリジナルサイズを求める
                        pageSize = CalcSizeBy200DpiPic(this.ImageFolderPath + @"\P00001.png", 200, 200);

                        // Office documents that convert successfully are always marked printable;
                        // no print or edit restriction is read here.
                        attribute = ContentsManager.DocAttribute.Printable;

                        result = ResultConvert(ret);
                    }
                }
                else
                {
                    result = ResultConvert(ret);
                    // For a failed Excel conversion the sheet info is read at 200 DPI. A workbook
                    // that reads successfully with zero pages turns the failure into ErrPageZero;
                    // any other outcome keeps the converted error.
                    if (FileUtility.IsMsExcel(this.DocumentPath))
                    {
                        var documentInfo = new LorvoLor.DocumentInfo
                        {
                            ExcelSheetNames = new System.Collections.Generic.List<string>(),
                            ExcelSheetPageCount = new System.Collections.Generic.List<int>()
                        };
                        ret = conv.GetDocumentInfo(this.DocumentPath, documentInfo, 200);
                        if (ret == LorvoLor.Result.Success && documentInfo.PageCount == 0)
                        {
                            result = ContentsManager.Result.ErrPageZero;
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                e.Cancel = true;
                result = ContentsManager.Result.Cancel;
            }
            catch (Exception ex)
            {
                Logger.Exception(ex);
                result = ContentsManager.Result.Error;
            }
            finally
            {

                // Releases the semaphore if the conversion ended before a progress event freed it,
                // for example on cancel or an exception.
                if (IsSemLock)
                {
                    _semaphore.Release();
                    IsSemLock = false;
                }
                // Detached on every path, because the handler is attached anew on each call.
                conv.CreatePageFilesProgressChanged -= conv_CreatePageFilesProgressChanged;
            }
            return result;
        }

        /// <summary>
        /// 画像化プロジェクト
        /// 進行度表示イベント
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void conv_CreatePageFilesProgressChanged(object sender, EventArgs e)
        {
            // The first page event means the password stage is over, so the prompt semaphore is
            // released here for other instances.
            if (IsSemLock)
            {
                _semaphore.Release();
                IsSemLock = false;
            }


            // Only events of type CreatePageFilesProgressChangedEventArgs with a Success result
            // are counted, but every event is still forwarded with the total page count.
            var ev = e as CreatePageFilesProgressChangedEventArgs;
            if (ev != null && ev.ProgressResult == LorvoLor.Result.Success)
            {
                _outCount++;
            }
            ImageConvert_CreatePageFilesProgressChanged(sender, e, _allPageCount);
        }

        #endregion
    }
}
