/*
 * Shows one document page as a read-only full-screen sheet and lets horizontal swipes turn its
 * pages. Show builds a FullScreenDocument inside a WorkAreaViewItem and adds it to workAreaView,
 * while the lock and the workAreaViewItem field stop a second sheet from being stacked. Close
 * clears the view and both fields under the same lock. The ink canvas only recognizes gestures, so
 * a strong left or right swipe logs the page change and then turns the page after a short delay on
 * the UI thread. When workAreaView clears its items, the removal handler detaches events, then
 * unbinds and unloads the document.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using Sharp.TouchAndTray.WorkareaControls.Sheets;
using Sharp.TouchAndTray.ContentsControl;
using Sharp.TouchAndTray.General;

namespace Sharp.TouchAndTray.WorkareaControls
{
    public partial class FullScreenView : UserControl
    {
        /// <summary>
        /// Set by Show when a supported document is built and reset to null by Close; while it is
        /// non-null, Show returns without doing anything.
        /// </summary>
        private WorkAreaViewItem workAreaViewItem;
        /// <summary>
        /// The FullScreenDocument that Show builds, held as SheetBase for the gesture and logging
        /// code; it becomes null after Close, which the delayed page-turn actions check for.
        /// </summary>
        private SheetBase sheetBase;

        /// <summary>
        /// These four properties pass straight through to the XAML elements, so nothing is stored
        /// in this class.
        /// </summary>
        public Thickness AreaMargin { get { return workAreaView.Margin; } set { workAreaView.Margin = value; } }
        public Thickness CloseButtonMargin { get { return btnClose.Margin; } set { btnClose.Margin = value; } }
        /// <summary>
        /// The getter returns a new Size struct, so changing the returned value does not resize the
        /// button; only assigning the property does.
        /// </summary>
        public Size CloseButtonSize { get { return new Size(btnClose.Width, btnClose.Height); } set { btnClose.Width = value.Width; btnClose.Height = value.Height; } }
        public double ButtonFontSize { get { return btnClose.FontSize; } set { btnClose.FontSize = value; } }

        // 複数スレッドからアクセスするとで参照元の空チェックが実行できないので
        // ロックオブジェクトを作成します。
        private object lockObj = new object();

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public FullScreenView()
        {
            InitializeComponent();

            // Starts collapsed, and only a Show call that builds an item makes it visible.
            Visibility = Visibility.Collapsed;
            btnClose.Content = Properties.Resources.Return;
            btnClose.Click += new EventHandler<RoutedEventArgs>(btnClose_Click);

            // ワークエリアのオブジェクトがクリアされた時も同期を取ります
            workAreaView.OnRemoveItemByAllClear += new EventHandler<WorkAreaView.OnRemoveItemByAllClearEventArgs>(workAreaView_OnRemoveItemByAllClear);
        }

        /// <summary>
        /// 閉じるボタン押下
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
            // Resets the static full-screen flag on VirtualizingPageView after the view is
            // cleared; marking the event handled stops the click from bubbling to parent elements.
            VirtualizingPageView.fullScreenEventFlag = false;
            e.Handled = true;
        }

        /// <summary>
        /// Does nothing while an item is already shown, so a second call before Close cannot stack
        /// two sheets. Unknown document types return before anything is shown, and a memo builds
        /// nothing, so both leave the view hidden.
        /// </summary>
        public void Show(string filePath, int pageNum)
        {
            // 他スレッドからのアクセスがあるのでロックします
            lock (lockObj)
            {
            // モード中だったら何もせずに帰る（シートの二重表示防止用）
            if (workAreaViewItem != null)
            {
                return;
            }

            // ログ出力
            OutLogListViewFullscreen(Path.GetFileName(filePath), pageNum.ToString());


            // The field is already null here, and the Memo branch relies on it staying null so
            // that the block after the switch shows nothing.
            this.workAreaViewItem = null;
            var type = FileUtility.GetDocumentType(filePath);
            switch (type)
            {
                case FileUtility.DocumentType.PDF:
                case FileUtility.DocumentType.Image:
                case FileUtility.DocumentType.MSOffice:
                case FileUtility.DocumentType.Tiff:
                    {
                        // The page size from ContentsManager is passed through CalcFitSize with
                        // WorkAreaViewItem.MaxSize as the bound, and the result sizes the sheet.
                        Size sheetSize = ContentsManager.GetPageSize(filePath);
                        sheetSize = ImageUtility.CalcFitSize(sheetSize, WorkAreaViewItem.MaxSize);

                        workAreaViewItem = new WorkAreaViewItem();

                        var doc = new FullScreenDocument();
                        this.sheetBase = doc;

                        // Strokes drawn with this style are fully transparent, and both the
                        // default and the original attributes get it.
                        var invisibleStyle = new DrawingAttributes();
                        invisibleStyle.Color = System.Windows.Media.Colors.Transparent;

                        // Hooks the gesture handler on the canvas; the remove-then-add in
                        // SetDocumentEventHandler keeps it from being registered twice.
                        SetDocumentEventHandler(doc, true);
                        doc.hwCanvas.DefaultDrawingAttributes = invisibleStyle;
                        doc.hwCanvas.OriginalDrawingAttributes = invisibleStyle;

                        doc.hwCanvas.ReadOnly = true;
                        // GestureOnly makes the canvas treat each stroke as a gesture instead of
                        // keeping it as ink, which is how swipes reach hwCanvas_Gesture; with
                        // EditingModeInverted set to None, the inverted end of a stylus does
                        // nothing.
                        doc.hwCanvas.EditingMode = InkCanvasEditingMode.GestureOnly;
                        doc.hwCanvas.EditingModeInverted = InkCanvasEditingMode.None;
                        doc.CloseButtonIsVisible = false;
                        doc.Path = filePath;
                        doc.SetSize(sheetSize, false);
                        doc.Load();

                        // Binds at the centre of the size the view fills (WorkAreaViewItem.MaxSize), since
                        // ActualWidth and ActualHeight are 0 before the first layout.
                        doc.Bind(workAreaViewItem, new Point(WorkAreaViewItem.MaxSize.Width / 2, WorkAreaViewItem.MaxSize.Height / 2));
                        doc.colorMaker.Visibility = System.Windows.Visibility.Collapsed;

                        // The requested page is applied last, after Load and Bind. The number is
                        // passed on as given, and the log call above has already recorded it.
                        doc.PageJump(pageNum);

                        break;
                    }
                case FileUtility.DocumentType.Memo:
                    {
                        break;
                    }
                default:
                    {
                        return;
                    }
            }

            // ワークエリアアイテム生成完了後
            if (workAreaViewItem != null)
            {
                Visibility = Visibility.Visible;

                // The item is paused, made double-tappable and flagged for full-screen mode before
                // it is added, so it is in that state when workAreaView first holds it.
                workAreaViewItem.Pause();
                workAreaViewItem.CanDoubleTap = true;
                workAreaViewItem.IsFullScreenMode = true;
                // The double-tap handler attached here is detached again in
                // workAreaView_OnRemoveItemByAllClear.
                SetWorkAreaViewItemEventHandler(workAreaViewItem, true);
                workAreaView.AddItem(workAreaViewItem, false);
            }
            }
        }

        /// <summary>
        /// ジェスチャー発生
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void hwCanvas_Gesture(object sender, InkCanvasGestureEventArgs e)
        {
            ReadOnlyCollection<GestureRecognitionResult> results = e.GetGestureRecognitionResults();

            // Only the top-ranked result is examined, and only a Strong recognition acts; weaker
            // results and other gestures are ignored.
            if (results[0].RecognitionConfidence == RecognitionConfidence.Strong)
            {
                switch (results[0].ApplicationGesture)
                {
                    // 右スワイプ
                    case ApplicationGesture.Right:
                        // A rightward stroke moves back a page. The log is written first, so it
                        // records the page from before the change.
                        if (sheetBase is Document)
                        {
                            // ログ出力
                            OutLogFullscreenTurnBack();
                            // The page turn runs 50 ms later on the UI thread, and the lambda
                            // rereads sheetBase at that time, because Close may have set it to
                            // null in between.
                            Action prev = () =>
                            {
                                if (sheetBase != null)
                                {
                                    ((sheetBase as Document)).PrevPage();
                                }
                            };
                            PlatformUtility.ActionDelayUiThread(prev, 50);
                        }
                        break;

                    // 左スワイプ
                    case ApplicationGesture.Left:
                        // A leftward stroke moves forward a page and is logged and delayed in the
                        // same way as the right swipe.
                        if (sheetBase is Document)
                        {
                            // ログ出力
                            OutLogFullscreenTurnOver();
                            Action next = () =>
                            {
                                if (sheetBase != null)
                                {
                                    ((sheetBase as Document)).NextPage();
                                }
                            };
                            PlatformUtility.ActionDelayUiThread(next, 50);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// イベントハンドラの登録
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="isSet"></param>
        private void SetDocumentEventHandler(Document doc, bool isSet)
        {
            if (doc == null)
            {
                return;
            }

            // Always removes first, so calling with isSet true more than once leaves a single
            // subscription, and isSet false detaches it; removing a delegate that is not
            // subscribed has no effect.
            doc.hwCanvas.Gesture -= new InkCanvasGestureEventHandler(hwCanvas_Gesture);
            if (isSet)
            {
                doc.hwCanvas.Gesture += new InkCanvasGestureEventHandler(hwCanvas_Gesture);
            }
        }

        /// <summary>
        /// WorkAreaViewItemイベントハンドラの登録
        /// </summary>
        /// <param name="wi"></param>
        /// <param name="isSet"></param>
        private void SetWorkAreaViewItemEventHandler(WorkAreaViewItem wi, bool isSet)
        {
            if (wi == null) return;
            // Uses the same remove-then-add pattern as SetDocumentEventHandler, applied to
            // OnDoubleTapped.
            wi.OnDoubleTapped -= new EventHandler(WorkAreaViewItem_OnDoubleTapped);
            if (isSet)
            {
                wi.OnDoubleTapped += new EventHandler(WorkAreaViewItem_OnDoubleTapped);
            }
        }

        /// <summary>
        /// WorkAreaViewItem_OnDoubleTapped
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void WorkAreaViewItem_OnDoubleTapped(object sender, EventArgs e)
        {
        }

        public void Close()
        {
            // 他スレッドからのアクセスがあるのでロックします
            lock (lockObj)
            {
            // Show and Close both take lockObj, so they cannot interleave. The monitor is
            // reentrant on one thread, so if ClearItem raises OnRemoveItemByAllClear
            // synchronously, that handler's lock does not block.
            this.workAreaView.ClearItem();
            Visibility = Visibility.Collapsed; //非表示
            // Clearing both fields after ClearItem lets the next Show call build a new sheet.
            workAreaViewItem = null;
            this.sheetBase = null;
        }
        }

        /// <summary>
        /// WorkAreaViewItemが削除される前にイベント発生
        /// ここでまとめて初期化しています
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void workAreaView_OnRemoveItemByAllClear(object sender, WorkAreaView.OnRemoveItemByAllClearEventArgs e)
        {
            // The event detach below uses the workAreaViewItem field, while unbinding and
            // unloading use the removed item's content.
            WorkAreaViewItem wai = e.RemoveItem;
            if (wai != null)
            {
                // 他スレッドからのアクセスがあるのでロックします
                lock (lockObj)
                {
                SetWorkAreaViewItemEventHandler(workAreaViewItem, false);
                }

                // 初期化
                Document doc = wai.Content as Document;
                if (doc != null)
                {
                    // Runs UnBind then UnLoad, the reverse of the Load-then-Bind order in Show,
                    // and detaches the gesture handler last.
                    doc.UnBind();
                    doc.UnLoad();
                    SetDocumentEventHandler(doc, false);
                }
            }
        }

        #region ログ

        /// <summary>
        /// フルスクリーン中の情報ログを取得
        /// </summary>
        /// <param name="sheetName">シート名</param>
        /// <param name="page">ページ</param>
        private void OutLogListViewFullscreen(string sheetName, string page)
        {
            // 表示用ログ外部出力
            OperationLogger.Out(OperationLogger.Category.FULLSCREEN, "FullScreen",
                "", sheetName, page, "", "");
        }

        /// <summary>
        /// 前へページ（フルスクリーン）ログ出力
        /// </summary>
        private void OutLogFullscreenTurnBack()
        {
            OutLogFullscreenTurnOver("TurnBack", false);
        }

        /// <summary>
        /// 次へページ（フルスクリーン）ログ出力
        /// </summary>
        private void OutLogFullscreenTurnOver()
        {
            OutLogFullscreenTurnOver("TurnOver", true);
        }

        /// <summary>
        /// ページ送り（フルスクリーン）のログ出力
        /// </summary>
        /// <param name="direction">オペレーションタイプ</param>
        private void OutLogFullscreenTurnOver(string direction, bool front)
        {
            // Both page strings stay empty when the sheet is not a Document.
            string pageBeforeStr = "";
            string pageAfterStr = "";
            string sheetName = Path.GetFileName(sheetBase.Path);
            // front true gives +1 (TurnOver) and false gives -1 (TurnBack).
            int value = front ? 1 : -1;

            Document documentInFullscreen = sheetBase as Document;
            if (documentInFullscreen != null)
            {
                // The after page is computed as the current page plus or minus one, not read back
                // from the document. The swipe handlers call this before the delayed page turn, so
                // CurrentPageNum is still the page before the change; for example, a left swipe on
                // page 3 logs 3 and 4.
                int pageAfter = documentInFullscreen.CurrentPageNum + value;
                pageBeforeStr = documentInFullscreen.CurrentPageNum.ToString();
                pageAfterStr = pageAfter.ToString();
            }

            // ページ送りのログ、ページ送り元、ページ送り先は数値で出力
            OperationLogger.Out(OperationLogger.Category.FULLSCREEN_PAGE_CHANGE, direction,
                "", sheetName, pageBeforeStr, pageAfterStr, "");
        }

        #endregion
    }
}
