/*
 * The base of every drawer. A tap on its header (its name, from Properties.Resources) opens or
 * closes it, and its list shows only while it is open. Load lists the valid files of FolderPath as
 * DrawerItems (drawn by DrawerItemView through Drawer.xaml), and the watcher that StartWatcher puts
 * on the folder adds and removes items on the UI thread as files come and go. The list box
 * selects; the items' own pointer input comes here as their ItemEventListener: an item dragged out
 * of the drawer under a DragAdorner, or double-tapped (double-clicked), is handed to the program to
 * open as a sheet through OnOpenDrawerItemAsSheet.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using Sharp.TouchAndTray.General;

namespace Sharp.TouchAndTray.TrayControls
{
    public abstract partial class Drawer : Tray, DrawerItemView.ItemEventListener
    {
        /// <summary>
        /// Paths of this length or longer are not listed (MAX_PATH).
        /// </summary>
        protected const int VALID_FILEPATH_MAX = 260;

        /// <summary>
        /// Null until StartWatcher; StopWatcher only stops it, so derived drawers can still
        /// detach their handlers.
        /// </summary>
        protected FileSystemWatcher watcher;

        private DrawerItemView pressedView;
        private Point pressedPoint;
        private DragAdorner dragAdorner;
        private List<DrawerItem> draggedItems;
        private readonly Tap tap = new Tap();

        /// <summary>
        /// Raised on the UI thread with an item the program is to open as a sheet.
        /// </summary>
        public event EventHandler<DrawerItem> OnOpenDrawerItemAsSheet = (sender, item) => { };

        /// <summary>
        /// Nothing in the program reads whether a drawer is temporary, so is_temporary is not kept.
        /// </summary>
        protected Drawer(bool is_temporary)
        {
            InitializeComponent();
            TrayListBox.ItemsSource = ItemDataSource;
            // The header shows the Properties.Resources string named after the drawer's class, bound
            // through the application's ResourcesInstance, so CultureResouorces.ChangeCulture
            // switches its language.
            Header.SetBinding(Button.ContentProperty, new Binding(GetType().Name) { Source = CultureResouorces.ResourceProvider });
        }

        public ObservableCollection<DrawerItem> ItemDataSource { get; } = new ObservableCollection<DrawerItem>();

        /// <summary>
        /// The folder whose files the drawer shows; set it before Load and StartWatcher.
        /// </summary>
        public string FolderPath { get; set; }

        protected virtual bool IsValidFile(string path)
        {
            return path.Length < VALID_FILEPATH_MAX && FileUtility.IsValidFileType(path);
        }

        /// <summary>
        /// The item's title: the file name with its extension.
        /// </summary>
        protected virtual string GetTitleDispFileName(string path)
        {
            return Path.GetFileName(path);
        }

        public override void Load()
        {
            ItemDataSource.Clear();
            foreach (string path in Directory.GetFiles(FolderPath))
            {
                AddItem(path);
            }
        }

        public override void UnLoad()
        {
            ItemDataSource.Clear();
        }

        /// <summary>
        /// Opens the drawer (IsOpened records the opening in its history) and shows its list.
        /// </summary>
        public override void Open()
        {
            IsOpened = true;
            TrayListBox.Visibility = Visibility.Visible;
        }

        public override void Close()
        {
            IsOpened = false;
            TrayListBox.Visibility = Visibility.Collapsed;
        }

        private void Header_Click(object sender, RoutedEventArgs e)
        {
            if (IsOpened)
            {
                Close();
            }
            else
            {
                Open();
            }
        }

        /// <summary>
        /// Watches FolderPath afresh; a watcher from an earlier start is disposed first.
        /// </summary>
        public virtual void StartWatcher()
        {
            if (watcher != null)
            {
                watcher.Dispose();
            }
            watcher = new FileSystemWatcher(FolderPath);
            watcher.Created += (sender, e) => Dispatcher.BeginInvoke((Action)(() => AddItem(e.FullPath)));
            watcher.Deleted += (sender, e) => Dispatcher.BeginInvoke((Action)(() => RemoveItem(e.FullPath)));
            watcher.Renamed += (sender, e) => Dispatcher.BeginInvoke((Action)(() =>
            {
                RemoveItem(e.OldFullPath);
                AddItem(e.FullPath);
            }));
            watcher.Error += watcher_Error;
            watcher.EnableRaisingEvents = true;
        }

        public virtual void StopWatcher()
        {
            if (watcher != null)
            {
                watcher.EnableRaisingEvents = false;
            }
        }

        protected void watcher_Error(object sender, ErrorEventArgs e)
        {
            Logger.Exception(e.GetException(), Logger.ClientMethodType.TrayControls);
        }

        protected void OpenDrawerItemAsSheet(DrawerItem item)
        {
            OnOpenDrawerItemAsSheet(this, item);
        }

        /// <summary>
        /// Lists path unless it is not a valid file or is listed already.
        /// </summary>
        private void AddItem(string path)
        {
            if (!IsValidFile(path) || FindItem(path) != null)
            {
                return;
            }
            DrawerItem item = new DrawerItem
            {
                ItemWidth = 120,
                ItemHeight = 90,
                TitleWidth = 120,
                TitleHeight = 20,
                TitleFontSize = 12,
                HwIconSize = new Size(24, 24),
                EventListener = this,
            };
            item.SetFilePath(path);
            item.TitleText = GetTitleDispFileName(path);
            ItemDataSource.Add(item);
        }

        private void RemoveItem(string path)
        {
            DrawerItem item = FindItem(path);
            if (item != null)
            {
                ItemDataSource.Remove(item);
            }
        }

        /// <summary>
        /// The drawer's item of the file at path (one at most); null when it lists none.
        /// </summary>
        public DrawerItem FindItem(string path)
        {
            return ItemDataSource.FirstOrDefault(item => string.Equals(item.FilePath, path, StringComparison.OrdinalIgnoreCase));
        }

        private void TrayListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach (DrawerItem item in e.RemovedItems)
            {
                item.IsSelect = false;
            }
            foreach (DrawerItem item in e.AddedItems)
            {
                item.IsSelect = true;
            }
        }

        #region DrawerItemView.ItemEventListener

        private void Press(object sender, Point point)
        {
            pressedView = (DrawerItemView)sender;
            pressedPoint = point;
        }

        /// <summary>
        /// Moves the drag preview, starting the drag once the pointer has moved the system drag
        /// distance; true when the drag has just started. The selected items and the pressed one
        /// are dragged.
        /// </summary>
        private bool Drag(Point point)
        {
            if (pressedView == null)
            {
                return false;
            }
            bool started = false;
            if (dragAdorner == null)
            {
                if (Math.Abs(point.X - pressedPoint.X) < SystemParameters.MinimumHorizontalDragDistance
                    && Math.Abs(point.Y - pressedPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
                {
                    return false;
                }
                draggedItems = TrayListBox.SelectedItems.Cast<DrawerItem>().ToList();
                DrawerItem pressedItem = (DrawerItem)pressedView.DataContext;
                if (!draggedItems.Contains(pressedItem))
                {
                    draggedItems.Add(pressedItem);
                }
                dragAdorner = new DragAdorner(this, pressedView, 0.7, draggedItems.Count);
                AdornerLayer.GetAdornerLayer(this).Add(dragAdorner);
                started = true;
            }
            dragAdorner.LeftOffset = point.X;
            dragAdorner.TopOffset = point.Y;
            return started;
        }

        /// <summary>
        /// Ends a press; dragged items let go outside the drawer are opened as sheets.
        /// </summary>
        private void Release(Point point)
        {
            if (pressedView == null)
            {
                return;
            }
            if (dragAdorner != null)
            {
                AdornerLayer.GetAdornerLayer(this).Remove(dragAdorner);
                dragAdorner = null;
                if (!new Rect(RenderSize).Contains(point))
                {
                    foreach (DrawerItem item in draggedItems)
                    {
                        OpenDrawerItemAsSheet(item);
                    }
                }
            }
            pressedView.ReleaseMouseCapture();
            pressedView.ReleaseStylusCapture();
            pressedView = null;
        }

        void DrawerItemView.ItemEventListener.StylusDown(object sender, StylusDownEventArgs e)
        {
            Press(sender, e.GetPosition(this));
        }

        void DrawerItemView.ItemEventListener.StylusMove(object sender, StylusEventArgs e)
        {
            if (Drag(e.GetPosition(this)))
            {
                pressedView.CaptureStylus();
            }
        }

        void DrawerItemView.ItemEventListener.StylusUp(object sender, StylusEventArgs e)
        {
            Release(e.GetPosition(this));
        }

        void DrawerItemView.ItemEventListener.MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Press(sender, e.GetPosition(this));
        }

        void DrawerItemView.ItemEventListener.MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && Drag(e.GetPosition(this)))
            {
                pressedView.CaptureMouse();
            }
        }

        void DrawerItemView.ItemEventListener.MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Release(e.GetPosition(this));
        }

        void DrawerItemView.ItemEventListener.MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OpenDrawerItemAsSheet((DrawerItem)((DrawerItemView)sender).DataContext);
        }

        /// <summary>
        /// A pen or finger taps twice: the second tap's item opens as a sheet.
        /// </summary>
        void DrawerItemView.ItemEventListener.StylusSystemGesture(object sender, StylusSystemGestureEventArgs e)
        {
            if (e.SystemGesture == SystemGesture.Tap && tap.IsDoubleTap(e.GetPosition(this)))
            {
                OpenDrawerItemAsSheet((DrawerItem)((DrawerItemView)sender).DataContext);
            }
        }

        void DrawerItemView.ItemEventListener.ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
        }

        #endregion
    }
}
