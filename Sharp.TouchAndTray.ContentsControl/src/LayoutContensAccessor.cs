/*
 * Copies the handwriting files of a document into a given folder. The destination folder is
 * created when missing, then every .isf file found at any depth under the source is copied
 * directly into it.
 */
using System;
using Sharp.TouchAndTray.General;
using System.IO;
using System.Collections.Generic;

namespace Sharp.TouchAndTray.ContentsControl
{
    /// <summary>
    /// アプリ再起動に使用するクラス
    /// </summary>
    public class LayoutContensAccessor : HistoryBase
    {
        #region メソッド

        /// <summary>
        /// ISFファイルの保存
        /// </summary>
        /// <param name="isfSrcPath">手書きデータのコピー元フォルダ</param>
        /// <param name="isfDestPath">ISF保存先フォルダ</param>
        /// <param name="cacheInfo">元となるドキュメントのキャッシュ情報</param>
        public void SaveHandWriteData(string isfSrcPath, string isfDestPath, ContentsManager.CacheInfo cacheInfo)
        {
            if (Directory.Exists(isfDestPath) == false)
            {
                Directory.CreateDirectory(isfDestPath);
            }

            List<string> savedFiles = FileUtility.SearchFiles(isfSrcPath,null,
                SearchOption.AllDirectories);

            foreach(string s in savedFiles)
            {
                // 有効なファイルのみ保存する
                if (s.EndsWith(".isf"))
                {
                    // Subfolders are flattened. A file name that already exists in isfDestPath, or
                    // that appears in two source subfolders, makes File.Copy throw.
                    File.Copy(s, Path.Combine(isfDestPath, Path.GetFileName(s)));
                }
            }
        }
        #endregion
    }
}
