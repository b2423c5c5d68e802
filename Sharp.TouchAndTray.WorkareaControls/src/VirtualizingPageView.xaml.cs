/*
 * A WPF control shows a document's page thumbnails in rows of a fixed column count, sliding open
 * and shut by animating its own Height. Open works out the columns per row from the control width,
 * records the page to select and starts the open animation. When that animation completes, the
 * thumbnail paths are loaded, grouped into PageData rows and bound to the list box, and conversion
 * progress events then replace single rows as pages become ready. Row controls call back through
 * RowEventListener, and those callbacks share selectedPage and LatestSelectedPageNumber. Close
 * runs the closing animation, and its completion raises OnClosed and tears the rows down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Collections.ObjectModel;
using Sharp.TouchAndTray.WorkareaControls.Sheets;
using Sharp.TouchAndTray.ContentsControl;
using Sharp.TouchAndTray.General;
using Page = Sharp.TouchAndTray.WorkareaControls.Sheets.Page;

namespace Sharp.TouchAndTray.WorkareaControls
{
    public partial class VirtualizingPageView : UserControl , VirtualizingPageRow.RowEventListener
    {
        /// <summary>
        /// Thumbnail paths for the current document, reloaded by each CreateItemDataSource call.
        /// </summary>
        private List<string> imageFileList;

        /// <summary>
        /// Set by Open; read when the open animation completes, and used to filter progress events
        /// by document.
        /// </summary>
        private string _documentPath;

        /// <summary>
        /// Width that every page thumbnail is laid out at; Open's column count and CalcPageSize
        /// both use it.
        /// </summary>
        public static double DefaultPageWidth = 438.0;

        /// <summary>
        /// One PageData per row, bound to pageListBox; the progress handler replaces single
        /// elements so only that row refreshes.
        /// </summary>
        private ObservableCollection<PageData> itemDataSource = new ObservableCollection<PageData>();

        /// <summary>
        /// Columns per row, used both to split paths into rows and to map a page number back to its
        /// row, so both must see the same value; only Open changes it.
        /// </summary>
        private int _numberOfPagePerRow = 4;

        /// <summary>
        /// Storyboard now running, or null when no animation is active.
        /// </summary>
        private System.Windows.Media.Animation.Storyboard stBoundAnim;

        /// <summary>
        /// Name the control is registered under while animating; its "open_" or "close_" prefix
        /// tells the Completed handler which direction finished.
        /// </summary>
        private string translationName;

        public static double RightMargin = 20.0;

        public static double ResolutionWidth;

        public static double ResolutionHeight;

        /// <summary>
        /// Page currently highlighted and the row holding it; both are cleared when the view
        /// closes.
        /// </summary>
        private VirtualizingPageRow selectedRow;

        private Page selectedPage;

        /// <summary>
        /// Static, so it is shared by every instance; once OnFullScreenClick sets it, OnDoubleTap
        /// no longer selects or closes.
        /// </summary>
        public static bool fullScreenEventFlag = false;


        public VirtualizingPageView()
        {
            this.InitializeComponent();
            
            this.btnClose.Content = WorkareaControls.Properties.Resources.Close;
        }

        /// <summary>
        /// Flips as soon as Open or Close is called, before the animation ends, so the listener
        /// callbacks ignore input during the slide-out.
        /// </summary>
        public bool IsOpen { get; private set; }

        #region implements EventHandlers

        public class OnFullScreenEventArgs : EventArgs
        {
            public string DocumentPath { get; set; }
            public int PageNumber { get; set; }
        }

        /// <summary>
        /// event for full-screen display of a page.
        /// </summary>
        public event EventHandler<OnFullScreenEventArgs> OnFullScreen = delegate { };

        /// <summary>
        /// event for low memory.
        /// </summary>
        public event EventHandler<EventArgs> OnLowMemory = delegate { };

        /// <summary>
        /// Ignored while already open. Example with Width 1000 and ColumnMargin 10: each column
        /// takes 448, 980 is usable, floor(2.18) gives 2 columns, and the list box becomes 916
        /// wide.
        /// </summary>
        public void Open(string dcumentPath, int pangeNo)
        {
            if (this.IsOpen == false)
            {
                // set listbox size
                if (Double.IsNaN(this.Width) || Double.IsInfinity(this.Width))
                {
                    _numberOfPagePerRow = 4;
                    // Without an explicit width, four columns are assumed, giving a list box of 4
                    // * ColumnMargin + 1752 + 20.
                    this.pageListBox.Width = (4 * ColumnMargin) + (DefaultPageWidth * 4) + RightMargin;
                }
                else
                {
                    double pageTotalWidth = ColumnMargin + DefaultPageWidth;
                    double pageMaximumWidth = this.Width - RightMargin;
                    double averageWidth = Math.Max(1.0, Math.Floor(pageMaximumWidth / pageTotalWidth));
                    this.pageListBox.Width = (averageWidth * pageTotalWidth) + RightMargin;
                    // A width smaller than one column plus RightMargin still gives 1 column per row.
                    _numberOfPagePerRow = (int)averageWidth;
                }

                // Remembered so that OnDataUpdate can reselect this page once its row reports
                // data.
                this.LatestSelectedPageNumber = pangeNo;

                this.IsOpen = true;
                _documentPath = dcumentPath;

                // Rows are not built here; CreateItemDataSource runs after the open animation
                // completes.
                DoAnimation(true);
            }
        }

        /// <summary>
        /// documents pane close method
        /// </summary>
        public void Close()
        {
            if (this.IsOpen == true)
            {
                this.IsOpen = false;
                DoAnimation(false);
            }
        }

        /// <summary>
        /// With 10 thumbnails and 4 per row this builds three rows with start pages 1, 5 and 9, the
        /// last row holding two null slots. An empty thumbnail list leaves the old rows in place
        /// and subscribes to nothing.
        /// </summary>
        private void CreateItemDataSource(string dcumentPath)
        {
            imageFileList = ContentsManager.GetThumnailList(dcumentPath);
            if (imageFileList.Count > 0)
            {
                // The first thumbnail's proportions set the size used for every page.
                BitmapImage image = ImageUtility.GetBitmapForFile(imageFileList[0], 0);
                Size sz = CalcPageSize(new Size(image.Width, image.Height), imageFileList.Count);

                // Old rows are told to release their views before the collection is emptied.
                foreach (PageData pd in itemDataSource)
                {
                    pd.TerminateView();
                }
                itemDataSource.Clear();

                int nTotalCount = 0;
                int nStartPageNumber = 1;
                do
                {
                    string[] rowPaths = new string[_numberOfPagePerRow];
                    for (int nCountRow = 0; nCountRow < _numberOfPagePerRow; nCountRow++)
                    {
                        if (imageFileList.Count <= nTotalCount)
                        {
                            // Leaving early keeps the remaining slots null on a short last row.
                            break;
                        }
                        rowPaths[nCountRow] = imageFileList[nTotalCount];
                        nTotalCount++;
                    }
                    PageData pda = new PageData(rowPaths);
                    pda.Listener = this;
                    pda.DocumentPath = dcumentPath;
                    pda.StartPageNum = nStartPageNumber;
                    nStartPageNumber += _numberOfPagePerRow;
                    itemDataSource.Add(pda);
                }
                while (nTotalCount < imageFileList.Count);

                // Shared static page size, assigned before the ItemsSource binding is set.
                VirtualizingPageRow.PageSize = sz;
                this.pageListBox.ItemsSource = itemDataSource;
                // Close removes this subscription, and Open is ignored while open, so each open
                // adds it once.
                ConvertEventManager.Instance.OnProgress += new EventHandler<ConvertEventManager.OnProgressEventArgs>(ConvertEventManager_OnProgress);
            }
        }

        /// <summary>
        /// Calculates the pages.
        /// </summary>
        /// <param name="s">The s.</param>
        /// <param name="pageCount">The page count.</param>
        /// <returns></returns>
        private Size CalcPageSize(Size s, int pageCount)
        {
            // Gives a zero size while the control has no parent element. Otherwise the width is
            // fixed and the height scales: an 876 by 1240 image gives 438 by 620.
            FrameworkElement parent = this.Parent as FrameworkElement;
            if (parent == null) {
                return new Size(0.0, 0.0);
            }
            
            double maxWidth = DefaultPageWidth;
            double width = maxWidth;
            double height = s.Height * (width / s.Width);
            return new Size(width, height);
        }

        /// <summary>
        /// Data for one row: its page image paths, where an unfilled slot stays null, and the
        /// number of its first page.
        /// </summary>
        public class PageData
        {
            public VirtualizingPageRow.RowEventListener Listener { get; set; }
            public string DocumentPath { get; set; }
            public int StartPageNum { get; set; }
            public List<string> PageRowPaths { get; private set; }
            public event EventHandler<EventArgs> OnTerminateView = delegate { };
            /// <summary>
            /// Copies into a new list, so changing a slot later leaves the caller's array
            /// untouched.
            /// </summary>
            public PageData(string[] imageFileList)
            {
                PageRowPaths = new List<string>();
                PageRowPaths.AddRange(imageFileList);
            }

            public void TerminateView()
            {
                OnTerminateView(this, EventArgs.Empty);
            }
        }

        #endregion

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        #region Animation

        /// <summary>
        /// Does the animation.
        /// </summary>
        /// <param name="toOpen">if set to <c>true</c> [to open].</param>
        private void DoAnimation(bool toOpen)
        {
            // Only one open or close animation runs at a time. A request made while one is running
            // replaces it, so the view follows the IsOpen value set by Open or Close.
            if (this.stBoundAnim != null)
            {
                // The previous storyboard's Completed handler is detached and its name
                // unregistered, so it cannot finish a state that has been replaced.
                this.stBoundAnim.Completed -= stBoundAnim_Completed;
                this.UnregisterName(this.translationName);
                this.translationName = null;
                this.stBoundAnim = null;
            }
            Window window = Window.GetWindow(this);
            if (!toOpen)
            {
                this.stBoundAnim = new Storyboard();
                stBoundAnim.Completed += new EventHandler(stBoundAnim_Completed);

                // The hash code keeps the registered name distinct per control, and the prefix is
                // read back by the Completed handler.
                this.translationName = "close_" + this.GetHashCode();
                DoubleAnimation aniCls = new DoubleAnimation();
                aniCls.Duration = new Duration(TimeSpan.FromSeconds(0.4));
                // Waits 0.2 s, then shrinks from the current height to zero over 0.4 s while
                // decelerating.
                aniCls.BeginTime = new TimeSpan?(TimeSpan.FromSeconds(0.2));
                aniCls.DecelerationRatio = 0.9;
                aniCls.From = new double?(this.ActualHeight);
                aniCls.To = new double?(0.0);
                Storyboard.SetTargetName(aniCls, this.translationName);
                Storyboard.SetTargetProperty(aniCls, new PropertyPath(FrameworkElement.HeightProperty));
                this.stBoundAnim.Children.Add(aniCls);
                // Progress is dropped as soon as closing starts, so rows are not replaced during
                // the slide-out.
                ConvertEventManager.Instance.OnProgress -= ConvertEventManager_OnProgress;
            }
            else
            {
                this.stBoundAnim = new Storyboard();
                stBoundAnim.Completed += new EventHandler(stBoundAnim_Completed);

                this.translationName = "open_" + this.GetHashCode();
                DoubleAnimation daOpe = new DoubleAnimation();
                daOpe.Duration = new Duration(TimeSpan.FromSeconds(0.4));
                daOpe.BeginTime = new TimeSpan?(TimeSpan.FromSeconds(0.2));
                daOpe.DecelerationRatio = 0.9;
                daOpe.From = new double?(0.0);
                // Grows from zero to the full height of the hosting window.
                daOpe.To = new double?(window.ActualHeight);
                Storyboard.SetTargetName(daOpe, this.translationName);
                Storyboard.SetTargetProperty(daOpe, new PropertyPath(FrameworkElement.HeightProperty));
                this.stBoundAnim.Children.Add(daOpe);
            }
            // Registration lets SetTargetName resolve to this control; Begin with true makes the
            // storyboard controllable.
            this.RegisterName(this.translationName, this);
            this.stBoundAnim.Begin(this, true);
        }

        /// <summary>
        /// Maps a converted page to its row and slot. With 4 per row, page 9 gives row 9/4 = 2 and
        /// slot (9-1)%4 = 0, while page 8 gives remainder 0, so the row drops to 1 and the slot is
        /// 3.
        /// </summary>
        private void ConvertEventManager_OnProgress(object sender, ConvertEventManager.OnProgressEventArgs e)
        {
            try
            {
                // Page number 0 is ignored, since it would map to row -1.
                if (e.PageNum == 0)
                {
                    return;
                }
                if (_documentPath.Equals(e.DocumentPath, StringComparison.CurrentCultureIgnoreCase))
                {
                    int index = e.PageNum / _numberOfPagePerRow;

                    int sub = e.PageNum % _numberOfPagePerRow;
                    if (sub == 0)
                    {
                        index--;
                    }

                    // A new PageData is built instead of editing the existing one, so assigning it
                    // into the collection raises a replace notification for that row.
                    PageData data = new PageData(this.itemDataSource[index].PageRowPaths.ToArray());
                    data.DocumentPath = _documentPath;
                    data.Listener = this;
                    data.StartPageNum = itemDataSource[index].StartPageNum;
                    List<string> list = ContentsManager.GetThumnailList(_documentPath, e.PageNum);
                    // If no thumbnail exists yet for the page, its slot gets an empty string.
                    string imagePath = "";
                    if (list.Count > 0)
                    {
                        imagePath = list[0];
                    }
                    data.PageRowPaths[(e.PageNum - 1) % _numberOfPagePerRow] = imagePath;
                    // The collection is bound to the UI, so the assignment is routed through the
                    // dispatcher.
                    PlatformUtility.CheckThread(Dispatcher, () =>
                    {
                        itemDataSource[index] = data;
                    });
                }
            }
            catch (Exception ex)
            {
                // Any exception, including an out-of-range row after the rows were cleared, is
                // logged rather than thrown.
                Logger.Exception(ex, Logger.ClientMethodType.POST);
            }
        }

        private void stBoundAnim_Completed(object sender, EventArgs e)
        {
            // The closing run raises OnClosed before the rows are torn down, so handlers still see
            // the old rows.
            if (translationName.StartsWith("close_"))
            {
                OnClosed(this, new EventArgs());
                ClosingFunc();
            }
            else
            {
                // After opening, the rows are built on the UI thread after a 20 ms delay; running
                // out of memory is reported through OnLowMemory.
                PlatformUtility.ActionDelayUiThread(() =>
                {
                    try
                    {
                        CreateItemDataSource(_documentPath);
                    }
                    catch (LowMemoryException)
                    {
                        OnLowMemory(this, EventArgs.Empty);
                    }
                }, 20);
            }
            // Both directions end by dropping the registered name and the storyboard, so the next
            // DoAnimation starts fresh.
            this.UnregisterName(translationName);
            translationName = null;
            stBoundAnim = null;
        }

        #endregion

        /// <summary>
        /// Closings the func.
        /// </summary>
        private void ClosingFunc()
        {
            // Clears the selection, stops progress updates and terminates each row's view before
            // emptying the list.
            selectedRow = null;
            selectedPage = null;
            ConvertEventManager.Instance.OnProgress -= ConvertEventManager_OnProgress;
            foreach (PageData pd in itemDataSource)
            {
                pd.TerminateView();
            }
            itemDataSource.Clear();
        }

        /// <summary>
        /// Only stores the values in the shared static fields.
        /// </summary>
        public void ResolutionSettings(double resolutionWidth, double resolutionHeight)
        {
            VirtualizingPageView.ResolutionWidth = resolutionWidth;
            VirtualizingPageView.ResolutionHeight = resolutionHeight;
        }

        #region implements VirtualizingPageRow.RowEventListener

        /// <summary>
        /// Page number last selected, first given by Open and then updated on each selection
        /// change.
        /// </summary>
        public int LatestSelectedPageNumber { get; private set; }

        /// <summary>
        /// Every click is logged, even on the page already selected; the highlight moves only when
        /// the page differs.
        /// </summary>
        public void OnPageClick(VirtualizingPageRow rowCtrl, Page page)
        {
            if (!this.IsOpen)
            {
                return;
            }

            OutLogListViewSelected(Path.GetFileName(rowCtrl.DocumentPath), page.PageNumber.ToString());

            // Switch the selection when a different page is chosen.
            if (!page.Equals(selectedPage))
            {
                if (selectedPage != null)
                {
                    selectedPage.IsSelect = false;
                }
                page.IsSelect = true;
                selectedPage = page;
                selectedRow = rowCtrl;
                LatestSelectedPageNumber = selectedPage.PageNumber;
            }
        }

        /// <summary>
        /// The event arguments are captured before the delay, so the document and page raised are
        /// those current at the tap.
        /// </summary>
        public void OnFullScreenClick(VirtualizingPageRow rowCtrl, Page page)
        {
            if (!this.IsOpen)
            {
                return;
            }

            fullScreenEventFlag = true;
            OnFullScreenEventArgs arg = new OnFullScreenEventArgs();
            arg.DocumentPath = _documentPath;
            arg.PageNumber = page.PageNumber;

            // TapAndHold(full-screen) selects the page first.
            this.OnPageClick(rowCtrl, page);

            // Raise the full-screen event after a short delay.
            PlatformUtility.ActionDelayUiThread(() =>
            {
                try
                {
                    // Runs 100 ms later on the UI thread, and a handler's exception is logged
                    // instead of propagating.
                    OnFullScreen(this, arg);
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex, Logger.ClientMethodType.POST);
                }
            }, 100);
        }

        /// <summary>
        /// When a row refreshes and holds the last selected page, that page is selected again, so
        /// the highlight survives row replacement.
        /// </summary>
        public void OnDataUpdate(VirtualizingPageRow rowCtrl, Page page)
        {
            if (!this.IsOpen)
            {
                return;
            }

            if (page.PageNumber == LatestSelectedPageNumber)
            {
                OnPageClick(rowCtrl,page);
            }
        }

        /// <summary>
        /// Selects the page and closes the view.
        /// </summary>
        /// <param name="rowCtrl"></param>
        /// <param name="page"></param>
        public void OnDoubleTap(VirtualizingPageRow rowCtrl, Page page)
        {
            if (!this.IsOpen)
            {
                return;
            }

            // Does the same selection switch as OnPageClick without logging it, then closes the
            // view.
            if (fullScreenEventFlag==false)
            {
                if (!page.Equals(selectedPage))
                {
                    if (selectedPage != null)
                    {
                        selectedPage.IsSelect = false;
                    }
                    page.IsSelect = true;
                    selectedPage = page;
                    selectedRow = rowCtrl;
                    LatestSelectedPageNumber = selectedPage.PageNumber;
                }
                Close();
            }
        }
        #endregion

        private void pageListBox_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
            // Marks boundary feedback as handled, so panning past the end of the list does not
            // move the window.
            e.Handled = true;
        }

        private void pageListBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Every key press is swallowed, so the keyboard cannot scroll or select in the list.
            e.Handled = true;
        }

        private void VirtualizingPageRow_OnLowMemory(object sender, EventArgs e)
        {
            // Passes a row's low-memory report on to this control's OnLowMemory subscribers.
            OnLowMemory(this, EventArgs.Empty);
        }

        /// <summary>
        /// Reads and writes the list box margin directly.
        /// </summary>
        public Thickness ListBoxMargin
        {
            get
            {
                return pageListBox.Margin;
            }
            set
            {
                pageListBox.Margin = value;
            }
        }

        public Thickness CloseButtonMargin
        {
            get
            {
                return btnClose.Margin;
            }
            set
            {
                btnClose.Margin = value;
            }
        }

        /// <summary>
        /// Getter and setter both go straight to the close button's Width and Height.
        /// </summary>
        public Size CloseButtonSize
        {
            get
            {
                return new Size(btnClose.Width, btnClose.Height);
            }
            set
            {
                btnClose.Width = value.Width;
                btnClose.Height = value.Height;
            }
        }

        /// <summary>
        /// Static values forward to VirtualizingPageRow's static values, so a change applies to
        /// every view.
        /// </summary>
        public static double RowMargin
        {
            get { return VirtualizingPageRow.RowMargin; }
            set { VirtualizingPageRow.RowMargin = value; }
        }

        public static double ColumnMargin
        {
            get { return VirtualizingPageRow.ColumnMargin; }
            set { VirtualizingPageRow.ColumnMargin = value; }
        }

        private void OutLogListViewSelected(string sheetName, string page)
        {
            // Writes one selection entry to the operation log, with the file name and page number.
            OperationLogger.Out(OperationLogger.Category.SELECT, "Selected", "", sheetName, page, "", "");
        }

        /// <summary>
        /// Raised when the closing animation finishes, just before the rows are cleared.
        /// </summary>
        public event EventHandler<EventArgs> OnClosed = delegate { };
    }
}
