using System.Drawing;

namespace Sharp.TouchAndTray.ContentsControl
{
    /// <summary>
    /// キャッシュ作成ハンドラーのインターフェース
    /// </summary>
    public interface ICacheCreateHandler
    {
        /// <summary>
        /// キャッシュ作成通知
        /// </summary>
        void ImageCacheCompleteHandler(string documentPath, ContentsManager.Result result, ContentsManager.ContentsType kind,
            string outFile, int allCount, int createdCount, Size size, int pageNum);

        /// <summary>
        /// PDFパスワード対応
        /// </summary>
        bool PdfPasswordRequest(string documentPath, ref string password);

        /// <summary>
        /// パスワードエラー通知
        /// </summary>
        /// <param name="documentPath"></param>
        void PdfPasswordError(string documentPath);

        /// <summary>
        /// パスワード上書き指示ダイアログ表示用メソッド(ペンソフト用)
        /// </summary>
        void MsOfficePasswordDialogNotify(string documentPath, bool isVisible, bool isPasswordSuccess);
    }
}
