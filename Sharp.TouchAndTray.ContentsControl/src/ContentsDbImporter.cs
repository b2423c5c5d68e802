/*
 * Restores one drawing project under a content root: a cache database record, the project's
 * GUID-named folder and the files copied into it. RegistDb requires the CacheInfo folder name to
 * parse as a GUID before it touches the database. It then replaces any record for the same
 * document path and makes sure the folder exists. RestoreFiles copies a backup folder into
 * contentPath\{guid}. Delete passes the document path to ContentsManager so that both its record
 * and its files are removed.
 */
using System;
using Sharp.TouchAndTray.General;
using System.IO;
using System.Linq;

namespace Sharp.TouchAndTray.ContentsControl
{
    /// <summary>
    /// DB情報の書き換えを行う
    /// </summary>
    public class ContentsDbImporter
    {
        #region メンバ変数

        /// <summary>バックアップ対象のお絵かきデータのルートフォルダ（絶対パス）</summary>
        private string contentPath;
        #endregion

        #region 公開メソッド

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="contentPath">お絵かきデータのルートフォルダ</param>
        public ContentsDbImporter(string contentPath)
        {
            // Stored as given. It is the location RegistDb opens the cache database on and the
            // parent of every project folder built in this class.
            this.contentPath = contentPath;
        }

        /// <summary>
        /// 情報の書換
        /// </summary>
        /// <remarks>
        /// CacheInfoに入っている情報を頼りにします。
        /// その為、CacheInfoが正しく情報を持っていないといけません。
        /// CacheInfoは有無やおかしいフォルダ名の場合例外が発生します。
        /// </remarks>
        /// <param name="cacheInfo">復元対象　プロジェクトごとのデータ</param>
        /// <exception cref="System.ArgumentNullException">caheInfoがnull</exception>
        /// <exception cref="FormatException">フォルダ名がおかしい</exception>
        public void RegistDb(ContentsManager.CacheInfo cacheInfo)
        {
            // フォルダ名を必ず取得
            Guid dummy = Guid.Parse(cacheInfo.FolderName);

            // Each call opens its own CacheDBAccess on contentPath rather than using the database
            // access held by ContentsManager.
            CacheDBAccess access = new CacheDBAccess();
            access.Open(contentPath);
            // ドキュメントパスに該当するレコードがあったら消す
            access.DeleteRecord(cacheInfo.DocumentPath);
            // DB書き込むことで復活
            access.Insert(cacheInfo);

            // フォルダがなかったら作る
            string dstPath = Path.Combine(contentPath, cacheInfo.FolderName);
            // Runs after the insert, so the record points at this folder even when the folder is
            // only created here.
            ContentsManager.CreateFolder(dstPath);
        }

        /// <summary>
        /// お絵かきデータの復元
        /// </summary>
        /// <remarks>
        /// 指定されたファイルすべてをコピーで復元
        /// </remarks>
        /// <param name="srcPath">お絵かき復元対象 コピー元パス</param>
        /// <param name="destPath">復元先パス</param>
        /// <param name="guid">プロジェクトのフォルダ名となるもの</param>
        public void RestoreFiles(string srcPath, string destPath, Guid guid)
        {
            // Whatever srcPath is, files land in the project folder named by the GUID, e.g.
            // contentPath\3f2a…\ for that GUID's string form.
            string saveFolderPath = Path.Combine(contentPath, guid.ToString());
            // 要求されたフォルダがなかったら何もしない
            if (Directory.Exists(srcPath) == false)
            {
                // A missing source folder is not an error: the call returns without copying
                // anything.
                return;
            }

            FileUtility.CopyDirectory(srcPath, saveFolderPath, true);
        }

        /// <summary>
        /// DB情報とファイルをすべて消す
        /// </summary>
        /// <param name="docPath">ドキュメントパス</param>
        public void Delete(string docPath)
        {
            // DeleteParam.All asks ContentsManager to clear every kind of content for the
            // document.
            ContentsManager.DeleteContents(docPath, ContentsManager.DeleteParam.All, false);
        }
        #endregion
    }
}
