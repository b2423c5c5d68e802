/*
 * Shows one row of page thumbnails, driven by the PageData set as its DataContext. When the
 * DataContext changes, the row takes that data's listener and list of paths. It reuses grid
 * children or adds new Page controls, fills each one through SetPageImage and reports each page to
 * the listener through OnDataUpdate. Page clicks, full-screen requests and double taps are passed
 * on to the same listener. The data's OnTerminateView event tears the row down. A
 * LowMemoryException in the constructor or during a data update is caught and reported through
 * OnLowMemory instead of being thrown.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Sharp.TouchAndTray.General;
using Sharp.TouchAndTray.WorkareaControls.Sheets;
using System.Windows.Ink;
using Page = Sharp.TouchAndTray.WorkareaControls.Sheets.Page;

namespace Sharp.TouchAndTray.WorkareaControls
{
    /// <summary>
    /// VirtualizingPageRow.xaml の相互作用ロジック
    /// </summary>
    public partial class VirtualizingPageRow : UserControl
    {
        /// <summary>
        /// Callbacks the row raises with itself and the affected Page; for clicks, full-screen
        /// requests and double taps the Page comes from "sender as Page", so it is null when the
        /// sender is not a Page.
        /// </summary>
        public interface RowEventListener
        {
            void OnPageClick(VirtualizingPageRow rowCtrl, Page page);
            void OnFullScreenClick(VirtualizingPageRow rowCtrl, Page page);
            void OnDataUpdate(VirtualizingPageRow rowCtrl, Page page);
            void OnDoubleTap(VirtualizingPageRow rowCtrl, Page page);
        }

        #region Property

        /// <summary>
        /// LowMemory時のイベント
        /// </summary>
        public event EventHandler<EventArgs> OnLowMemory = delegate{};

        /// <summary>
        /// イベントリスナー
        /// </summary>
        public VirtualizingPageRow.RowEventListener EventListerner { get; set; }

        /// <summary>
        /// ページ幅、高さ設定
        /// </summary>
        public static Size PageSize { get; set; }

        /// <summary>
        /// 行間マージン
        /// </summary>
        private static double _rowMargin = 30.0;
        /// <summary>
        /// Shared by all rows and read only in the constructor, so a change affects rows created
        /// afterward; e.g. a PageSize.Height of 200 with the default 30 gives a grid height of 230.
        /// </summary>
        public static double RowMargin
        {
            get { return _rowMargin; }
            set { _rowMargin = value; }
        }

        /// <summary>
        /// ドキュメントパス
        /// </summary>
        public string DocumentPath { get; set; }

        /// <summary>
        /// ページ間のマージン
        /// </summary>
        public static double ColumnMargin = 30.0;

        #endregion

        #region Constructor

        /// <summary>
        /// If the memory check returns a message, the LowMemoryException is caught below.
        /// InitializeComponent and all handler wiring are then skipped, and OnLowMemory is raised
        /// instead of the constructor throwing.
        /// </summary>
        public VirtualizingPageRow()
        {
            try
            {
                string errorMessage = PlatformUtility.MemCheck(112);
                if (errorMessage != null)
                {
                    throw new LowMemoryException(errorMessage);
                }

                InitializeComponent();

                // Moves the grid left by RightMargin and gives rightColumn the same width; e.g. a
                // RightMargin of 40 gives a left margin of -40 and a 40-pixel right column.
                mainGrid.Margin = new Thickness(-VirtualizingPageView.RightMargin, 0, 0, 0);
                rightColumn.Width = new GridLength(VirtualizingPageView.RightMargin);

                mainGrid.Height = PageSize.Height + RowMargin;
                imgPage1.Width = PageSize.Width;
                imgPage1.Height = PageSize.Height;
                imgPage1.Margin = new Thickness(ColumnMargin, 0.0, 0, 0);
                imgPage1.PageResolutionWidth = VirtualizingPageView.ResolutionWidth;
                imgPage1.PageResolutionHeight = VirtualizingPageView.ResolutionHeight;
                // Starts hidden, like every Page built by AddPage.
                imgPage1.Visibility = Visibility.Hidden;
                imgPage1.Click += btnBlink_Click;
                imgPage1.OnFullScreen += btnFullScreen_Click;
                imgPage1.OnDoubleTap += Page_OnDoubleTap;

                // New data reaches the row only through DataContextChanged; this handler and
                // Unloaded are both detached in PageData_OnTerminateView.
                this.DataContextChanged += new DependencyPropertyChangedEventHandler(VirtualizingPageRow_DataContextChanged);
                this.Unloaded += VirtualizingPageRow_Unloaded;
            }
            catch( LowMemoryException )
            {
                this.OnLowMemory(this, EventArgs.Empty);
            }
        }
        #endregion

        #region Events
        /// <summary>
        /// Unload
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void VirtualizingPageRow_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// ページをダブルタップした時の通知
        /// </summary>
        private void Page_OnDoubleTap(object sender, RoutedEventArgs e)
        {
            // The listener is null before any data arrives and after data with no paths, so the
            // tap is dropped in those cases.
            if (EventListerner != null)
            {
                EventListerner.OnDoubleTap(this, sender as Page);
            }
        }

        #endregion
        #region Constractor
        /// <summary>
        /// ページを追加
        /// </summary>
        /// <param name="PageNo">ページ番号</param>
        /// <returns>Page</returns>
        private Page AddPage(int pageNo)
        {
            // Builds a Page set up like imgPage1 from the current static sizes and view
            // resolution, and adds select mode and top alignment.
            Page page = new Page(pageNo);
            page.Width = PageSize.Width;
            page.Height = PageSize.Height;
            page.Margin = new Thickness(ColumnMargin, 0, 0, 0);
            page.PageResolutionWidth = VirtualizingPageView.ResolutionWidth;
            page.PageResolutionHeight = VirtualizingPageView.ResolutionHeight;
            page.Visibility = Visibility.Hidden;
            page.Click += btnBlink_Click;
            page.OnFullScreen += btnFullScreen_Click;
            page.OnDoubleTap += Page_OnDoubleTap;
            page.IsSelectMode = true;
            page.VerticalAlignment = VerticalAlignment.Top;

            //グリッドの幅をページ追加ごとに設定する
            ColumnDefinition column = new ColumnDefinition();
            // The new column is inserted before the last two and the page goes one column to its
            // right; e.g. with 3 columns, insertIndex is 1, the grid grows to 4 columns and the
            // page lands in column 2, which is the column that was at index 1 before the insert.
            int insertIndex = mainGrid.ColumnDefinitions.Count - 2;
            mainGrid.ColumnDefinitions.Insert(insertIndex, column);
            mainGrid.Children.Add(page);
            Grid.SetColumn(page, insertIndex + 1);
            return page;
        }

        /// <summary>
        /// PageRowのData更新
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void VirtualizingPageRow_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                // Unhooking from the old data first means that ending the old view can no longer
                // tear down this row after it has been rebound.
                VirtualizingPageView.PageData oldData = e.OldValue as VirtualizingPageView.PageData;
                if (oldData != null)
                {
                    oldData.OnTerminateView -= new EventHandler<EventArgs>(PageData_OnTerminateView);
                }

                VirtualizingPageView.PageData pageData = e.NewValue as VirtualizingPageView.PageData;
                // Clearing first means a null context, a context that is not PageData, or data
                // with no paths leaves the row without a listener, so click handlers do nothing;
                // existing children keep their old content.
                this.EventListerner = null;

                //値の取り出しに失敗
                if (pageData == null || pageData.PageRowPaths.Count <= 0)
                {
                    return;
                }

                this.EventListerner = pageData.Listener;
                // imgPage1 gets the document path and its own OnDataUpdate before the per-page
                // loop runs.
                this.imgPage1.Path = pageData.DocumentPath;
                this.EventListerner.OnDataUpdate(this, this.imgPage1);

                //ページを取得
                for (int i = 0; i < pageData.PageRowPaths.Count; i++)
                {
                    Page page = null;
                    // Children are reused by index, and a Page is added only when the paths
                    // outnumber the children, so the row grows but never shrinks; e.g. with 3
                    // children and 5 paths, indices 3 and 4 are added, and children beyond the
                    // path count are left untouched.
                    if (mainGrid.Children.Count <= i)
                    {
                        //追加
                        page = AddPage(pageData.StartPageNum + i);
                        page.Path = pageData.DocumentPath;
                    }
                    else
                    {
                        page = (Page)mainGrid.Children[i];
                    }
                    // Reused pages are renumbered too; e.g. StartPageNum 10 at i = 2 gives page
                    // 12.
                    page.PageNumber = pageData.StartPageNum + i;

                    // A null path hides the page, an empty one shows a placeholder, and any other
                    // path loads a thumbnail.
                    SetPageImage(page, pageData.PageRowPaths[i]);

                    //各PageRow毎の更新処理
                    this.EventListerner.OnDataUpdate(this, page);
                }

                // A handler is added each time new data arrives; the one on the previous data is
                // removed above when the data changes.
                pageData.OnTerminateView += new EventHandler<EventArgs>(PageData_OnTerminateView);
            }
            catch (LowMemoryException)
            {
                this.OnLowMemory(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// ビュー終了
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PageData_OnTerminateView(object sender, EventArgs e)
        {
            // Only a PageData sender is unhooked; the row teardown below runs for any sender.
            if (sender != null && sender is VirtualizingPageView.PageData)
            {
                VirtualizingPageView.PageData data = (VirtualizingPageView.PageData)sender;
                data.OnTerminateView -= new EventHandler<EventArgs>(PageData_OnTerminateView);
            }

            // DataContextChanged is detached before DataContext is cleared below, so that
            // assignment does not run the update handler again.
            this.Unloaded -= VirtualizingPageRow_Unloaded;
            this.DataContextChanged -= VirtualizingPageRow_DataContextChanged;

            // The foreach casts each child to Page, removes the handlers wired by the constructor
            // and AddPage, and unloads its btnBlink.
            foreach (Page child in mainGrid.Children)
            {
                child.Click -= btnBlink_Click;
                child.btnBlink.Unload();
                child.OnFullScreen -= btnFullScreen_Click;
                child.OnDoubleTap -= Page_OnDoubleTap;
            }

            this.DataContext = null;
        }

        /// <summary>
        /// フルスクリーンボタンを押した時に呼び出されます
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void btnFullScreen_Click(object sender, RoutedEventArgs e)
        {
            // Passes the request on only when a listener is set.
            if (EventListerner != null)
            {
                EventListerner.OnFullScreenClick(this, sender as Page);
            }
        }

        /// <summary>
        /// 点滅ボタンを押した時に呼び出されます
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void btnBlink_Click(object sender, RoutedEventArgs e)
        {
            // Reported to the listener as a page click.
            if (EventListerner != null)
            {
                EventListerner.OnPageClick(this, sender as Page);
            }
        }
        #endregion

        #region Method

        /// <summary>
        /// Puts a page into one of three states based on path; every branch clears handwritten
        /// strokes and the selection, so a reused page keeps nothing from its last use.
        /// </summary>
        private static void SetPageImage(Page page, string path)
        {
            if( path == null )
            {
                page.ImageFilePath = null;
                page.pageImage.Source = null;
                page.HWCanvas.StorokeAllClear();
                page.Visibility = Visibility.Hidden;
                page.IsSelect = false;
                return;
            }

            // With an empty path the page stays visible with the busy animation shown and the
            // handwriting canvas collapsed, but it has no image.
            if (path == string.Empty)
            {
                page.ImageFilePath = null;
                page.pageImage.Source = null;
                page.HWCanvas.StorokeAllClear();
                page.HWCanvas.Visibility = Visibility.Collapsed;
                page.Visibility = Visibility.Visible;
                page.busyAnimation.Visibility = System.Windows.Visibility.Visible;
                page.IsSelect = false;
                return;
            }

            // With a real path the image file is set, the page and canvas are made visible, and
            // UpdateThumbnail reloads the picture.
            page.ImageFilePath = path;
            page.Visibility = Visibility.Visible;
            page.HWCanvas.StorokeAllClear();
            page.HWCanvas.Visibility = System.Windows.Visibility.Visible;
            page.IsSelect = false;
            page.UpdateThumbnail();

            return;
        }
        #endregion
    }
}
