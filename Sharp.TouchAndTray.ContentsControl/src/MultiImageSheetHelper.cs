/*
 * Creates an empty multi-image sheet file: it checks the path, then writes only the ASCII header
 * text, replacing any file already there.
 */
using System;
using System.IO;
using System.Text;
using Sharp.TouchAndTray.General;

namespace Sharp.TouchAndTray.ContentsControl
{
    /// <summary>
    /// 多面シートのヘルパークラス
    /// </summary>
    public static class MultiImageSheetHelper
    {
        /// <summary>
        /// Tatフォーマットの多面シートを作成する
        /// </summary>
        /// <param name="filePath">多面シートファイルのパス名</param>
        public static void CreateTatImageSheetsFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentNullException("filePath is null or empty");
            }
            // The extension check ignores case, so .TIS is accepted too; a path without the
            // extension throws before anything is written.
            if (!filePath.EndsWith(".tis", StringComparison.CurrentCultureIgnoreCase))
            {
                throw new ArgumentException(".tis not match");
            }

            // 多面シートのヘッダーをファイルに保存する。
            using (StreamWriter sw = new StreamWriter(filePath, false, Encoding.ASCII))
            {
                sw.Write("Multi-image file");
            }
        }
    }
}
