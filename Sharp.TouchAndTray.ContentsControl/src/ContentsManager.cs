/*
 * Centre of the document cache. Open sets the cache root and opens its SQLite DB (cache.db, with a
 * record and a folder <root>\<guid>\{image,thumb,isf} per document); Close closes it, which backs
 * it up. Thumbnail and page-image requests pick a cache creator by document type, fill it from the
 * document's record and wait in a priority queue; at most MaxRunning run at once. When one
 * completes (on the UI thread, where StartAsync started its worker) the DB flags are updated and
 * every handler gets the closing callback: allCount 0, createdCount 0, pageNum 0, with the job's
 * result. The other members read and write the cache for the sheets and the tray.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Sharp.TouchAndTray.ContentsControl.Properties;
using Sharp.TouchAndTray.General;

namespace Sharp.TouchAndTray.ContentsControl
{
    /// <summary>
    /// Manages the cache of every document's images, ink files and attributes.
    /// </summary>
    public static class ContentsManager
    {
        #region Types
        /// <summary>One record of t_cache_info.</summary>
        public class CacheInfo
        {
            public string DocumentPath { get; set; }
            /// <summary>Name (a GUID) of the document's folder under the root.</summary>
            public string FolderName { get; set; }
            /// <summary>The document's last write time when the record was written.</summary>
            public DateTime TimeStamp { get; set; }
            public bool CreatedThumb { get; set; }
            public bool CreatedImage { get; set; }
            /// <summary>Page size in pixels at 96 dpi.</summary>
            public Size PageSize { get; set; }
            public int PageCount { get; set; }
            public DocAttribute Attribute { get; set; }
            /// <summary>"#AARRGGBB", or empty when none is set.</summary>
            public string TitleColor { get; set; }
        }

        /// <summary>Result of a cache job.</summary>
        public enum Result
        {
            Success,
            Error,
            LowMemory,
            /// <summary>The document gave no page.</summary>
            ErrPageZero,
            /// <summary>The document is password-protected.</summary>
            Protected,
            Cancel,
        }

        /// <summary>Kind of cache content: the first-page thumbnail or the page images.</summary>
        public enum ContentsType
        {
            Thumbnail,
            PageImage,
        }

        /// <summary>Document attributes, stored as int in the attribute column.</summary>
        [Flags]
        public enum DocAttribute
        {
            None = 0,
            EditProtected = 1,
            Printable = 2,
        }

        /// <summary>What DeleteContents deletes.</summary>
        public enum DeleteParam
        {
            /// <summary>The record and the whole cache folder.</summary>
            All,
        }
        #endregion

        #region State
        /// <summary>The cache DB opened on rootFolder; null until Open succeeds.</summary>
        internal static CacheDBAccess dbAccess;

        /// <summary>Cache root: holds cache.db and one folder per document.</summary>
        internal static string rootFolder;

        /// <summary>Non-null while the cache is being cleaned; ink calls are refused meanwhile.</summary>
        internal static BackgroundWorker cleanerWorker;

        /// <summary>Box the first-page thumbnail is fitted into, in pixels.</summary>
        public static Size ThumbnailSize = new Size(256, 256);

        /// <summary>Page size used where none is known (A4 at 96 dpi).</summary>
        public static Size DefaultPageSize = new Size(794, 1123);

        /// <summary>Number of creators that run at once.</summary>
        private const int MaxRunning = 2;

        private static readonly object jobLock = new object();
        private static readonly PriorityQueue<ImageCacheCreator> waiting = new PriorityQueue<ImageCacheCreator>();
        private static readonly List<ImageCacheCreator> running = new List<ImageCacheCreator>();
        private static long offerCount;
        #endregion

        #region Start and end
        /// <summary>
        /// Sets the cache root and opens its DB (at the program's start). A DB that does not open
        /// or fails the check is restored from the newest backup that passes it.
        /// </summary>
        /// <returns>true when the DB is open</returns>
        public static bool Open(string folderPath)
        {
            Directory.CreateDirectory(folderPath);
            rootFolder = folderPath;
            var access = new CacheDBAccess();
            if ((access.Open(folderPath) && access.DBCheck()) || access.Restoration(folderPath))
            {
                dbAccess = access;
                return true;
            }
            // A DB that neither opens nor restores is not kept open half-way.
            access.Close();
            dbAccess = null;
            return false;
        }

        /// <summary>
        /// Closes the DB and backs it up into the cache root, and ends the PDF creators' shared
        /// state (at the program's end).
        /// </summary>
        public static void Close()
        {
            PdfImageCacheCreator.Finish();
            if (dbAccess != null)
            {
                dbAccess.Close(rootFolder);
            }
            dbAccess = null;
        }
        #endregion

        #region Cache records
        public static CacheInfo GetCacheInfo(string documentPath)
        {
            return dbAccess == null ? null : dbAccess.GetCacheInfo(documentPath);
        }

        /// <summary>Page count recorded for the document (0 when none is).</summary>
        public static int GetAllPageCount(string documentPath)
        {
            CacheInfo info = GetCacheInfo(documentPath);
            return info == null ? 0 : info.PageCount;
        }

        public static Size GetPageSize(string documentPath)
        {
            return dbAccess.GetPageSize(documentPath);
        }

        public static bool IsCreated(string documentPath, ContentsType type)
        {
            CacheInfo info = GetCacheInfo(documentPath);
            return info != null && (type == ContentsType.Thumbnail ? info.CreatedThumb : info.CreatedImage);
        }

        public static bool GetAttribute(string documentPath, DocAttribute attribute)
        {
            CacheInfo info = GetCacheInfo(documentPath);
            return info != null && (info.Attribute & attribute) == attribute;
        }

        public static void SetTitleColor(string documentPath, Color color)
        {
            Register(documentPath);
            dbAccess.UpdateTitleColor(documentPath, color);
        }

        public static Color? GetTitleColor(string documentPath)
        {
            return dbAccess.GetTitleColor(documentPath);
        }

        public static Dictionary<string, string> GetCustomAttributes(string documentPath)
        {
            return dbAccess.GetCustomAttributes(documentPath);
        }

        public static void SetCustomAttribute(string documentPath, string attributeType, string attributeValue)
        {
            dbAccess.UpdateCustomAttribute(documentPath, attributeType, attributeValue);
        }

        /// <summary>Records the document's write time again, so a save of our own is not taken for an outside edit.</summary>
        public static void UpdateTimeStamp(string documentPath)
        {
            CacheInfo info = GetCacheInfo(documentPath);
            if (info != null)
            {
                dbAccess.UpdateInfo(documentPath, info.CreatedThumb, info.CreatedImage);
            }
        }
        #endregion

        #region Folders and files
        /// <summary>Creates a document's cache folder with its image, thumb and isf subfolders.</summary>
        public static void CreateFolder(string folderPath)
        {
            Directory.CreateDirectory(Path.Combine(folderPath, "image"));
            Directory.CreateDirectory(Path.Combine(folderPath, "thumb"));
            Directory.CreateDirectory(Path.Combine(folderPath, "isf"));
        }

        /// <summary>
        /// Deletes the document's record and cache folder. Its queued jobs are dropped (their
        /// handlers get Cancel); running ones are aborted and delete the folder when they stop.
        /// </summary>
        /// <param name="option">not read: no caller gives it a meaning</param>
        public static void DeleteContents(string documentPath, DeleteParam param, bool option)
        {
            CacheInfo info = GetCacheInfo(documentPath);
            if (info == null)
            {
                return;
            }
            List<ImageCacheCreator> queued;
            List<ImageCacheCreator> current;
            lock (jobLock)
            {
                queued = waiting.FindAll(c => IsSamePath(c, documentPath), true);
                current = running.FindAll(c => IsSamePath(c, documentPath));
            }
            current.ForEach(c => c.SetAbortByDelete(true));
            queued.ForEach(c => Finish(c, Result.Cancel, null));
            dbAccess.DeleteRecord(documentPath);
            if (current.Count == 0)
            {
                FileUtility.deleteFolder(Path.Combine(rootFolder, info.FolderName));
            }
        }

        /// <summary>Work folder for building a PDF of the document; null when it has no record.</summary>
        public static string GetPdfTempDirectry(string documentPath)
        {
            CacheInfo info = GetCacheInfo(documentPath);
            return info == null ? null : Directory.CreateDirectory(Path.Combine(rootFolder, info.FolderName, "pdf")).FullName;
        }

        /// <summary>The page images (image\P00001.png ...).</summary>
        /// <param name="isSort">true to list them in page order</param>
        public static List<string> GetImageFileList(string documentPath, bool isSort)
        {
            List<string> files = ListFiles(documentPath, "image", "P?????.png");
            if (isSort)
            {
                files.Sort(StringComparer.OrdinalIgnoreCase);
            }
            return files;
        }

        /// <summary>The small per-page images (thumb\T00001.png ...), in page order.</summary>
        public static List<string> GetThumnailList(string documentPath)
        {
            List<string> files = ListFiles(documentPath, "thumb", "T?????.png");
            files.Sort(StringComparer.OrdinalIgnoreCase);
            return files;
        }

        /// <summary>The small image of one page, or an empty list.</summary>
        public static List<string> GetThumnailList(string documentPath, int pageNum)
        {
            return ListFiles(documentPath, "thumb", $"T{pageNum:D5}.png");
        }

        /// <summary>
        /// Pages, of the recorded page count, that have no page image yet; null without a record.
        /// </summary>
        public static List<int> GetRestOfPages(string documentPath)
        {
            CacheInfo info = GetCacheInfo(documentPath);
            if (info == null)
            {
                return null;
            }
            var created = new HashSet<int>(GetImageFileList(documentPath, false).Select(GetPageNumFromFileName));
            return Enumerable.Range(1, info.PageCount).Where(page => !created.Contains(page)).ToList();
        }

        /// <summary>Page number of a cache file name: "P00012.isf" gives 12; 0 when there is none.</summary>
        public static int GetPageNumFromFileName(string fileName)
        {
            string name = Path.GetFileNameWithoutExtension(fileName);
            int pageNum;
            return name.Length > 1 && int.TryParse(name.Substring(1), out pageNum) ? pageNum : 0;
        }

        /// <summary>The document's thumbnail (thumb\P00001.png), or null.</summary>
        public static BitmapImage GetThumnail(string documentPath)
        {
            string path = ThumbnailPath(documentPath);
            return path != null && File.Exists(path) ? ImageUtility.GetBitmapForFile(path) : null;
        }

        public static void SaveThumbnail(string documentPath, BitmapSource image)
        {
            Register(documentPath);
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using (FileStream stream = new FileStream(ThumbnailPath(documentPath), FileMode.Create))
            {
                encoder.Save(stream);
            }
            dbAccess.UpdateThumbInfo(documentPath, true);
        }

        /// <summary>Stores the key icon as the thumbnail of a password-protected document.</summary>
        public static void SaveThumbnailToKeyIcon(string documentPath)
        {
            SaveThumbnail(documentPath, ImageUtility.BmpToBitmapImage(Resources.key_s));
        }

        private static string ThumbnailPath(string documentPath)
        {
            CacheInfo info = GetCacheInfo(documentPath);
            return info == null ? null : Path.Combine(rootFolder, info.FolderName, "thumb", "P00001.png");
        }

        private static List<string> ListFiles(string documentPath, string subFolder, string pattern)
        {
            CacheInfo info = GetCacheInfo(documentPath);
            string folder = info == null ? null : Path.Combine(rootFolder, info.FolderName, subFolder);
            return folder != null && Directory.Exists(folder) ? Directory.GetFiles(folder, pattern).ToList() : new List<string>();
        }

        /// <summary>The document's record, created with its folder when missing.</summary>
        private static CacheInfo Register(string documentPath)
        {
            CacheInfo info = dbAccess.GetCacheInfo(documentPath);
            if (info == null)
            {
                Guid guid = Guid.NewGuid();
                dbAccess.Insert(documentPath, guid, false, false, DocAttribute.None);
                CreateFolder(Path.Combine(rootFolder, guid.ToString()));
                info = dbAccess.GetCacheInfo(documentPath);
            }
            return info;
        }
        #endregion

        #region Image jobs
        /// <summary>Asks for the first-page thumbnail.</summary>
        public static void CreateThumbnailAsync(string documentPath, ICacheCreateHandler handler)
        {
            Request(documentPath, handler, ImageCacheCreator.WorkKinds.Thumbnail, ImageCacheCreator.WorkPriority.Middle, null, null);
        }

        /// <summary>Asks for page images: the pages in restPages, or all when it is null.</summary>
        public static void CreatePageImageAsync(string documentPath, ICacheCreateHandler handler, CancellationToken token, bool high, List<int> restPages)
        {
            Request(documentPath, handler, restPages == null ? ImageCacheCreator.WorkKinds.All : ImageCacheCreator.WorkKinds.PageImage,
                high ? ImageCacheCreator.WorkPriority.High : ImageCacheCreator.WorkPriority.Low, token, restPages);
        }

        /// <summary>Drops the document's queued job of that kind (its handlers get Cancel) and cancels the running ones.</summary>
        public static void CancelAsync(string documentPath, ContentsType type)
        {
            List<ImageCacheCreator> queued;
            List<ImageCacheCreator> current;
            lock (jobLock)
            {
                queued = waiting.FindAll(c => IsJob(c, documentPath, type), true);
                current = running.FindAll(c => IsJob(c, documentPath, type));
            }
            current.ForEach(c => c.CancelAsync());
            queued.ForEach(c => Finish(c, Result.Cancel, null));
        }

        /// <summary>
        /// Adds the handler to a queued or running job for the same document and kind (not one that
        /// was cancelled or aborted), else queues a new creator. A document type that no creator
        /// handles gets the closing Error at once.
        /// </summary>
        private static void Request(string documentPath, ICacheCreateHandler handler, ImageCacheCreator.WorkKinds kind,
            ImageCacheCreator.WorkPriority priority, CancellationToken? token, List<int> restPages)
        {
            ContentsType type = TypeOf(kind);
            ImageCacheCreator creator;
            lock (jobLock)
            {
                creator = waiting.Find(c => IsJob(c, documentPath, type));
                if (creator == null)
                {
                    creator = running.Find(c => IsJob(c, documentPath, type) && !c.AbortDelete && !c.IsCancelCalled());
                }
                if (creator == null)
                {
                    creator = NewCreator(FileUtility.GetDocumentType(documentPath));
                    if (creator != null)
                    {
                        CacheInfo info = Register(documentPath);
                        creator.CacheInfo = info;
                        creator.DocumentPath = documentPath;
                        creator.ContentsFolderId = Guid.Parse(info.FolderName);
                        creator.ContentsFolderPath = Path.Combine(rootFolder, info.FolderName);
                        creator.WorkKind = kind;
                        creator.Priority = priority;
                        creator.OfferNumber = ++offerCount;
                        creator.RestPages = restPages;
                        creator.Token = token;
                        creator.RunWorkerCompleted += Creator_RunWorkerCompleted;
                        waiting.Offer(creator);
                    }
                }
                if (creator != null)
                {
                    creator.UserCallBacks.Add(handler);
                }
            }
            if (creator == null)
            {
                handler.ImageCacheCompleteHandler(documentPath, Result.Error, type, null, 0, 0, System.Drawing.Size.Empty, 0);
                return;
            }
            StartNext();
        }

        private static ImageCacheCreator NewCreator(FileUtility.DocumentType documentType)
        {
            switch (documentType)
            {
                case FileUtility.DocumentType.PDF:
                    return new PdfImageCacheCreator();
                case FileUtility.DocumentType.MSOffice:
                    return new MSOfficeImageCacheCreator();
                case FileUtility.DocumentType.Tiff:
                    return new TiffImageCacheCreator();
                case FileUtility.DocumentType.Image:
                    return new PictureImageCacheCreator();
                case FileUtility.DocumentType.Movie:
                    return new MoveImageCacheCreator();
                case FileUtility.DocumentType.Note:
                    return new NoteImageCacheCreator();
            }
            return null;
        }

        /// <summary>Starts queued creators, first in priority first, while fewer than MaxRunning run.</summary>
        private static void StartNext()
        {
            lock (jobLock)
            {
                while (running.Count < MaxRunning && waiting.Count > 0)
                {
                    ImageCacheCreator next = waiting.Poll();
                    waiting.Remove(next);
                    running.Add(next);
                    next.StartAsync();
                }
            }
        }

        /// <summary>
        /// A creator has finished (on the UI thread). On success the DB flags and page size are
        /// updated; a job aborted by a delete removes its folder and ends as Cancel. The next job
        /// starts before the handlers are told.
        /// </summary>
        private static void Creator_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            var creator = (ImageCacheCreator)sender;
            var info = e.Cancelled || e.Error != null ? null : e.Result as ImageCacheCreator.CompleteInfo;
            Result result = e.Cancelled || creator.AbortDelete ? Result.Cancel : info == null ? Result.Error : info.Result;
            if (e.Error != null)
            {
                Logger.Exception(e.Error, Logger.ClientMethodType.Contents);
            }
            lock (jobLock)
            {
                running.Remove(creator);
            }
            if (creator.AbortDelete)
            {
                if (creator.IsDeleteFolder)
                {
                    FileUtility.deleteFolder(creator.ContentsFolderPath);
                }
            }
            else if (result == Result.Success)
            {
                if (creator.WorkKind == ImageCacheCreator.WorkKinds.Thumbnail)
                {
                    dbAccess.UpdateThumbInfo(creator.DocumentPath, true);
                }
                else
                {
                    dbAccess.UpdateImageInfo(creator.DocumentPath, true, info.DocAttribute);
                }
                if (info.PageSize.Width > 0 && info.PageSize.Height > 0)
                {
                    dbAccess.UpdatePageSize(creator.DocumentPath, (int)info.PageSize.Width, (int)info.PageSize.Height);
                }
            }
            StartNext();
            Finish(creator, result, info);
        }

        /// <summary>Sends every handler the closing callback (allCount 0, createdCount 0) and disposes the creator.</summary>
        private static void Finish(ImageCacheCreator creator, Result result, ImageCacheCreator.CompleteInfo info)
        {
            ContentsType type = TypeOf(creator.WorkKind);
            string outFile = type == ContentsType.Thumbnail ? creator.ThumbFolderPath + "\\P00001.png" : null;
            var size = info == null ? System.Drawing.Size.Empty : new System.Drawing.Size((int)info.PageSize.Width, (int)info.PageSize.Height);
            foreach (ICacheCreateHandler cb in creator.UserCallBacks)
            {
                cb.ImageCacheCompleteHandler(creator.DocumentPath, result, type, outFile, 0, 0, size, 0);
            }
            creator.Dispose();
        }

        private static bool IsSamePath(ImageCacheCreator creator, string documentPath)
        {
            return creator.DocumentPath.Equals(documentPath, StringComparison.CurrentCultureIgnoreCase);
        }

        private static bool IsJob(ImageCacheCreator creator, string documentPath, ContentsType type)
        {
            return IsSamePath(creator, documentPath) && TypeOf(creator.WorkKind) == type;
        }

        private static ContentsType TypeOf(ImageCacheCreator.WorkKinds kind)
        {
            return kind == ImageCacheCreator.WorkKinds.Thumbnail ? ContentsType.Thumbnail : ContentsType.PageImage;
        }
        #endregion
    }
}
