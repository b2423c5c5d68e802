/*
 * Converts PDF documents into page images or a thumbnail through the conversion library on a
 * background worker. Page work first reads the document info at 96 DPI without a dialog, which
 * also reports edit protection and print permissions. Then, holding a process-wide semaphore, it
 * asks the registered callbacks for a password until the document opens or the user gives up. The
 * semaphore is freed at the first page progress event or when conversion ends, so password prompts
 * for different documents never overlap. After converting, the page size comes from the first page
 * image, and the printable flag is cleared unless both print permissions are granted.
 */
using System;
using System.Windows;
using System.Threading;
using Sharp.TouchAndTray.General;
using LorvoLor;
using System.Windows.Media;
using System.ComponentModel;

namespace Sharp.TouchAndTray.ContentsControl
{
    /// <summary>
    /// PDFドキュメントの画像キャッシュ作成クラス
    /// </summary>
    class PdfImageCacheCreator : ImageCacheCreator
    {
        /// <summary>
        /// セマフォ（ファイルロード用）
        /// </summary>
        private static SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1);

        /// <summary>
        /// 全ページ数
        /// </summary>
        private int _allPageCount = -1;

        /// <summary>
        /// このインスタンスがセマフォを保持しているか（1:保持）
        /// </summary>
        private int _semaphoreOwned = 0;

        /// <summary>
        /// パスワード指定キャンセル用
        /// </summary>
        [Serializable()]
        class PasswordCancelException : Exception { }

        /// <summary>
        /// プロセス終了イベント
        /// </summary>
        public static void Finish()
        {
            // Disposes the shared semaphore. After this, a later page conversion would throw at
            // Wait, so this must run only once no conversion is pending.
            _semaphoreSlim.Dispose();
        }

        #region ImageCacheCreator抽象メソッド実装

        protected override void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            Logger.Debug("[Contents Start] " + DocumentPath);
            CompleteInfo completeInfo = new CompleteInfo();
            e.Result = completeInfo;

            Size pageSize = new Size();

            var workKind = WorkKind;
            ContentsManager.DocAttribute attribute = ContentsManager.DocAttribute.None;
            //
            // サムネイル作成
            //
            if (workKind == ImageCacheCreator.WorkKinds.Thumbnail)
            {
                completeInfo.Result = ConvertThumbnail(e, ref pageSize);
            }
            //
            // ページ画像作成
            //
            else
            {
                completeInfo.Result = this.ConvertPageImage(e, ref pageSize, ref attribute);
            }

            completeInfo.PageSize = pageSize;
            completeInfo.DocAttribute = attribute;

            // A cancel request overrides whatever result the conversion produced, Success
            // included.
            if (this.IsCancelCalled())
            {
                e.Cancel = true;
                completeInfo.Result = ContentsManager.Result.Cancel;
            }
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
            LorvoLor.ImageConvert conv = new ImageConvert();
            attribute = ContentsManager.DocAttribute.None;
            try
            {
                CreateImageParam param = new CreateImageParam();

                var type = FileUtility.GetDocumentType(DocumentPath);
                DocumentInfo docInfo = new DocumentInfo();
                docInfo.ExcelSheetNames = new System.Collections.Generic.List<string>();
                docInfo.ExcelSheetPageCount = new System.Collections.Generic.List<int>();

                // パスワードダイアログ表示なし
                var passParam = new PasswordParam();
                passParam.ShowPasswordDialog = false;

                var ret = LorvoLor.Result.Success;

                // ドキュメント情報取得
                Logger.Warn("GetDocumentInfo 開始");
                // The first read is made without a dialog. An encrypted result leads into the
                // password loop below, and a readable edit-protected document gets the
                // EditProtected flag.
                ret = conv.GetDocumentInfo(DocumentPath, docInfo, 96, passParam);
                Logger.Warn("GetDocumentInfo 終了");
                if (ret == LorvoLor.Result.Error)
                {
                    Logger.Error("画像化ライブラリのGetDocumentInfo でエラー");
                }
                else if (ret == LorvoLor.Result.Success && docInfo.IsEditProtected)
                {
                    attribute |= ContentsManager.DocAttribute.EditProtected;
                }

                // Taken even for documents without a password, so conversions pass this point one
                // at a time until their first page event.
                _semaphoreSlim.Wait();
                Interlocked.Exchange(ref _semaphoreOwned, 1);
                // PassWord入力
                while (ret == LorvoLor.Result.ReferenceProtected ||
                    ret == LorvoLor.Result.Protected)
                {
                    // Each pass asks the callbacks for a password and re-reads the info with it. A
                    // wrong password reports PdfPasswordError and loops again, so the loop ends
                    // only when the document opens, a non-password result comes back, or a
                    // callback declines.
                    string password = "";
                    if (!RequestPdfPassword(ref password))
                    {
                        throw new PasswordCancelException();
                    }
                    // The accepted password stays in passParam, which param.PassParam later hands
                    // to the page conversion.
                    passParam.ReferencePassword = password;
                    passParam.ShowPasswordDialog = false;

                    ret = conv.GetDocumentInfo(DocumentPath, docInfo, 96, passParam);
                    if (ret == LorvoLor.Result.Error)
                    {
                        Logger.Error("画像化ライブラリのGetDocumentInfo でエラー");
                    }
                    if (ret == LorvoLor.Result.ReferenceProtected ||
                        ret == LorvoLor.Result.Protected)
                    {
                        PostPdfPasswordError();
                    }
                }

                // キャンセル処理
                if (this.IsCancelCalled())
                {
                    throw new OperationCanceledException();
                }
                if (this.Token != null &&
                    this.Token.Value.IsCancellationRequested)
                {
                    throw new OperationCanceledException();
                }

                param.Format = ImageFormat.Png;
                param.BackgroundColor = Colors.White;
                param.OutputType = OutputType.Normal;
                // The 200 passed to CalcSizeBy200DpiPic below matches this default.
                param.Dpi = -1;      // 初回はデフォルト指定（200）
                param.PassParam = passParam;
                if (this.Token != null)
                {
                    param.Token = Token.Value;
                }

                // 切り出しを行わない
                param.OutSize = new System.Drawing.Size(-1, -1);
                conv.CreatePageFilesProgressChanged += new EventHandler(conv_CreatePageFilesProgressChanged);
                LorvoLor.Result ret2 = LorvoLor.Result.Error;
                // With RestPages set, only those pages are converted, after reading the total page
                // count for progress reporting; otherwise every page is written with the prefix P.
                if (RestPages != null)
                {
                    _allPageCount = ContentsManager.GetAllPageCount(DocumentPath);
                    Logger.Warn("CreatePageFiles 開始");
                    ret2 = conv.CreatePageFiles(DocumentPath, RestPages, this.ImageFolderPath, "P", param);
                    Logger.Warn("CreatePageFiles 終了");
                    if (ret2 == LorvoLor.Result.Error)
                    {
                        Logger.Error("画像化ライブラリのCreatePageFiles でエラー");
                    }
                }
                else
                {
                    Logger.Warn("CreateAllPageFiles 開始");
                    ret2 = conv.CreateAllPageFiles(DocumentPath, this.ImageFolderPath, "P", param);
                    Logger.Warn("CreateAllPageFiles 終了");
                    if (ret2 == LorvoLor.Result.Error)
                    {
                        Logger.Error("画像化ライブラリのCreateAllPageFiles でエラー");
                    }
                }

                // A password failure during conversion is reported to the callbacks but not
                // retried.
                if (ret2 == LorvoLor.Result.ReferenceProtected ||
                    ret2 == LorvoLor.Result.Protected)
                {
                    PostPdfPasswordError();
                }

                // On cancel only e.Cancel is set here. The result still comes from ResultConvert
                // below, and Worker_DoWork replaces it with Cancel when IsCancelCalled is true.
                if (this.IsCancelCalled() || ret2 == LorvoLor.Result.Cancel)
                {
                    e.Cancel = true;
                }
                else if (ret2 == LorvoLor.Result.Success)
                {
                    //この時点で作成されているpngファイルからオリジナルサイズを求める
                    pageSize = CalcSizeBy200DpiPic(this.ImageFolderPath + @"\P00001.png", 200, 200);
                    attribute |= ContentsManager.DocAttribute.Printable;
                    // Printable stays only when both full- and low-resolution printing are
                    // permitted; with no security info the document counts as printable.
                    if (docInfo.PdfSecurity != null)
                    {
                        if (!(docInfo.PdfSecurity.IsPermittedFullResolutionPrint && docInfo.PdfSecurity.IsPermittedLowResolutionPrint))
                        {
                            attribute &= ~ContentsManager.DocAttribute.Printable;
                        }
                    }
                }
                result = ResultConvert(ret2);
            }
            catch (PasswordCancelException)
            {
                // Declining the password is reported as Protected, not as an error or a
                // cancellation.
                result = ContentsManager.Result.Protected;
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
                // Releases the slot if it is still taken. This covers runs that ended before any
                // page event, including the password cancel.
                ReleaseSemaphoreIfOwned();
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
        private void conv_CreatePageFilesProgressChanged(object sender, EventArgs e)
        {
            // The first page event ends the password stage, so the shared slot passes to the next
            // document before this conversion finishes.
            ReleaseSemaphoreIfOwned();
            ImageConvert_CreatePageFilesProgressChanged(sender, e, _allPageCount);
        }

        #endregion

        /// <summary>
        /// このインスタンスが保持しているセマフォを一度だけ解放する。
        /// </summary>
        private void ReleaseSemaphoreIfOwned()
        {
            if (Interlocked.Exchange(ref _semaphoreOwned, 0) == 1)
            {
                _semaphoreSlim.Release();
            }
        }

        /// <summary>
        /// PDFパスワードにエラーを通知する。
        /// </summary>
        private void PostPdfPasswordError()
        {
            // Every registered callback is told about the failed password.
            foreach (var cb in this.UserCallBacks)
            {
                cb.PdfPasswordError(this.DocumentPath);
            }
        }

        /// <summary>
        /// PDFパスワードダイアログを要求する。
        /// </summary>
        /// <param name="password"></param>
        /// <returns></returns>
        private bool RequestPdfPassword(ref string password)
        {
            // All callbacks are asked in turn with the same password variable, so a later one sees
            // what an earlier one wrote. The returned answer is the last callback's; with no
            // callbacks it is false, which ends the password loop as a cancel.
            bool ret = false;
            foreach (var cb in this.UserCallBacks)
            {
                ret = cb.PdfPasswordRequest(this.DocumentPath, ref password);
            }
            return ret;
        }
    }
}
