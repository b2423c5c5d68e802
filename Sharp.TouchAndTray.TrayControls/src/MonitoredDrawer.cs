/*
 * Extends a drawer so that documents appearing in its watched folder open as sheets, and reports
 * when that folder is renamed or deleted. A Created event registers the path in a counter
 * dictionary. Later Changed events count up until the file is taken as fully copied and opened.
 * When all sheets are to be shown, items added to the list get thumbnails built asynchronously,
 * and the ICacheCreateHandler callback or the item's thumbnail event then opens them. A second
 * watcher on the parent folder catches renames and deletions of the watched folder itself and
 * forwards them on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Sharp.TouchAndTray.ContentsControl;
using Sharp.TouchAndTray.General;

namespace Sharp.TouchAndTray.TrayControls
{
    public class MonitoredDrawer : Drawer, ICacheCreateHandler
    {
        /// <summary>
        /// Maps a full path to the number of Changed events seen since its Created event. It is
        /// guarded by cacheLock because watcher events arrive on thread-pool threads.
        /// </summary>
        private readonly Dictionary<string, int> filesAddedToFolders = new Dictionary<string, int>();
        private readonly object cacheLock = new object();
        /// <summary>
        /// Starts as an unconfigured watcher. StartParentDirectoryWatcher disposes whatever is
        /// stored here before creating a configured one, and StopParentDirectoryWatcher leaves the
        /// field null.
        /// </summary>
        private FileSystemWatcher parentDirectoryWatcher = new FileSystemWatcher();
        public delegate void FolderRenamed(MonitoredDrawer sender, string oldName, string newName);
        public event FolderRenamed OnFolderRenamed = (sender,oldName, newName) => { };
        public event EventHandler<EventArgs> OnFolderRemmoved = (sender, e) => { };

        public delegate bool IsSheetExistsDelegate(string filePath);

        public bool ShowFilesFromMonitoredFolder { get; private set; }
        public bool DisplayAllShetsInWA { get; private set; }
        public bool IsAutomountedUSB { get; private set; }

        private IsSheetExistsDelegate IsSheetExists;


        public MonitoredDrawer(IsSheetExistsDelegate isSheetExists, bool showFilesFromMonitoredFolder, bool displayAllShetsInWA, bool autoMount = false)
            : base(true)
        {
            IsSheetExists = isSheetExists;
            ShowFilesFromMonitoredFolder = showFilesFromMonitoredFolder;
            DisplayAllShetsInWA = displayAllShetsInWA;
            IsAutomountedUSB = autoMount;

            // Additions are hooked from construction on when every sheet is shown, but the handler
            // itself ignores them until the control is loaded.
            if (DisplayAllShetsInWA)
            {
                ItemDataSource.CollectionChanged += new NotifyCollectionChangedEventHandler(ItemDataSource_CollectionChanged);
            }

            Unloaded += MonitoredDrawer_Unloaded;  
        }

        /// <summary>
        /// Set by the Unloaded event and by UnLoad, and cleared by Load. ImageCacheCompleteHandler
        /// checks it, so thumbnails finishing after the drawer is gone do not open sheets.
        /// </summary>
        private bool unloaded = false;

        void MonitoredDrawer_Unloaded(object sender, RoutedEventArgs e)
        {
            // The handler detaches itself, so it runs once for the single subscription made in the
            // constructor.
            Unloaded -= MonitoredDrawer_Unloaded;
            unloaded = true;
        }

        private void ItemDataSource_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {

            // Only Add actions while loaded are handled; removals, resets and moves are ignored.
            if (IsLoaded && e.Action == NotifyCollectionChangedAction.Add && 0 < e.NewItems.Count)
            {
                foreach (var item in e.NewItems)
                {
                    var newItem = (DrawerItem)item;
                    // Removing before adding keeps a single subscription even if Load or an
                    // earlier addition already attached it, so one thumbnail event opens the sheet
                    // once.
                    newItem.OnFileThumbnailUpdated -= newItem_OnThumbnailUpdate;
                    newItem.OnFileThumbnailUpdated += newItem_OnThumbnailUpdate;
                    // Passing this drawer as the handler means ContentsManager reports completion
                    // through ImageCacheCompleteHandler below.
                    ContentsManager.CreateThumbnailAsync(newItem.FilePath, this);
                }
            }
        }

        private void newItem_OnThumbnailUpdate(object sender, EventArgs e)
        {
            var item = sender as DrawerItem;
            if (item != null)
            {
                // Detaching before opening stops a later thumbnail refresh of the same item from
                // opening it again.
                item.OnFileThumbnailUpdated -= newItem_OnThumbnailUpdate;
                OpenDrawerItemAsSheet(item);
            }
        }


        public override void Load()
        {
            base.Load();
            unloaded = false;

            // watcher comes from Drawer; when it is null, no thumbnails are requested and no list
            // handler is attached here.
            if (watcher != null)
            {
                if (DisplayAllShetsInWA)
                {
                    foreach (var item in ItemDataSource)
                    {
                        Action finish = null;
                        var newItem = (DrawerItem)item;

                        // Items without a thumbnail get one built and open when it is ready. Items
                        // that already have one open after a 200 ms delay on the UI thread.
                        if (!ContentsManager.IsCreated(newItem.FilePath, ContentsManager.ContentsType.Thumbnail))
                        {
                            newItem.OnFileThumbnailUpdated -= newItem_OnThumbnailUpdate;
                            newItem.OnFileThumbnailUpdated += newItem_OnThumbnailUpdate;
                            ContentsManager.CreateThumbnailAsync(newItem.FilePath, this);
                        }
                        else
                        {
                            if (finish == null)
                            {
                                finish = () =>
                                {
                                    OpenDrawerItemAsSheet(newItem);
                                };
                            }
                            PlatformUtility.ActionDelayUiThread(finish, 200);
                        }
                    }
                }
                // UnLoad detached the list handler, including the constructor's, so it is attached
                // again here, and only once when both flags are set.
                if (ShowFilesFromMonitoredFolder || DisplayAllShetsInWA)
                {
                    ItemDataSource.CollectionChanged -= ItemDataSource_CollectionChanged;
                    ItemDataSource.CollectionChanged += new NotifyCollectionChangedEventHandler(ItemDataSource_CollectionChanged);
                }
            }
        }

        /// <summary>
        /// unloaded is set first so callbacks still in flight stop opening sheets. The list, the
        /// Changed handler and every item's thumbnail handler are detached before the base unload
        /// runs.
        /// </summary>
        public override void UnLoad()
        {
            unloaded = true;

            if (watcher != null)
            {
                ItemDataSource.CollectionChanged -= ItemDataSource_CollectionChanged;
                watcher.Changed -= Watcher_Changed;
                
                foreach (var item in ItemDataSource)
                {
                    var newItem = (DrawerItem)item;
                    newItem.OnFileThumbnailUpdated -= newItem_OnThumbnailUpdate;
                }
            }
            base.UnLoad();
        }


        protected void OpenDrawerItemAsSheet(string filePath)
        {
            foreach (DrawerItem item in ItemDataSource)
            {
                // The match is case-insensitive under the current culture. Only the first matching
                // item opens, and an unknown path does nothing.
                if (item.FilePath.Equals(filePath, StringComparison.CurrentCultureIgnoreCase))
                {
                    item.OnFileThumbnailUpdated -= newItem_OnThumbnailUpdate;
                    OpenDrawerItemAsSheet(item);
                    break;
                }
            }
        }

        /// <summary>
        /// Paths not registered by a Created event are ignored. Each Changed event raises the
        /// count, and the file opens on the third: Created sets 0, then Changed gives 1, 2 and 3,
        /// and 3 &gt; 2 removes the entry and opens it.
        /// </summary>
        private void CheckIfFileIsCompletelyCopied(string filePath, DrawerItem item)
        {
            // leave the files in the cache for two extra monitor cycles
            // to avoid issues with last file being open but copying slow on network locations
            lock (cacheLock)
            {
                if (filesAddedToFolders.ContainsKey(filePath))
                {
                    var count = filesAddedToFolders[filePath] + 1;

                    filesAddedToFolders[filePath] = count;

                    if (count > 2)
                    {
                        filesAddedToFolders.Remove(filePath);

                        // 無名ページでドラアワーからファイルを操作した際に発生するIOエラーを回避
                        // if item param is not null, use it instead of generating new DrawerItem object
                        if(item != null)
                        {
                            // Watcher threads call this: the sheet opens later on the UI thread.
                            Dispatcher.BeginInvoke((Action)(() => OpenDrawerItemAsSheet(item)));
                        }
                        else
                        {
                            Dispatcher.BeginInvoke((Action)(() => OpenDrawerItemAsSheet(filePath)));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A repeated Created event for the same path resets its count to 0, restarting the wait
        /// for three Changed events.
        /// </summary>
        private void AddToCache(string filePath)
        {
            lock (cacheLock)
            {
                if (filesAddedToFolders.ContainsKey(filePath))
                {
                    filesAddedToFolders[filePath] = 0;
                }
                else
                {
                    filesAddedToFolders.Add(filePath, 0);
                }
            }
        }


        private void Watcher_Changed(object source, FileSystemEventArgs e)
        {
            // Names that FileUtility classifies as an Invalid document type are dropped before any
            // counting.
            if (FileUtility.GetDocumentType(e.Name) == FileUtility.DocumentType.None)
            {
                return;
            }

            switch (e.ChangeType)
            {
                // No item is at hand here, so the later open looks the item up by path.
                case WatcherChangeTypes.Changed: CheckIfFileIsCompletelyCopied(e.FullPath, null); break;
            }
        }

        private void Watcher_Created(object source, FileSystemEventArgs e)
        {
            if (FileUtility.GetDocumentType(e.Name) == FileUtility.DocumentType.None)
            {
                return;
            }

            switch (e.ChangeType)
            {
                case WatcherChangeTypes.Created: AddToCache(e.FullPath); break;
            }
        }
        #region ManagerCacheクラス 無名ページのサムネイル生成に使用
        /// <summary>
        /// ContentsManager calls this after CreateThumbnailAsync. On success while still loaded, it
        /// opens the sheet matching documentPath. Failed results are ignored, and exceptions are
        /// logged under the Render type instead of reaching the caller.
        /// </summary>
        public void ImageCacheCompleteHandler(
            string documentPath,        // startでの指定と同じ文言がはいります。
            ContentsManager.Result result,
            ContentsManager.ContentsType kind,
            string outFile,             // キャッシュされたファイルがある場合は、そのパスがはいります。
                                        //   ただし、メモリキャッシュの場合は、outFile、outMap、dataはemptyになります。
            int allCount,               // ページ数がはいります。（文言とページ数は同じ画像使う場合は同じ数になります。）
            int createdCount,           // この回作られたページ数がはいります。
            System.Drawing.Size size,   // この回作られましたPDFドキュメントのサイズが、入ります。
            int pageNum                 // 実際にキャッシュが作成された場合にページ番号がはいります。
            )
        {
            if (result == ContentsManager.Result.Success && !unloaded)
            {
                try
                {
                    OpenDrawerItemAsSheet(documentPath);
                }
                catch (Exception exception)
                {
                    Logger.Exception(exception, Logger.ClientMethodType.Render);
                }
            }
        }

        /// <summary>
        /// Asks for no password: false ends the request.
        /// </summary>
        public bool PdfPasswordRequest(string documentPath, ref string password)
        {
            return false;
        }

        public void MsOfficePasswordDialogNotify(
            string documentPath,            // パスワードを要求したファイルのパスが返ります。
            bool isVisible,                 // 求パスワードダイアログの表示状態が返ります。
            bool isPasswordSuccess          // PDFパスワード認証結果が返ります。
            )
        {
        }

        public void PdfPasswordError(string documentPath)
        {
        }

        #endregion
        #region Directory/File Monitor for Processing Deletions/Renames

        /// <summary>
        /// FolderPath comes from Drawer. Watching its parent with a DirectoryName filter and the
        /// folder's own name as Filter limits events to the watched folder itself; for
        /// "Shared\Scans" it watches "Shared" with filter "Scans". A path with no parent, such as a
        /// drive root, creates no watcher.
        /// </summary>
        private void StartParentDirectoryWatcher()
        {
            if (parentDirectoryWatcher != null)
            {
                StopParentDirectoryWatcher();
            }

            DirectoryInfo parentDirectory = Directory.GetParent(FolderPath);
            if (parentDirectory != null)
            {
                string parentDirectoryPath = parentDirectory.FullName;

                /* Set the Filter property to the same filter as the filter in the "watcher" filesystemwatcher */
                /* If the monitored folder is renamed, only the parent directory watcher will be fired for directory renames */
               
                parentDirectoryWatcher = new FileSystemWatcher()
                {
                    Path = parentDirectoryPath,
                    NotifyFilter = NotifyFilters.DirectoryName,
                    Filter = Path.GetFileName(FolderPath)
                };

                // Add event handlers for the parent directory Changed and Renamed events
                parentDirectoryWatcher.Deleted += new FileSystemEventHandler(Parent_Directory_Watcher_Changed);
                parentDirectoryWatcher.Renamed += new RenamedEventHandler(Parent_Directory_Watcher_Renamed);
                // Errors from the parent watcher take the same handling as the main watcher's.
                parentDirectoryWatcher.Error += new ErrorEventHandler(Parent_Directory_Watcher_Error);

                // Begin watching.
                parentDirectoryWatcher.EnableRaisingEvents = true;
            }


        }

        /// <summary>
        /// Once the field is null, further calls return at once.
        /// </summary>
        public void StopParentDirectoryWatcher()
        {
            if (parentDirectoryWatcher == null)
            {
                return;
            }

            parentDirectoryWatcher.EnableRaisingEvents = false;
            parentDirectoryWatcher.Dispose();
            parentDirectoryWatcher = null;
        }


        /// <summary>
        /// The base watcher starts first, then the parent watcher, which reads the current
        /// FolderPath.
        /// </summary>
        public override void StartWatcher()
        {
            base.StartWatcher();
            watcher.Created += Watcher_Created;
            watcher.Changed += Watcher_Changed;
            StartParentDirectoryWatcher();
        }

        public override void StopWatcher()
        {
            base.StopWatcher();
            StopParentDirectoryWatcher();
        }

        private void Parent_Directory_Watcher_Error(object sender, ErrorEventArgs e)
        {
            /* Method just calls the watcher error so they handle the same */
            watcher_Error(sender, e);
        }

        /// <summary>
        /// Watcher events arrive off the UI thread, so the work is queued on the Dispatcher. Both
        /// watchers stop before OnFolderRemmoved is raised with the deletion arguments.
        /// </summary>
        private void Parent_Directory_Watcher_Changed(object source, FileSystemEventArgs e)
        {
            switch (e.ChangeType)
            {
                case WatcherChangeTypes.Deleted:
                    {
                        /* Parent directory watcher can only detect "Deleted" events */
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            StopWatcher();
                            OnFolderRemmoved(this, e);
                        }));
                        break;
                    }
            }
        }

        private void Parent_Directory_Watcher_Renamed(object source, RenamedEventArgs e)
        {
            // After both watchers stop, subscribers get the old and new folder names relative to
            // the parent. Only the parent watcher is restarted here, and it reads FolderPath
            // afresh, so it watches whatever path the drawer holds once OnFolderRenamed
            // subscribers return.
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                /* stopWatcher() will also stop the ParentDirectoryWatcher*/
                StopWatcher();
                OnFolderRenamed(this, e.OldName, e.Name);
                StartParentDirectoryWatcher();
            }));
        }


        #endregion
    }
}
