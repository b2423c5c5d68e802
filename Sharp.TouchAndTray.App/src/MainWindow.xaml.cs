/*
 * The program's window. Once it has its size it sets the statics the parts read, starts the
 * drawers on their folders (from the command line, else under the user's profile) and the scanner
 * folder's watcher, loads the newest layout of the layouts folder, and starts the animation the
 * command line names, else the one its settings file (written at the end) names. It answers the
 * parts' events: a file a drawer hands on becomes the sheet of its document type on the work area,
 * a layout from the layout drawer is loaded, and the work area's layout is saved into the layouts
 * folder at the end (a .png of the work area beside it is what the layout drawer lists, and the
 * sheets' ink is kept in a folder of the layout's name, which goes back into the cache when the
 * layout is loaded). A double tap on a document opens its page list, from which a page is shown
 * full screen or picked for the document; a double tap on a movie plays or pauses it. The row of
 * sheet tools acts on the sheet last raised (ink, canvas transparency, PDF, capture into the
 * temporary drawer); a sheet's colour marker or title icon chooses its colour label, and a
 * four-finger touch on the background gathers the sheets of the label last chosen.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Sharp.TouchAndTray.ContentsControl;
using Sharp.TouchAndTray.General;
using Sharp.TouchAndTray.TrayControls;
using Sharp.TouchAndTray.WorkareaControls;
using Sharp.TouchAndTray.WorkareaControls.Animations;
using Sharp.TouchAndTray.WorkareaControls.Sheets;

namespace Sharp.TouchAndTray.App
{
    public partial class MainWindow : Window
    {
        private readonly string[] args;
        private readonly LayoutDrawer layoutDrawer = new LayoutDrawer();
        private readonly TemporaryDrawer temporaryDrawer = new TemporaryDrawer();
        private readonly MonitoredDrawer monitoredDrawer;
        private readonly UsbDrawer usbDrawer;
        private readonly RawFolderMonitor usbMonitor = new RawFolderMonitor(1000);
        private string layoutsFolder;
        private AnimationsFrameManager animations;

        /// <summary>
        /// The animation settings: read at start unless the command line names an animation,
        /// written at exit.
        /// </summary>
        private static readonly string AnimationFile = Path.Combine(App.DataFolder, "Animation.xml");
        /// <summary>
        /// The sheet last raised on the work area, on which the sheet tools act.
        /// </summary>
        private SheetBase activeSheet;
        /// <summary>
        /// The document whose page list is open.
        /// </summary>
        private Document pageViewDocument;
        /// <summary>
        /// The colour label last chosen, whose sheets a four-finger touch gathers.
        /// </summary>
        private Color chosenColor;

        /// <summary>
        /// args: -layouts, -monitored and -scanner, each followed by a folder, and -animate followed
        /// by an animation (read by AnimationsFrameManager).
        /// </summary>
        public MainWindow(string[] args)
        {
            InitializeComponent();
            this.args = args;
            monitoredDrawer = new MonitoredDrawer(IsSheetExists, true, false);
            usbDrawer = new UsbDrawer(IsSheetExists, true, false, true);
            foreach (Drawer drawer in new Drawer[] { layoutDrawer, temporaryDrawer, monitoredDrawer, usbDrawer })
            {
                tray.Children.Add(drawer);
            }
            layoutDrawer.OnOpenDrawerItemAsSheet += LayoutDrawer_OnOpenDrawerItemAsSheet;
            temporaryDrawer.OnOpenDrawerItemAsSheet += Drawer_OnOpenDrawerItemAsSheet;
            monitoredDrawer.OnOpenDrawerItemAsSheet += MonitoredDrawer_OnOpenDrawerItemAsSheet;
            usbDrawer.OnOpenDrawerItemAsSheet += MonitoredDrawer_OnOpenDrawerItemAsSheet;
            monitoredDrawer.OnFolderRenamed += MonitoredDrawer_OnFolderRenamed;
            monitoredDrawer.OnFolderRemmoved += (sender, e) => monitoredDrawer.UnLoad();
            usbMonitor.OnFolderStateChanged += UsbMonitor_OnFolderStateChanged;

            workAreaView.OnLayoutLoaded += WorkAreaView_OnLayoutLoaded;
            workAreaView.OnLayoutSaved += WorkAreaView_OnLayoutSaved;
            workAreaView.OnItemStack += WorkAreaView_OnItemStack;
            workAreaView.OnRemoveItemByAllClear += (sender, e) => Unload(e.RemoveItem.Content as SheetBase);
            workAreaView.OnMFPCreated += WorkAreaView_OnMFPFile;
            workAreaView.OnMFPRenamed += WorkAreaView_OnMFPFile;
            workAreaView.OnMFPChanged += WorkAreaView_OnMFPChanged;
            pageView.OnFullScreen += (sender, e) => fullScreenView.Show(e.DocumentPath, e.PageNumber);
            pageView.OnClosed += (sender, e) => pageViewDocument.PageJump(pageView.LatestSelectedPageNumber);
            workAreaView.OnFourPointTouched += WorkAreaView_OnFourPointTouched;
        }

        /// <summary>
        /// Where a new sheet goes: the middle of the work area.
        /// </summary>
        private Point Middle
        {
            get { return new Point(workAreaView.ActualWidth / 2, workAreaView.ActualHeight / 2); }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Sizes follow the window's inside; layouts and sheet XML keep them in Full HD units.
            Size size = ((FrameworkElement)Content).RenderSize;
            WorkAreaView.DisplayRatio = new Point(size.Width / 1920, size.Height / 1080);
            double side = Math.Min(size.Width, size.Height);
            WorkAreaViewItem.MaxSize = size;
            WorkAreaViewItem.ProtrudeSize = side / 10;
            // StatusBarHeight is SheetTitle.TitleHeight.
            SheetBase.StatusBarHeight = size.Height / 36;
            SheetBase.DispMinSize = new Size(side / 8, side / 8);
            SheetBase.MarkerAlpah = 0x80;
            // The slider's canvas transparency lays white over the sheet at any value from 0 to 1.
            SheetBase.HWCanvasTransparencyColor = Colors.White;
            SheetBase.HWCanvasTransparencyThresholdValue = 1;
            Browser.DefaultBrowserInitialSize = ContentsManager.DefaultPageSize;
            EmptySheet.GetDisplayRectCallback = () =>
                new Rect(PointToScreen(new Point()), PointToScreen(new Point(size.Width, size.Height)));
            pageView.ResolutionSettings(WorkAreaView.DisplayRatio.X, WorkAreaView.DisplayRatio.Y);

            workAreaView.MFPFolderPath = Folder("-scanner", "Scanner");
            workAreaView.StartWatcher();
            layoutsFolder = Folder("-layouts", "Layouts");
            Mount(layoutDrawer, layoutsFolder);
            Mount(temporaryDrawer, Folder(null, "Temporary"));
            Mount(monitoredDrawer, Folder("-monitored", "Monitored"));
            foreach (Drawer drawer in tray.Children)
            {
                drawer.HistoryFilePath = Path.Combine(App.DataFolder, drawer.GetType().Name + ".history");
                drawer.Open();
            }
            // The removable folder: the first removable drive, put in before or after the start, watched
            // until the program ends.
            usbMonitor.AddWatch(usbDrawer);

            // The work area comes back as it was saved at the last exit: the newest layout the
            // layout drawer lists, loaded as the drawer loads one.
            string newest = Directory.GetFiles(layoutsFolder, "*.png").OrderBy(File.GetLastWriteTime).LastOrDefault();
            if (newest != null)
            {
                LoadLayout(newest);
            }

            animations = new AnimationsFrameManager(workAreaView);
            animations.ProcessCommandLine(args.ToList(), workAreaView);
            // Skipped when the command line named an animation (ProcessCommandLine has then set
            // kDeveloperModeAnimation and started it); what it reads is started here.
            animations.DeSerialize(AnimationFile);
            if (animations.CurrentAnimation != null)
            {
                animations.CurrentAnimation.AnimationSheetWidth = side / 4;
                animations.CurrentAnimation.AnimationSheetHeight = side / 4;
                // Milliseconds per pixel moved.
                animations.CurrentAnimation.AnimationDuration = 5;
                if (!AnimationBase.kDeveloperModeAnimation)
                {
                    animations.StartAfterDelay();
                }
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Saved at every exit, an empty work area too, so that the newest layout, which the
            // next start loads, is always the state the program was left in.
            string layout = Path.Combine(layoutsFolder, DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            workAreaView.OnLayoutSaved += (s, a) => SaveInk((SheetBase)a.Item.Content, layout);
            workAreaView.SaveLayout(layout + ".xml");
            var picture = new RenderTargetBitmap(
                (int)workAreaView.ActualWidth, (int)workAreaView.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            picture.Render(workAreaView);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(picture));
            using (FileStream file = File.Create(layout + ".png"))
            {
                encoder.Save(file);
            }
            // Every sheet is unloaded, which saves its ink.
            workAreaView.ClearItem();
            workAreaView.ClearStackItem();
            workAreaView.StopWatcher();
            usbMonitor.Dispose();
            animations.Serialize(AnimationFile);
        }

        /// <summary>
        /// The folder that follows option on the command line, else name under the user's profile;
        /// created when missing.
        /// </summary>
        private string Folder(string option, string name)
        {
            int i = Array.FindIndex(args, arg => string.Equals(arg, option, StringComparison.OrdinalIgnoreCase));
            string folder = 0 <= i && i + 1 < args.Length
                ? args[i + 1]
                : Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "SharpTouchAndTray", name);
            folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// The watcher starts before Load: a monitored drawer loads nothing without it.
        /// </summary>
        private static void Mount(Drawer drawer, string folder)
        {
            drawer.FolderPath = folder;
            drawer.StartWatcher();
            drawer.Load();
        }

        private void Drawer_OnOpenDrawerItemAsSheet(object sender, DrawerItem item)
        {
            Open(item.FilePath, Middle);
        }

        /// <summary>
        /// A monitored drawer hands a new file on once for each way it learns of it (its own
        /// thumbnail, the item view's thumbnail, the watcher's changes), so a file already on the
        /// work area or in its stack is not opened again.
        /// </summary>
        private void MonitoredDrawer_OnOpenDrawerItemAsSheet(object sender, DrawerItem item)
        {
            if (!IsSheetExists(item.FilePath))
            {
                Open(item.FilePath, Middle);
            }
        }

        private void LayoutDrawer_OnOpenDrawerItemAsSheet(object sender, DrawerItem item)
        {
            LoadLayout(item.FilePath);
        }

        /// <summary>
        /// The layout drawer lists a layout's picture; the layout is the .xml beside it, and the ink
        /// saved with it the folder of its name. That ink goes back into the cache once the work
        /// area's sheets are unloaded (which saves theirs) and before the layout's sheets are created.
        /// </summary>
        private void LoadLayout(string picture)
        {
            string layout = Path.ChangeExtension(picture, null);
            EventHandler<EventArgs> restoreInk = (sender, e) => RestoreInk(layout);
            workAreaView.OnBeforeOnLoadLayout += restoreInk;
            try
            {
                workAreaView.LoadLayout(layout + ".xml");
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, Logger.ClientMethodType.CLIENT_OTHER);
            }
            finally
            {
                workAreaView.OnBeforeOnLoadLayout -= restoreInk;
            }
        }

        /// <summary>
        /// Saves a sheet's ink and copies its document's ink files from the cache into the layout's
        /// folder, laid out as the cache is (the document's GUID folder with its isf folder), as
        /// LayoutContentsRestore.RestoreFiles takes them back. A document on two sheets is copied once.
        /// </summary>
        private static void SaveInk(SheetBase sheet, string layout)
        {
            sheet.SaveIsf();
            var accessor = new LayoutContensAccessor();
            ContentsManager.CacheInfo info = accessor.getCacheInfo(sheet.Path);
            if (info != null && !Directory.Exists(Path.Combine(layout, info.FolderName)))
            {
                accessor.SaveHandWriteData(Path.Combine(App.CacheFolder, info.FolderName, "isf"),
                    Path.Combine(layout, info.FolderName, "isf"), info);
            }
        }

        /// <summary>
        /// The ink of every document saved with the layout replaces that document's ink in the cache.
        /// </summary>
        private static void RestoreInk(string layout)
        {
            if (Directory.Exists(layout))
            {
                var restore = new LayoutContentsRestore(App.CacheFolder, "isf");
                restore.DeleteRestoreTargetIsf(Directory.GetDirectories(layout).Select(Path.GetFileName).ToList());
                restore.RestoreFiles(layout);
            }
        }

        private void MonitoredDrawer_OnFolderRenamed(MonitoredDrawer sender, string oldName, string newName)
        {
            sender.UnLoad();
            Mount(sender, Path.Combine(Path.GetDirectoryName(sender.FolderPath), newName));
        }

        /// <summary>
        /// The tray's texts switch to the language chosen.
        /// </summary>
        private void Language_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CultureResouorces.ChangeCulture((CultureInfo)((ComboBox)sender).SelectedItem);
        }

        private void UsbMonitor_OnFolderStateChanged(
            object sender, string folder, RawFolderMonitor.FolderState newState)
        {
            if (newState == RawFolderMonitor.FolderState.FolderPresent)
            {
                Mount(usbDrawer, folder);
            }
            else if (usbDrawer.PrepareUnmount())
            {
                usbDrawer.ConfirmUnmount();
            }
            else
            {
                usbDrawer.CancelUnmount();
            }
        }

        /// <summary>
        /// Whether a sheet of the file is on the work area or in its stack.
        /// </summary>
        private bool IsSheetExists(string filePath)
        {
            IEnumerable<WorkAreaViewItem> items = Enumerable.Range(0, workAreaView.ItemCount).Select(workAreaView.GetItem)
                .Concat(Enumerable.Range(0, workAreaView.StackItemCount).Select(i => workAreaView.GetStackItem(i).Item));
            foreach (WorkAreaViewItem item in items)
            {
                var sheet = item.Content as SheetBase;
                if (sheet != null && string.Equals(sheet.Path, filePath, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Puts the sheet of path's document type on the work area; false (and a failure logged)
        /// when none could be put there.
        /// </summary>
        private bool Open(string path, Point center)
        {
            try
            {
                SheetBase sheet = NewSheet(path);
                if (sheet != null)
                {
                    Put(sheet, center);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, Logger.ClientMethodType.CLIENT_OTHER);
            }
            return false;
        }

        private static SheetBase NewSheet(string path)
        {
            switch (FileUtility.GetDocumentType(path))
            {
                case FileUtility.DocumentType.PDF:
                case FileUtility.DocumentType.MSOffice:
                case FileUtility.DocumentType.Tiff:
                    return new Document { Path = path };
                case FileUtility.DocumentType.Image:
                    return new ImageFile { Path = path };
                case FileUtility.DocumentType.Movie:
                    return new Movie { Path = path };
                case FileUtility.DocumentType.Memo:
                    return new CanvasMemo { Path = path };
                case FileUtility.DocumentType.Note:
                    return new CanvasNote(ContentsManager.DefaultPageSize) { Path = path };
                case FileUtility.DocumentType.WebShortCut:
                    // Browser.Load takes the sheet's size as its initial size, so it is sized before Load.
                    return new Browser
                    {
                        Path = path,
                        Width = Browser.DefaultBrowserInitialSize.Width,
                        Height = Browser.DefaultBrowserInitialSize.Height,
                    };
            }
            Logger.Warn("no sheet for " + path, Logger.ClientMethodType.CLIENT_OTHER);
            return null;
        }

        /// <summary>
        /// A sheet saved in a layout, from its type and XML; a sheet whose file is gone comes back
        /// as an EmptySheet, from which another file can be chosen.
        /// </summary>
        private static SheetBase Restore(string type, string xml)
        {
            type = type.Substring(type.LastIndexOf('.') + 1);
            if (type == nameof(Browser))
            {
                var browser = new Browser();
                browser.Restore(xml);
                return browser;
            }
            if (type == nameof(EmptySheet) || !File.Exists(SheetBase.SeiarizeableSaveInfo.Deserialize(xml).Path))
            {
                return EmptySheet.Create(xml);
            }
            switch (type)
            {
                case nameof(Document):
                    return Document.Create(xml);
                case nameof(ImageFile):
                    return ImageFile.Create(xml);
                case nameof(Movie):
                    return Movie.Create(xml);
                case nameof(CanvasMemo):
                    return CanvasMemo.Create(xml);
                case nameof(CanvasNote):
                    return CanvasNote.Create(xml);
            }
            return null;
        }

        private void Put(SheetBase sheet, Point center)
        {
            var item = new WorkAreaViewItem();
            Join(sheet, item);
            sheet.Load();
            sheet.Bind(item, center);
            workAreaView.AddItem(item);
        }

        /// <summary>
        /// Answers the events of a sheet and of the item that shows it.
        /// </summary>
        private void Join(SheetBase sheet, WorkAreaViewItem item)
        {
            sheet.OnCloseButtonClick += Sheet_OnCloseButtonClick;
            item.OnTouchOperationStart += Item_OnTouchOperationStart;
            item.OnSheetActive += Item_OnSheetActive;
            sheet.ColorMarkerClick += Sheet_ColorMarkerClick;
            sheet.OnCaptureAnimationCompleted += Sheet_OnCaptureAnimationCompleted;
            var document = sheet as Document;
            if (document != null)
            {
                document.OnPdfPassword += Document_OnPdfPassword;
                document.OnReloadConfirmation += Document_OnReloadConfirmation;
                document.OnReloadClick += Document_OnReloadClick;
                // A double tap on a document opens its page list (EmptySheet turns double taps off);
                // the page picked there is shown when the list closes. An open list stays as it is.
                item.OnDoubleTapped += (sender, e) =>
                {
                    if (!pageView.IsOpen)
                    {
                        pageViewDocument = document;
                        pageView.Open(document.Path, document.CurrentPageNum);
                    }
                };
            }
            var movie = sheet as Movie;
            if (movie != null)
            {
                // A double tap on a movie plays or pauses it.
                item.OnDoubleTapped += (sender, e) => movie.PlayOrPause();
            }
            var emptySheet = sheet as EmptySheet;
            if (emptySheet != null)
            {
                emptySheet.OnFileSelect += EmptySheet_OnFileSelect;
            }
            var browser = sheet as Browser;
            if (browser != null)
            {
                browser.OnPopup += Browser_OnPopup;
                // A web page raises its own capture event in place of the sheet's.
                browser.OnCaptureAnimationComplete += (sender, e) => SaveCapture(browser, e.CaptureImage);
            }
        }

        /// <summary>
        /// Takes a sheet off whose item has left (or is leaving) the work area. The drawers then
        /// show the thumbnail and ink badge it saved on unloading.
        /// </summary>
        private void Unload(SheetBase sheet)
        {
            if (sheet != null)
            {
                sheet.UnBind();
                sheet.UnLoad();
                UpdateDrawerItems(sheet.Path);
                if (sheet == activeSheet)
                {
                    sheetTools.IsEnabled = false;
                }
            }
        }

        private void Sheet_OnCloseButtonClick(object sender, EventArgs e)
        {
            var sheet = (SheetBase)sender;
            workAreaView.RemoveItem((WorkAreaViewItem)sheet.Parent);
            Unload(sheet);
        }

        private void Item_OnTouchOperationStart(object sender, WorkAreaViewItem.OnTouchOperationEventArgs e)
        {
            var document = ((WorkAreaViewItem)sender).Content as Document;
            if (document != null && e.Operation == WorkAreaViewItem.TouchOperation.NextPage)
            {
                document.NextPage();
            }
            else if (document != null && e.Operation == WorkAreaViewItem.TouchOperation.PrevPage)
            {
                document.PrevPage();
            }
        }

        private void Document_OnPdfPassword(object sender, Document.OnPasswordDialogNotifyEventArgs e)
        {
            var password = new PasswordBox { Width = 240, Margin = new Thickness(8) };
            var ok = new Button { Content = "OK", IsDefault = true, Margin = new Thickness(8) };
            var prompt = new Window
            {
                Title = Path.GetFileName(e.DocumentPath),
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                Content = new StackPanel { Children = { password, ok } },
            };
            ok.Click += (s, a) => prompt.DialogResult = true;
            e.IsEntry = prompt.ShowDialog() == true;
            e.Password = password.Password;
        }

        private void EmptySheet_OnFileSelect(object sender, EmptySheet.OnFileSelectEventArgs e)
        {
            if (Open(e.SelectFilePath, e.ViewItem.Center))
            {
                workAreaView.RemoveItem(e.ViewItem);
                Unload((EmptySheet)sender);
            }
        }

        private void Browser_OnPopup(object sender, Browser.PopupEventArgs e)
        {
            Put(e.NewBrowser, Middle);
            e.InitialSize = Browser.DefaultBrowserInitialSize;
        }

        private void WorkAreaView_OnMFPFile(object sender, FileSystemEventArgs e)
        {
            if (FileUtility.GetDocumentType(e.FullPath) == FileUtility.DocumentType.Image)
            {
                Open(e.FullPath, Middle);
            }
        }

        private void WorkAreaView_OnLayoutLoaded(object sender, LayoutEventArgs e)
        {
            try
            {
                SheetBase sheet = Restore(e.Type, e.Xml);
                if (sheet == null)
                {
                    return;
                }
                Join(sheet, e.Item);
                sheet.Bind(e.Item, e.ItemLayout.Center);
                sheet.Load();
                if (e.StackLayout != null)
                {
                    workAreaView.AddStackItem(new StackViewItem
                    {
                        Item = e.Item,
                        Title = e.StackLayout.Title,
                        Thumb = e.StackLayout.Thumb,
                        Xml = e.StackLayout.Xml,
                    });
                }
                e.IsProceed = true;
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, Logger.ClientMethodType.CLIENT_OTHER);
            }
        }

        private void WorkAreaView_OnLayoutSaved(object sender, LayoutEventArgs e)
        {
            e.Xml = ((SheetBase)e.Item.Content).GetSaveXml();
            e.IsProceed = true;
        }

        /// <summary>
        /// A sheet shrunk onto the stack view becomes a tile there, once its own touch handling
        /// has ended.
        /// </summary>
        private void WorkAreaView_OnItemStack(object sender, WorkAreaView.OnItemStackedEventArgs e)
        {
            var item = (WorkAreaViewItem)sender;
            var sheet = (SheetBase)item.Content;
            e.IsStacked = true;
            Dispatcher.BeginInvoke((Action)(() =>
            {
                var tile = new StackViewItem
                {
                    Item = item,
                    Title = sheet.StatusBarText,
                    Thumb = sheet.GetCapture(new Size(workAreaView.StackItemWidth, workAreaView.StackThumbHeight)),
                    Xml = sheet.GetSaveXml(),
                };
                workAreaView.RemoveItem(item);
                workAreaView.AddStackItem(tile);
            }));
        }

        #region Sheet tools
        /// <summary>
        /// A sheet raised on the work area is the one the tools act on; the slider shows its
        /// canvas transparency. A memo's or a note's ink canvas is its paper, which the slider
        /// would replace, so the slider is off for them.
        /// </summary>
        private void Item_OnSheetActive(object sender, EventArgs e)
        {
            activeSheet = (SheetBase)((WorkAreaViewItem)sender).Content;
            transparencySlider.Value = activeSheet.GetCustomAttribute<double>(SheetBase.SheetTransparencySliderValueString);
            transparencySlider.IsEnabled = !(activeSheet is CanvasMemo || activeSheet is CanvasNote);
            sheetTools.IsEnabled = true;
        }

        private void Pen_Click(object sender, RoutedEventArgs e)
        {
            activeSheet.SetPenMode(Colors.Black, 3);
        }

        private void Marker_Click(object sender, RoutedEventArgs e)
        {
            activeSheet.SetMarkerMode(Colors.Yellow, 20);
        }

        private void Eraser_Click(object sender, RoutedEventArgs e)
        {
            activeSheet.SetEraseMode(SheetBase.EraserMode.Both, 10);
        }

        private void View_Click(object sender, RoutedEventArgs e)
        {
            activeSheet.SetViewMode();
        }

        private void Undo_Click(object sender, RoutedEventArgs e)
        {
            activeSheet.Undo();
        }

        private void Redo_Click(object sender, RoutedEventArgs e)
        {
            activeSheet.Redo();
        }

        /// <summary>
        /// The slider's value is kept under the sheet's transparency attribute (which UnLoad sets
        /// back to 0); at 0 the canvas is cleared.
        /// </summary>
        private void TransparencySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            activeSheet.UpdateCustomAttribute<double>(SheetBase.SheetTransparencySliderValueString, e.NewValue);
            if (e.NewValue == 0)
            {
                activeSheet.ClearHWCanvasTransparency();
            }
            else
            {
                activeSheet.SetHWCanvasTransparency(e.NewValue);
            }
        }

        /// <summary>
        /// Saves the sheet with its ink as a PDF file the user names, and shows the result.
        /// </summary>
        private void Pdf_Click(object sender, RoutedEventArgs e)
        {
            activeSheet.SaveIsf();
            var dialog = new SaveFileDialog
            {
                Filter = "PDF|*.pdf",
                FileName = Path.GetFileNameWithoutExtension(activeSheet.Path) + ".pdf",
            };
            if (dialog.ShowDialog(this) == true)
            {
                MessageBox.Show(this, activeSheet.ToPdf(dialog.FileName).ToString(), Path.GetFileName(dialog.FileName));
            }
        }

        private void Capture_Click(object sender, RoutedEventArgs e)
        {
            activeSheet.StartCaptureAnimation();
        }

        private void Sheet_OnCaptureAnimationCompleted(object sender, SheetBase.OnCaptureAnimationCompletedEventArgs e)
        {
            SaveCapture((SheetBase)sender, e.CaptureImage);
        }

        /// <summary>
        /// The capture is saved as a picture in the temporary drawer's folder, whose drawer then
        /// lists it. GetCapture hands back null when it fails.
        /// </summary>
        private void SaveCapture(SheetBase sheet, BitmapSource captureImage)
        {
            if (captureImage == null)
            {
                return;
            }
            string name = Path.GetFileNameWithoutExtension(sheet.Path) + DateTime.Now.ToString("-yyyyMMdd-HHmmss");
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(captureImage));
            using (FileStream file = File.Create(Path.Combine(temporaryDrawer.FolderPath, name + ".png")))
            {
                encoder.Save(file);
            }
        }
        #endregion

        #region Sheet jobs
        /// <summary>
        /// The colour marker or the title's colour icon shows a colour choice above itself, which
        /// sets the sheet's colour label (transparent clears it).
        /// </summary>
        private void Sheet_ColorMarkerClick(object sender, SheetBase.ColorMarkerClickEventArgs e)
        {
            var sheet = (SheetBase)sender;
            var choice = new StackPanel { Orientation = Orientation.Horizontal, Height = SheetBase.ColorSelectorHeight };
            var popup = new Popup
            {
                PlacementTarget = e.PlacementTarget,
                Placement = PlacementMode.Relative,
                HorizontalOffset = SheetBase.ColorSelectorMargin.Left,
                VerticalOffset = SheetBase.ColorSelectorMargin.Top,
                StaysOpen = false,
                Child = choice,
            };
            foreach (Color color in new[] { Colors.Red, Colors.Yellow, Colors.Green, Colors.Blue, Colors.Transparent })
            {
                var button = new Clickable { Width = SheetBase.ColorSelectorHeight, Background = new SolidColorBrush(color) };
                if (color == Colors.Transparent)
                {
                    button.Content = "None";
                }
                button.Click += (s, a) =>
                {
                    sheet.ColorMaker = color;
                    chosenColor = color;
                    popup.IsOpen = false;
                };
                choice.Children.Add(button);
            }
            popup.IsOpen = true;
        }

        /// <summary>
        /// A four-finger touch on the work area's background aligns the sheets of the colour last
        /// chosen over the work area, the one display they are on. Alignment lays its grid out over
        /// each display and moves it by the X/Y of that display's alignment rectangle, so both lists
        /// hold the work area's rectangle.
        /// </summary>
        private void WorkAreaView_OnFourPointTouched(object sender, WorkAreaView.OnFourPointTouchedEventArgs e)
        {
            var workArea = new Rect(workAreaView.RenderSize);
            workAreaView.Alignment(ImageUtility.GetDisplayDpi(),
                new List<Rect> { workArea }, new List<Rect> { workArea }, chosenColor);
        }

        /// <summary>
        /// A document whose file changed since it was cached (or whose pages are gone while its
        /// ink is kept) is converted again.
        /// </summary>
        private void Document_OnReloadConfirmation(object sender, Document.OnReloadConfirmationEventArgs e)
        {
            if (ConfirmReload(e.DocumentPath, e.IsfFileCount))
            {
                Reload((Document)sender);
            }
        }

        /// <summary>
        /// The reload button over a document that another program holds: the guard comes off and
        /// the document is converted again.
        /// </summary>
        private void Document_OnReloadClick(object sender, EventArgs e)
        {
            var document = (Document)sender;
            if (ConfirmReload(document.Path, IsfContentsHelper.GetIsfFileList(document.Path).Count))
            {
                document.IsAppLinked = false;
                Reload(document);
            }
        }

        /// <summary>
        /// A document's ink goes with its cached contents, so when it has ink the user is asked first.
        /// </summary>
        private bool ConfirmReload(string path, int isfFileCount)
        {
            return isfFileCount == 0 || MessageBox.Show(this,
                "The file has changed. Reload it and drop its ink on " + isfFileCount + " page(s)?",
                Path.GetFileName(path), MessageBoxButton.OKCancel) == MessageBoxResult.OK;
        }

        /// <summary>
        /// Reload alone keeps a complete cache's old pages, so the cached contents go first.
        /// </summary>
        private static void Reload(Document document)
        {
            ContentsManager.DeleteContents(document.Path, ContentsManager.DeleteParam.All, false);
            document.Reload();
        }

        /// <summary>
        /// A scanned file still being written when Created came could not be opened then; each
        /// change tries it again until it is on the work area.
        /// </summary>
        private void WorkAreaView_OnMFPChanged(object sender, FileSystemEventArgs e)
        {
            if (!IsSheetExists(e.FullPath))
            {
                WorkAreaView_OnMFPFile(sender, e);
            }
        }

        private void UpdateDrawerItems(string path)
        {
            foreach (Drawer drawer in tray.Children)
            {
                DrawerItem item = drawer.FindItem(path);
                if (item != null)
                {
                    item.UpdateThumbnail();
                }
            }
        }
        #endregion
    }
}
