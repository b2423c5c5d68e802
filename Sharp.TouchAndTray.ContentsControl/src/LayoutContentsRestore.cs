/*
 * Restores a saved layout under a content root. DeleteRestoreTargetIsf clears the ISF files inside
 * each listed GUID folder before RestoreFiles copies a backup folder over contentPath.
 * getCacheInfo looks up a project's record by folder GUID in the cache database at contentPath.
 */
using Sharp.TouchAndTray.General;
using System;
using System.IO;
using System.Collections.Generic;

namespace Sharp.TouchAndTray.ContentsControl
{
    /// <summary>
    /// Layoutのレイアウト復元
    /// </summary>
    public class LayoutContentsRestore : HistoryBase
    {
        /// <summary>バックアップ対象のお絵かきデータのルートフォルダ（絶対パス）</summary>
        private string contentPath;
        
        /// <summary>ISFファイルを保存するフォルダ名</summary>
        private string isfFolderName;

        /// <summary>
        /// isfFolderName may be left null, but then DeleteRestoreTargetIsf throws.
        /// </summary>
        public LayoutContentsRestore(string contentPath, string isfFolderName=null)
        {
            this.contentPath = contentPath;
            this.isfFolderName = isfFolderName;
        }

        /// <summary>
        /// 戻す対象のファイルを削除する
        /// </summary>
        /// <param name="guidList">戻す対象フォルダ名のリスト</param>
        public void DeleteRestoreTargetIsf(List<string> guidList)
        {
            // Without a subfolder name there is no way to build the ISF paths, so the call fails
            // before deleting anything.
            if (this.isfFolderName == null)
            {
                throw new Exception("not set isf path");
            }

            foreach (string g in guidList)
            {
                // Only *.isf files in contentPath\{g}\{isfFolderName} are removed, leaving the
                // folder and its other files in place.
                FileUtility.DeleteFiles(Path.Combine(contentPath,g,this.isfFolderName), "*.isf");
            }
        }

        /// <summary>
        /// レイアウトフォルダの復元
        /// </summary>
        /// <param name="src">復元元のフォルダ</param>
        public void RestoreFiles(string src)
        {
            if (Directory.Exists(src))
            {
                // A missing backup folder leaves contentPath as it is. Otherwise its contents are
                // copied onto the whole content root.
                FileUtility.CopyDirectory(src, this.contentPath, true);
            }
        }

        /// <summary>
        /// フォルダ名のGUIDからキャッシュ情報を取得
        /// </summary>
        /// <param name="guid">フォルダ名のGUID</param>
        /// <returns>対応するキャッシュ情報</returns>
        public ContentsManager.CacheInfo getCacheInfo(Guid guid)
        {
            // Opens a separate database access on contentPath for each lookup rather than the one
            // held by ContentsManager.
            CacheDBAccess access = new CacheDBAccess();
            access.Open(contentPath);

            ContentsManager.CacheInfo cacheInfo = access.GetCacheInfo(guid);
            return cacheInfo;
        }
    }
}
