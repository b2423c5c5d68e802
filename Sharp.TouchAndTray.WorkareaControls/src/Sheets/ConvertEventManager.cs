using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Threading;

using Sharp.TouchAndTray.General;

using ContentsManager = Sharp.TouchAndTray.ContentsControl.ContentsManager;
using Sharp.TouchAndTray.ContentsControl;

namespace Sharp.TouchAndTray.WorkareaControls.Sheets {
    /// <summary>
    /// コンバートに関するイベント制御クラス
    /// </summary>
    internal class ConvertEventManager : ICacheCreateHandler {
        #region イベント
        /// <summary> プログレス通知 </summary>
        public event EventHandler<OnProgressEventArgs> OnProgress = (param0, param1) => { };

        /// <summary> Pdfパスワードリクエスト </summary>
        public event EventHandler<OnPdfPasswordRequestEventArgs> OnPdfPasswordRequest = (param0, param1) => { };

        /// <summary> Pdfパスワードエラー </summary>
        public event EventHandler<OnPdfPasswordErrorEventArgs> OnPdfPasswordError = (param0, param1) => { };

        /// <summary> Ms Officeパスワードダイアログの表示通知 </summary>
        public event EventHandler<OnMsOfficePasswordDialogNotifyEventArgs> OnMsOfficePasswordDialogNotify = (param0, param1) => { };
        #endregion
        #region クラス
        /// <summary> プログレスイベント引数 </summary>
        public class OnProgressEventArgs: EventArgs {
            /// <summary> ドキュメントパス</summary>
            public string DocumentPath { get; set; }
            /// <summary> 総ページ数 </summary>
            public int AllPageCount { get; set; }
            /// <summary> 変換完了ページ数 </summary>
            public int CompletedCount { get; set; }
            /// <summary> 1ページ目のサイズ </summary>
            public Size TopPageSize { get; set; }
            /// <summary> 結果 </summary>
            public ContentsManager.Result Result { get; set; }
            /// <summary> 変換完了かどうか </summary>
            public bool IsComplete { get; set; }
            /// <summary> 出力ファイル名 </summary>
            public string OutFile { get; set; }
            /// <summary>
            /// 画面表示ページ
            /// </summary>
            public int PageNum { get; set; }
        }

        /// <summary> Pdfパスワードリクエストイベント引数 </summary>
        public class OnPdfPasswordRequestEventArgs: EventArgs {
            /// <summary> ドキュメントパス</summary>
            public string DocumentPath { get; set; }
            /// <summary> パスワード文字列 </summary>
            public string Password { get; set; }
            /// <summary> パスワード入力をおこなったかどうか </summary>
            public bool IsEntry { get; set; }
        }

        /// <summary> Pdfのパスワードエラー </summary>
        public class OnPdfPasswordErrorEventArgs: EventArgs {
            /// <summary> ドキュメントパス</summary>
            public string DocumentPath { get; set; }
        }

        /// <summary> Ms Officeパスワードダイアログの表示通知イベント引数 </summary>
        public class OnMsOfficePasswordDialogNotifyEventArgs: EventArgs {
            /// <summary> ドキュメントパス</summary>
            public string DocumentPath { get; set; }
            /// <summary> パスワードダイアログ表示かどうか </summary>
            public bool IsVisible { get; set; }
            /// <summary> パスワードお入力成功かどうか </summary>
            public bool IsPasswordSuccess { get; set; }
        }
        #endregion

        #region クラス変数
        /// <summary> シングルトンインスタンス </summary>
        private static ConvertEventManager _instance = new ConvertEventManager();

        /// <summary> シングルトンインスタンス </summary>
        public static ConvertEventManager Instance { get { return _instance; } }
        #endregion

        #region ローカル変数
        /// <summary> 変換中のファイルリスト </summary>
        private HashSet<string> _requestFiles = new HashSet<string>();

        /// <summary> _requestFiles操作用ロックオブジェクト </summary>
        private object _listLock = new Object();
        #endregion

        #region コンストラクタ
        /// <summary>
        /// コンストラクタ
        /// </summary>
        private ConvertEventManager() {
        }
        #endregion

        #region public関数
        /// <summary>
        /// 非同期でコンバートを開始する
        /// </summary>
        /// <param name="documentPath"> ドキュメントパス </param>
        /// <param name="token"> キャンセルトークン </param>
        /// <param name="high">高優先</param>
        /// <param name="restPages">変換するページ</param>
        public void ConvertAsync(string documentPath, CancellationToken token, bool high = false, List<int> restPages = null) {
            // 変換リクエスト
            if (!IsConverting(documentPath)) {
                // The path goes into the set before the page-image request starts, so IsConverting
                // reports true for the whole conversion and a second ConvertAsync call for the
                // same path does nothing.
                lock (_listLock) {
                    _requestFiles.Add(documentPath);
                }

                Logger.Warn("CreatePageImageAsync Start");
                // Progress and password prompts for this document come back through this
                // instance's ICacheCreateHandler methods.
                ContentsManager.CreatePageImageAsync(documentPath, this, token, high, restPages);
                Logger.Warn("CreatePageImageAsync End");

            }
        }

        public void Cancel(string documenhtPath) {
        }

        /// <summary>
        /// 変換中かどうかを取得する
        /// </summary>
        /// <param name="documentPath"> ドキュメントパス </param>
        /// <returns> 変換中かどうか </returns>
        public bool IsConverting(string documentPath) {
            // The set is read under the same lock used by the add and remove, because completion
            // callbacks can arrive on other threads.
            lock (_listLock) {
                return _requestFiles.Contains(documentPath);
            }
        }

        /// <summary>
        /// イメージキャッシュ作成イベント
        /// 処理が重いのでアスキャンが起こらないようにする必要があります
        /// </summary>
        /// <param name="documentPath"> ドキュメントパス </param>
        /// <param name="result"> 結果 </param>
        /// <param name="kind"> コンテンツ種別 </param>
        /// <param name="outFile"> 出力ファイル名 </param>
        /// <param name="allCount"> 作成枚数 </param>
        /// <param name="createdCount"> 作成済み枚数 </param>
        /// <param name="size"> 1ページ目のサイズ </param>
        /// <param name="pageNum"> 画面表示ページ </param>
        public void ImageCacheCompleteHandler(string documentPath, ContentsManager.Result result, ContentsManager.ContentsType kind, string outFile, int allCount, int createdCount, Size size, int pageNum) {

            if (kind != ContentsManager.ContentsType.PageImage) {
                // Only page-image callbacks (each page and the closing one) go on; thumbnail
                // callbacks end here.
                return;
            }

            // 処理終了において結果のプレビューを表示する
            var args = new OnProgressEventArgs();
            // The counts are passed through unchanged, so subscribers can show progress as
            // CompletedCount out of AllPageCount, for example 3 of 10.
            args.AllPageCount = allCount;
            args.CompletedCount = createdCount;
            args.DocumentPath = documentPath;
            args.TopPageSize = size;
            args.Result = result;
            args.OutFile = outFile;
            args.PageNum = pageNum;
            // Both counts at zero mark the final callback. (0, 0) gives IsComplete true, but (10,
            // 10) with every page done still gives false.
            args.IsComplete = ( (allCount == 0) && (createdCount == 0) );


            // A subscriber's exception is logged rather than rethrown, so the removal below still
            // runs. Otherwise the path would stay in the set and later conversions of it would be
            // skipped.
            try {
                OnProgress(this, args);
            } catch (Exception ex) {
                Logger.Exception(ex);
            }


            // 最終処理
            if ((allCount == 0) && (createdCount == 0)) {
                // The path is removed only on the final (0, 0) callback, and only after OnProgress
                // has been raised. After that, ConvertAsync may start this document again.
                lock (_listLock) {
                    _requestFiles.Remove(documentPath);
                }
            }
        }

        /// <summary>
        /// Pdfのパスワードリクエスト
        /// </summary>
        /// <param name="documentPath"> ドキュメントパス</param>
        /// <param name="password"> パスワード文字列</param>
        /// <returns> 入力 true / 未入力　false </returns>
        public bool PdfPasswordRequest(string documentPath, ref string password) {
            // The events start with an empty handler, so raising them never hits a null delegate.
            // With no subscriber, Password stays null and IsEntry stays false, which callers read
            // as "not entered".
            var args = new OnPdfPasswordRequestEventArgs();
            args.DocumentPath = documentPath;

            // Handlers run synchronously on the caller's thread and must fill Password and IsEntry
            // before they return, because the values are read right after this call.
            OnPdfPasswordRequest(this, args);

            password = args.Password;
            return args.IsEntry;
        }

        /// <summary>
        /// Ms Officeのパスワードダイアログ表示通知
        /// </summary>
        /// <param name="documentPath"> ドキュメントパス</param>
        /// <param name="isVisible"> 表示状態 </param>
        /// <param name="isPasswordSuccess"> パスワードお入力成功かどうか </param>
        public void MsOfficePasswordDialogNotify(string documentPath, bool isVisible, bool isPasswordSuccess) {
            // The visible and success flags are only relayed. This class keeps no dialog state.
            var args = new OnMsOfficePasswordDialogNotifyEventArgs();
            args.DocumentPath = documentPath;
            args.IsVisible = isVisible;
            args.IsPasswordSuccess = isPasswordSuccess;

            OnMsOfficePasswordDialogNotify(this, args);
        }

        /// <summary>
        /// Pdfのパスワードエラー
        /// </summary>
        /// <param name="documentPath"> ドキュメントパス</param>
        public void PdfPasswordError(string documentPath) {
            // Unlike OnProgress, exceptions from these handlers are not caught and reach the
            // caller.
            var args = new OnPdfPasswordErrorEventArgs();
            args.DocumentPath = documentPath;

            OnPdfPasswordError(this, args);
        }
        #endregion
    }
}
