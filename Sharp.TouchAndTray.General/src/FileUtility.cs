/*
 * Classifies document paths by their lower-cased extension and wraps common file system work. That
 * work covers recursive directory copy, pattern-based and forced deletion, folder checks, file
 * search, reading and writing .url shortcuts, and a network-drive test. Most helpers catch
 * exceptions, log them through Logger, and fall back to false, an empty string, an empty list or
 * UnKnown. CopyDirectory, ForceDeleteFile and IsReadOnly let exceptions reach the caller.
 * DeleteFiles relies on ForceDeleteFile throwing so that it can report a partial failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;

namespace Sharp.TouchAndTray.General
{
    public class FileUtility
    {
        /// <summary>
        /// Slash-separated extension lists per category, with FileTypeAll holding a keyword instead
        /// of an extension. GetDocumentType does not read these strings, so editing them changes
        /// nothing there. The image list includes .tif and .tiff, which GetDocumentType reports as
        /// Tiff, not Image.
        /// </summary>
        public static readonly string FileTypePDF = ".pdf";
        public static readonly string FileTypeWord = ".doc/.docx";
        public static readonly string FileTypeExcel = ".xls/.xlsx";
        public static readonly string FileTypePowerPoint = ".ppt/.pptx";
        public static readonly string FileTypeImage = ".jpg/.jpeg/.jpe/.png/.bmp/.tif/.tiff";
        public static readonly string FileTypeMovie = ".wmv/.avi/.mp4/.flv";
        public static readonly string FileTypeWeb = ".url";
        public static readonly string FileTypeMemo = ".memo/.note";
        public static readonly string FileTypeAll = "all";

        /// <summary>
        /// ドキュメントタイプ定義
        /// </summary>
        public enum DocumentType
        {
            /// <summary>
            /// なし
            /// </summary>
            None = 0,

            /// <summary>
            /// 画像
            /// </summary>
            Image = 1,

            /// <summary>
            /// Microsoft Office
            /// </summary>
            MSOffice = 2,

            /// <summary>
            /// PDF
            /// </summary>
            PDF = 3,

            /// <summary>
            /// Webショートカット
            /// </summary>
            WebShortCut = 4,

            /// <summary>
            /// アプリケーションショートカット
            /// </summary>
            ApplicationShortCut = 5,

            /// <summary>
            /// 動画
            /// </summary>
            Movie = 6,

            /// <summary>
            /// 画像シートファイル
            /// </summary>
            ImageSheets = 7,

            /// <summary>
            /// メモ
            /// </summary>
            Memo = 8,

            /// <summary>
            /// TIFF形式
            /// </summary>
            Tiff = 9,

            /// <summary>
            /// ノート
            /// </summary>
            Note = 10,
        }

        /// <summary>
        /// 画像かどうかのチェック
        /// </summary>
        /// <param name="documentPath"></param>
        /// <returns></returns>
        public static bool IsJpeg(string documentPath)
        {
            bool result = false;
            // GetExtension returns the text from the last dot, or an empty string when there is
            // none, so a path without an extension gives false. A null path makes GetExtension
            // return null and ToLower throw. Example: Photo.JPG becomes .jpg and gives true.
            string fileExtension = System.IO.Path.GetExtension(documentPath).ToLower();

            switch (fileExtension)
            {
                case ".jpeg":
                case ".jpg":
                case ".jpe":
                    result = true;
                    break;
                default:
                    break;
            }
            return result;
        }

        /// <summary>
        /// ドキュメントタイプの取得
        /// </summary>
        /// <param name="documentPath"></param>
        /// <returns></returns>
        public static DocumentType GetDocumentType(string documentPath)
        {
            // Null or empty paths are answered before GetExtension runs, so unlike the Is helpers
            // this method does not throw on them.
            if (string.IsNullOrEmpty(documentPath))
            {
                return DocumentType.None;
            }

            // Only the last extension counts: Report.PDF gives .pdf and PDF, while backup.pdf.bak
            // gives .bak and None.
            var fileExtension = System.IO.Path.GetExtension(documentPath).ToLower();
            // Any extension not listed falls through to None. The ApplicationShortCut and
            // ImageSheets members are never produced here.
            switch (fileExtension)
            {
                case ".doc":
                case ".docx":
                case ".xls":
                case ".xlsx":
                case ".ppt":
                case ".pptx":
                    return DocumentType.MSOffice;

                case ".pdf":
                    return DocumentType.PDF;

                case ".url":
                    return DocumentType.WebShortCut;

                case ".png":
                case ".jpeg":
                case ".jpg":
                case ".jpe":
                case ".bmp":
                    return DocumentType.Image;

                case ".flv":
                case ".avi":
                case ".wmv":
                case ".mp4":
                    return DocumentType.Movie;

                case ".memo":
                    return DocumentType.Memo;

                case ".note":
                    return DocumentType.Note;

                case ".tif":
                case ".tiff":
                    return DocumentType.Tiff;
            }
            return DocumentType.None;
        }

        /// <summary>
        /// Excelファイルかどうかのチェック
        /// </summary>
        /// <param name="documentPath"></param>
        /// <returns></returns>
        public static bool IsMsExcel(string documentPath)
        {
            // Matches only .xls and .xlsx after lowering, so .XLSX gives true and .xlsm gives
            // false. A null path throws, as in IsJpeg.
            var fileExtension = System.IO.Path.GetExtension(documentPath).ToLower();
            return (fileExtension.Equals(".xls") || fileExtension.Equals(".xlsx"));
        }

        /// <summary>
        /// Wordファイルかどうかのチェック
        /// </summary>
        /// <param name="documentPath"></param>
        /// <returns></returns>
        public static bool IsMsWord(string documentPath)
        {
            var fileExtension = System.IO.Path.GetExtension(documentPath).ToLower();
            return (fileExtension.Equals(".doc") || fileExtension.Equals(".docx"));
        }

        /// <summary>
        /// PowerPointファイルかどうかのチェック
        /// </summary>
        /// <param name="documentPath"></param>
        /// <returns></returns>
        public static bool IsMsPowerPoint(string documentPath)
        {
            var fileExtension = System.IO.Path.GetExtension(documentPath).ToLower();
            return (fileExtension.Equals(".ppt") || fileExtension.Equals(".pptx"));
        }

        /// <summary>
        /// ドキュメントタイプがあるかどうか確認
        /// </summary>
        /// <param name="documentPath"></param>
        /// <returns></returns>
        public static bool IsValidFileType(string documentPath)
        {
            // True for every extension GetDocumentType maps to a type, including .url, .memo and
            // .note. Null or empty paths give false.
            if (GetDocumentType(documentPath).Equals(DocumentType.None))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// ファイル削除
        /// </summary>
        /// <param name="folderpath">フォルダパス</param>
        /// <param name="searchPattern">検索パターン(例: ExportImage.*.tif)</param>
        /// <returns></returns>
        public static bool DeleteFiles(string folderpath, string searchPattern)
        {
            // The result is true only when the folder exists and every matching file was deleted.
            // A folder with no matches also gives true, and a missing folder gives false.
            bool result = false;
            if (Directory.Exists(folderpath))
            {
                // GetFiles sits outside the try, so an invalid pattern or an error while listing
                // reaches the caller instead of returning false.
                string[] files = Directory.GetFiles(folderpath, searchPattern);
                bool isDeleteFail = false;
                for (int i = 0; i < files.Length; ++i)
                {
                    try
                    {
                        // A failure is logged and remembered, but the loop continues, so the
                        // remaining files are still deleted and the result reports the partial
                        // failure.
                        ForceDeleteFile(files[i]);
                    }
                    catch (Exception e)
                    {
                        Logger.Exception(e, Logger.ClientMethodType.Normal);
                        isDeleteFail = true;
                    }
                }

                if (isDeleteFail == false)
                {
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// フォルダ存在チェック
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool ExistFolder(string path)
        {
            // The one-argument form always passes true, so a missing folder is created.
            return ExistFolder(path, true);
        }

        /// <summary>
        /// フォルダ存在チェック
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool ExistFolder(string path, bool dialog)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    return true;
                }
                else
                {
                    // When dialog is true, a missing folder is created and reported as existing;
                    // when false, the method returns false. Errors such as an invalid path or
                    // denied access are logged and also give false.
                    if (dialog)
                    {
                        Directory.CreateDirectory(path);
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Exception(e, Logger.ClientMethodType.Normal);
            }
            return false;
        }

        /// <summary>
        /// ディレクトリのコピー
        /// </summary>
        /// <param name="stSourcePath">コピー元</param>
        /// <param name="stDestPath">コピー先</param>
        /// <param name="bOverwrite">削除/上書きの確認をしない</param>
        public static void CopyDirectory(string stSourcePath, string stDestPath, bool bOverwrite)
        {
            // コピー先のディレクトリがなければ作成する
            if (Directory.Exists(stDestPath) == false)
            {
                // A new destination folder takes the source folder's attributes, and since it
                // starts empty, overwrite is switched on. The changed flag is passed down, so the
                // whole subtree below a new destination is copied with overwrite.
                Directory.CreateDirectory(stDestPath);
                File.SetAttributes(stDestPath, File.GetAttributes(stSourcePath));
                bOverwrite = true;
            }

            if (bOverwrite)
            {
                //コピー先のディレクトリにあるファイルは上書きされます
                foreach (string path in Directory.GetFiles(stSourcePath))
                {
                    string stDstFilePath = Path.Combine(stDestPath, Path.GetFileName(path));
                    File.Copy(path, stDstFilePath, true); //true=上書きします
                }
            }
            else
            {
                // Without overwrite, files already in the destination are kept and only missing
                // ones are copied. If both sides hold a.txt, the destination's copy stays.
                foreach (string path in Directory.GetFiles(stSourcePath))
                {
                    string stDstFilePath = Path.Combine(stDestPath, Path.GetFileName(path));
                    if (!File.Exists(stDstFilePath))
                    {
                        File.Copy(path, stDstFilePath, false);
                    }
                }
            }

            // コピー元のディレクトリをすべてコピーする(再帰を使用)
            foreach (string path in Directory.GetDirectories(stSourcePath))
            {
                // GetFileName on a directory path returns its last segment, so source\sub maps to
                // dest\sub. No step here catches exceptions, so a failure midway leaves a partly
                // copied tree.
                string stDstDirectoryPath = Path.Combine(stDestPath, Path.GetFileName(path));
                CopyDirectory(path, stDstDirectoryPath, bOverwrite);
            }

        }

        /// <summary>
        /// URLファイルからURLを取得する.
        /// </summary>
        /// <param name="urlFilePath"></param>
        /// <returns></returns>
        public static string GetUrl(string urlFilePath)
        {
            // Returns an empty string for a null path, a missing file, a caught exception, or a
            // file without the URL key, since the empty default is passed to the read.
            if (null == urlFilePath)
            {
                return "";
            }

            if (false == File.Exists(urlFilePath))
            {
                return "";
            }

            try
            {
                // Reads the URL entry of the InternetShortcut section, the INI layout of .url
                // files. The builder's capacity of 2048 is passed as the buffer size.
                StringBuilder sb = new StringBuilder(2048);
                NativeMethods.GetPrivateProfileString("InternetShortcut", "URL", "", sb, (uint)sb.Capacity, urlFilePath);

                return sb.ToString();
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, Logger.ClientMethodType.Normal);
            }
            return "";
        }

        /// <summary>
        /// ReadOnlyかどうか
        /// </summary>
        /// <param name="path">ファイルパス</param>
        /// <returns>true:ReadOnly,  false:ReadOnlyではない, ファイルが存在しない場合はfalse</returns>
        public static bool IsReadOnly(string path)
        {
            // File.Exists is false for directories and missing files, so both give false.
            // GetAttributes below is not wrapped, so access errors propagate.
            if (false == File.Exists(path))
            {
                return false;
            }

            FileAttributes attr = File.GetAttributes(path);
            // Tests only the ReadOnly bit, so a file that is also hidden or archived still reports
            // true.
            return (attr & FileAttributes.ReadOnly) == FileAttributes.ReadOnly;
        }

        /// <summary>
        /// URLのショートカットファイル作成
        /// </summary>
        /// <param name="url"></param>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static bool CreateUrlShortCut(string url, string filePath)
        {
            // Writes the same InternetShortcut section and URL key that GetUrl reads. A zero
            // return value from the write becomes false.
            UInt32 result = NativeMethods.WritePrivateProfileString("InternetShortcut", "URL", url, filePath);
            return (0 != result);
        }

        /// <summary>
        /// ファイル検索
        /// </summary>
        /// <param name="path"></param>
        /// <param name="pattern"></param>
        /// <returns></returns>
        public static List<string> SearchFiles(string path, string pattern = null, SearchOption searchTarget = SearchOption.AllDirectories)
        {
            List<string> pathList = new List<string>();
            // DirectoryInfo is built outside the try, so a null or malformed path throws to the
            // caller.
            DirectoryInfo dirInfo = new DirectoryInfo(path);
            try
            {
                // A null pattern becomes "*", and the default AllDirectories includes every
                // subfolder. If listing fails, for example on a missing directory, the exception
                // comes before any path is added, so an empty list is returned.
                FileInfo[] fileInfoArray  = pattern == null ? dirInfo.GetFiles("*", searchTarget) : dirInfo.GetFiles(pattern, searchTarget);
                foreach(FileInfo fileInfo in fileInfoArray)
                {
                    pathList.Add(fileInfo.FullName);
                }
            }
            catch(Exception exception)
            {
                Logger.Exception(exception, Logger.ClientMethodType.Normal);
            }
            return pathList;
        }

        /// <summary>
        ///  指定されたフォルダ以下を削除する
        /// </summary>
        /// <param name="deletePath">削除対象ディレクトリ</param>
        public static void deleteFolder(string deletePath)
        {
            if (false == Directory.Exists(deletePath))
            {
                return;
            }

            try
            {
                Logger.Error("Directory.Delete = " + deletePath, Logger.ClientMethodType.Normal);
                // The recursive delete removes all files and subfolders. Failures such as files in
                // use are logged with the stack trace instead of being thrown.
                Directory.Delete(deletePath, true);
            }
            catch (Exception e)
            {
                Logger.Error("Can not delete folder:" + deletePath, Logger.ClientMethodType.Normal);
                Logger.Error(e.StackTrace, Logger.ClientMethodType.Normal);
            }

            return;
        }

        /// <summary>
        /// 属性に関係なくファイルの削除
        /// </summary>
        /// <param name="filePath">削除ファイル</param>
        public static void ForceDeleteFile(string filePath)
        {
            FileInfo fileInfo = new FileInfo(filePath);
            if (fileInfo.Exists)
            {
                if ((fileInfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    try
                    {
                        // Setting Normal clears the ReadOnly bit along with every other attribute.
                        // If this fails, the error is only logged and Delete still runs, so
                        // Delete's exception reaches the caller, which DeleteFiles counts as a
                        // failure.
                        fileInfo.Attributes = FileAttributes.Normal;
                    }
                    catch (Exception e)
                    {
                        Logger.Exception(e, Logger.ClientMethodType.Normal);
                    }
                }
                fileInfo.Delete();
            }
        }

        public enum DriveResult
        {
            NotNetwork, //ネットワークドライブでない
            IsNetwork,  //ネットワークドライブである
            UnKnown     //判定できなかった
        }

        /// <summary>
        ///   指定されたフォルダ がネットワークドライブかチェック
        /// </summary>
        /// <param name="directry">フォルダ名（例：C:\MyDocument\... or \\ComputerName\SharedFolder... ）</param>
        /// <returns>DriveResult</returns>
        public static DriveResult NetworkDriveCheck(string directry)
        {
            // Stays UnKnown when the drive cannot be resolved.
            DriveResult result = DriveResult.UnKnown;

            // 共有フォルダのパス（例：\\server\share\...）はネットワークドライブとして判定
            if (2 < directry.Length && directry.Substring(0, 2).Equals("\\\\"))
            {
                return DriveResult.IsNetwork;
            }

            try
            {
                // ドライブ名を取得（例：C:\MyDocument\... -> C:\）
                string drive = Path.GetPathRoot(directry);

                // 取得したドライブ名の先頭の1文字のみを取り出す（例：C:\ -> C）
                string driveLetter = drive.Substring(0, 1);

                // ドライブ情報取得（例：C）
                DriveInfo info = new DriveInfo(driveLetter);
                // ネットワークドライブかどうか確認
                switch (info.DriveType)
                {
                    // ネットワークドライブ
                    case DriveType.Network:
                        // ネットワークドライブ
                        result = DriveResult.IsNetwork;
                        break;

                    // ネットワークドライブではない
                    case DriveType.NoRootDirectory: // フォルダがない
                    // NoRootDirectory, a letter with no volume behind it, is counted as not
                    // network along with the local drive kinds.
                    case DriveType.Removable:       // リムーバルディスク
                    case DriveType.Fixed:           // ハードディスク
                    case DriveType.CDRom:           // CDRom
                    case DriveType.Ram:             // Ram
                        result = DriveResult.NotNetwork;
                        break;

                    case DriveType.Unknown: // 不明
                    default:
                        result = DriveResult.UnKnown;
                        break;
                }
            }
            catch (Exception)
            {
                // A relative path has an empty root, so taking its first character throws and ends
                // here as UnKnown.
                result = DriveResult.UnKnown;
            }

            return result;
        }
    }
}
