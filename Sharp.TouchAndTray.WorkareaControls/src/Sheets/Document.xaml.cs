/*
 * Shows a converted document as page images with a handwriting (ink) layer on top, and keeps ink
 * and a thumbnail saved for each page. Load and Reload decide whether to show cached pages, resume
 * a partial conversion or start a new one through ConvertEventManager. Progress, password and
 * error events from the converter then update pageList, _maxPageCount and ConvertState. The
 * ConvertState setter is the single switch that subscribes to or unsubscribes from those converter
 * events and enables or disables rotating and scaling on the parent WorkAreaViewItem. Page
 * navigation saves the current page's ink before it swaps the image and ink file, and
 * GetSeiarizeableSaveInfo and Create write and restore the sheet's state as XML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Sharp.TouchAndTray.ContentsControl;
using Sharp.TouchAndTray.General;
using Sharp.TouchAndTray.WorkareaControls.Properties;
namespace Sharp.TouchAndTray.WorkareaControls.Sheets
{
    /// <summary>
    /// Interaction logic 
    /// </summary>
    public partial class Document : SheetBase, IDisposable
    {
        // ドキュメント変更イベントに受け渡す引数
        #region OnReloadConfirmationEventArgs
        public class OnReloadConfirmationEventArgs : EventArgs
        {
            /// <summary>
            /// Filled by TimeStampUpdateCheck and LoadSub with this sheet's Path and the number of
            /// ink files already saved for it, so that a handler can ask the user whether to
            /// reload.
            /// </summary>
            public string DocumentPath { get; set; }
            public int IsfFileCount { get; set; }
        }
        #endregion

        // パスワード保護を示す引数
        #region OnPasswordDialogNotifyEventArgs
        public class OnPasswordDialogNotifyEventArgs : EventArgs
        {
            /// <summary>
            /// Serves two kinds of event. For Office password dialogs, IsVisible and
            /// IsPasswordClear report the dialog state. For PDF password requests, the handler
            /// writes Password and IsEntry, and these are copied back to the converter or to the
            /// stroke-insertion callback.
            /// </summary>
            public string DocumentPath { get; set; }
            public bool IsVisible { get; set; }
            public bool IsPasswordClear { get; set; }
            public string Password { get; set; }
            public bool IsEntry { get; set; }
            /// <summary>
            /// Set only by Callback_forInsertStrokeToPDF, which passes on the flag that the PDF
            /// stroke insertion supplies.
            /// </summary>
            public bool IsPermissionsPassword { get; set; }
        }
        #endregion

        #region OnEnterPasswordClickEventArgs
        // パスワード入力ボタンの引数
        public class OnEnterPasswordClickEventArgs : EventArgs
        {
            /// <summary>
            /// Set by an OnEnterPasswordClick handler. While it stays false, btnPassword_Click
            /// hides the password panel and calls Load again.
            /// </summary>
            public bool IsCancel { get; set; }
        }
        #endregion

        // コンテンツの変換状態
        #region ConvertStates
        public enum ConvertStates
        {
            /// <summary>
            /// Normal means every page image is present. It is the only state in which the
            /// ConvertState setter unsubscribes from converter events; every other state keeps them
            /// hooked.
            /// </summary>
            Normal,
            Converting,
            Protected,
            /// <summary>
            /// Some page images exist and can be browsed while conversion of the rest continues.
            /// </summary>
            ConvertsRemaining,
            Cancel,
            Error
        }
        #endregion

        // 変換状態変更イベントハンドラの引数
        #region OnConvertStateChangedEventArgs
        public class OnConvertStateChangedEventArgs : EventArgs
        {
            /// <summary>
            /// Carries the state that has just been assigned; the event is raised only when the
            /// state really changed.
            /// </summary>
            public ConvertStates NewState { get; set; }
        }
        #endregion

        // デコードエラーの引数
        #region OnDecordErrorEventArgs
        public class OnDecordErrorEventArgs : EventArgs
        {
            /// <summary>
            /// IsLowMemory is set for LowMemoryException or Result.LowMemory, and IsPageZero for
            /// Result.ErrPageZero. Both stay false for any other decode failure.
            /// </summary>
            public bool IsLowMemory { get; set; }
            public bool IsPageZero { get; set; }
        }
        #endregion

        // ページ変更時の引数
        #region PageChangedEventArgs
        public class PageChangedEventArgs : System.EventArgs
        {
            /// <summary>
            /// Both numbers are 1-based; the currentPageIndex setter adds one to the zero-based
            /// indexes.
            /// </summary>
            public int OldPageNumber { get; set; }
            public int NewPageNumber { get; set; }
        }
        #endregion

        //##############################################################################
        // 追加情報
        // シリアライズ目的で公開
        #region DetailSaveInfo
        [System.Serializable]
        public class DetailSaveInfo
        {
            /// <summary>
            /// Zero-based index of the page that was showing. Create assigns it straight to
            /// currentPageIndex.
            /// </summary>
            public int PageIndex { get; set; }
            public ConvertStates ConvertState { get; set; }
            /// <summary>
            /// GetSeiarizeableSaveInfo never fills this property, and Create takes the initial size
            /// from the outer SeiarizeableSaveInfo instead.
            /// </summary>
            public Size InitialSize { get; set; }

            /// <summary>
            /// The string is read as text by XmlSerializer. This returns null after
            /// logging when parsing fails, and Create turns null into an ArgumentException.
            /// </summary>
            internal static DetailSaveInfo Deserializable(string xml)
            {
                DetailSaveInfo ret = null;
                try
                {
                    System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(DetailSaveInfo));
                    using (System.IO.StringReader reader = new System.IO.StringReader(xml))
                    {
                        ret = serializer.Deserialize(reader) as DetailSaveInfo;
                    }

                }
                catch (Exception ex)
                {
                    Logger.Exception(ex);
                }
                return ret;
            }

            /// <summary>
            /// Serializes into a memory stream and decodes the bytes as UTF-8. The resulting string
            /// is stored in SeiarizeableSaveInfo.info and later read back by Deserializable.
            /// </summary>
            internal string ToXml()
            {
                string ret = null;
                 System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(DetailSaveInfo));
                 using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                 {
                     serializer.Serialize(ms, this);
                     byte[] xmlBytes = ms.ToArray();
                     System.Text.Encoding encode = System.Text.Encoding.GetEncoding("utf-8");
                     ret = encode.GetString(xmlBytes);
                 }
                 return ret;
            }
        }
        #endregion

        // ドキュメント情報の管理　こんな集合でいいのか？
        private class DocPageList
        {
            /// <summary>
            /// Ordered page image paths, where list position equals the zero-based page index.
            /// Every member locks apilock because converter progress handlers add or reload entries
            /// while navigation code on the UI thread reads them.
            /// </summary>
            private object apilock = new object();
            private List<string> _pageList = new List<string>();

            /// <summary>
            /// Replaces the whole list with the image files ContentsManager currently reports for
            /// the document, so entries added one at a time by progress events are dropped in
            /// favour of that listing.
            /// </summary>
            public void Reload(string path)
            {
                lock (apilock)
                {
                    _pageList = ContentsManager.GetImageFileList(path, true);
                }
            }
            public int Count
            {
                get
                {
                    int ret;
                    lock (apilock)
                    {
                        ret = _pageList.Count;
                    }
                    return ret;
                }
            }

            /// <summary>
            /// Returns null for any index at or past Count; for example, with three pages, index 3
            /// gives null. NextPage and PrevPage test for that null, while RefreshPage and PageJump
            /// pass the result straight to GetBitmapForFile.
            /// </summary>
            public string GetImagePath(int index)
            {
                lock (apilock)
                {
                    if (_pageList.Count > index)
                        return _pageList[index];
                    else
                        return null;
                }
            }
            public void Add(string path)
            {
                lock (apilock)
                {
                    _pageList.Add(path);
                }
            }
            public void Clear()
            {
                lock (apilock)
                {
                    _pageList.Clear();
                }
            }
        }
        /// <summary>
        /// Serializes PageJump, NextPage and PrevPage so that saving ink and switching the image
        /// and ink file happen as one step.
        /// </summary>
        private object pageChangeLockObject = new object();
        private DocPageList pageList = new DocPageList();

        /// <summary>
        /// Starts as Converting by direct field assignment, so no converter subscription or state
        /// event happens until the setter is first used.
        /// </summary>
        private ConvertStates _convertState = ConvertStates.Converting;
        private int _localCurrentPageIndex;
        /// <summary>
        /// Created on demand by Token and disposed and nulled by CancelTokenRelease, so the next
        /// conversion after a release gets a fresh, uncancelled source.
        /// </summary>
        private CancellationTokenSource cancelTokenSource;        
        /// <summary>
        /// While converting, this holds the converter's AllPageCount; after completion it holds
        /// pageList.Count. NextPage uses it as its bound, so it can move to a page whose image has
        /// not arrived yet.
        /// </summary>
        private int _maxPageCount;

        /// <summary>
        /// 背景色 何も表示されていないたまも表示されているように見せるため
        /// </summary>
        private static Brush backgroundColor = new SolidColorBrush(Color.FromArgb(0, 125, 125, 125));
        /// <summary>
        /// Static, so the value is shared by all Document instances. The constructor copies it into
        /// Background, so a change affects only documents created afterwards.
        /// </summary>
        public static Brush BackgroundColor
        {
            get
            {
                return backgroundColor;

            }
            set
            {
                backgroundColor = value;
            }
        }

        /// <summary>
        /// Static like the other layout settings below, so one assignment changes the value for
        /// every Document.
        /// </summary>
        private static Thickness _passwordButtonMargin = new Thickness(20);
        public static Thickness PasswordButtonMargin
        {
            get { return _passwordButtonMargin; }
            set { _passwordButtonMargin = value; }
        }

        private static double _passwordButtonWidth = 200;
        public static double PasswordButtonWidth
        {
            get { return _passwordButtonWidth; }
            set { _passwordButtonWidth = value; }
        }

        private static double _passwordMessageFontSize = 12;
        public static double PasswordMessageFontSize
        {
            get { return _passwordMessageFontSize; }
            set { _passwordMessageFontSize = value; }
        }

        private static double _reloadButtonWidth = 120;
        public static double ReloadButtonWidth
        {
            get { return _reloadButtonWidth; }
            set { _reloadButtonWidth = value; }
        }

        private static double _reloadButtonHeight = 40;
        public static double ReloadButtonHeight
        {
            get { return _reloadButtonHeight; }
            set { _reloadButtonHeight = value; }
        }

        private static double _reloadButtonFontSize = 12;
        public static double ReloadButtonFontSize
        {
            get { return _reloadButtonFontSize; }
            set { _reloadButtonFontSize = value; }
        }

        /// <summary>
        /// Every event starts with an empty handler, so raising it never needs a null check;
        /// handlers added later run after that empty one.
        /// </summary>
        public event EventHandler<OnReloadConfirmationEventArgs> OnReloadConfirmation = (p1, p2) => { return; };
        public event EventHandler<OnConvertStateChangedEventArgs> OnConvertStateChanged = (p1, p2) => { return; };
        public event EventHandler<OnEnterPasswordClickEventArgs> OnEnterPasswordClick = (p1, p2) => { return; };
        public event EventHandler<OnPasswordDialogNotifyEventArgs> OnMSOfficePasswordDialogNotify = (p1, p2) => { return; };
        public event EventHandler<OnPasswordDialogNotifyEventArgs> OnPdfPassword = (p1, p2) => { return; };
        public event EventHandler<EventArgs> OnPdfPasswordError = (p1, p2) => { return; };
        public event EventHandler<OnDecordErrorEventArgs> OnDecordError = (p1, p2) => { return; };
        public event EventHandler<EventArgs> OnDecordSuccess = (p1, p2) => { return; };
        public event EventHandler<EventArgs> OnReloadClick = (p1, p2) => { return; };
        public event EventHandler<PageChangedEventArgs> PageChanged = (p1, p2) => { return; };

        #region(needly props)
        /// <summary>
        /// Zero-based index into pageList. The setter raises PageChanged on every assignment, even
        /// when the value is unchanged. For example, going from index 0 to 2 reports OldPageNumber
        /// 1 and NewPageNumber 3.
        /// </summary>
        private int currentPageIndex
        {
            get
            {
                return _localCurrentPageIndex;
            }
            set
            {
                var args = new PageChangedEventArgs { OldPageNumber = (_localCurrentPageIndex + 1), NewPageNumber = (value + 1) };

                _localCurrentPageIndex = value;
                this.PageChanged(this, args);
            }
        }

        /// <summary>
        /// Creates the cancellation source the first time it is needed, so ConvertAsync always
        /// receives a token that DecordeCancel can later cancel.
        /// </summary>
        private CancellationToken Token
        {
            get
            {
                if (cancelTokenSource == null)
                {
                    cancelTokenSource = new CancellationTokenSource();
                }

                return cancelTokenSource.Token;
            }
        }
        #endregion

        #region properties        
        /// <summary>
        /// 変換状態
        /// </summary>
        public ConvertStates ConvertState
        {
            get
            {
                return _convertState;
            }
            // Every assignment, even of the same value, re-runs the subscription switch and the
            // parent's rotate and scale flags; Bind relies on this by assigning the state to
            // itself. Only a real change raises OnConvertStateChanged.
            private set
            {
                ConvertStates oldState = _convertState;
                _convertState = value;
                if (_convertState == ConvertStates.Normal)
                {
                    // Once every page is present, this sheet stops listening to converter progress
                    // and password events.
                    SetEventHnadler(false);
                }
                else
                {
                    SetEventHnadler(true);
                }

                WorkAreaViewItem parent = this.Parent as WorkAreaViewItem;
                if (parent != null)
                {
                    // Rotating and scaling are blocked only while Converting. In ConvertsRemaining
                    // the pages shown so far can be rotated and scaled.
                    if (_convertState == ConvertStates.Converting)
                    {
                        parent.CanRotate = false;
                        parent.CanScale = false;
                    }
                    else
                    {
                        parent.CanRotate = true;
                        parent.CanScale = true;
                    }
                }

                if (oldState != value)
                {
                    var args = new OnConvertStateChangedEventArgs { NewState = value };
                    this.OnConvertStateChanged(this, args);
                }
            }
        }

        /// <summary>
        /// Total page count; during conversion it can be larger than the number of page images
        /// loaded so far.
        /// </summary>
        public int PageCount
        {
            get
            {
                return _maxPageCount;
            }
        }

        /// <summary>
        /// 1-based form of currentPageIndex.
        /// </summary>
        public int CurrentPageNum
        {
            get
            {
                return currentPageIndex + 1;
            }
        }

        /// <summary>
        /// プリント機能が使えるかどうか
        /// </summary>
        public override bool IsPrintable
        {
            // Asks ContentsManager for the document's printable attribute. If that throws, the
            // exception is logged and the getter returns true. The setter writes the base
            // property, which this getter never reads.
            get
            {
                bool ret = true;

                try
                {
                    ret = ContentsManager.GetAttribute(this.Path,
                        ContentsManager.DocAttribute.Printable);
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex);
                }

                return ret;
            }
            internal set
            {
                base.IsPrintable = value;
            }
        }
     
        internal override HandWriteCanvas HWCanvas
        {
            get { return this.hwCanvas; }
        }

        internal override SheetTitle SheetTitleObj
        {
            get { return this.sheetTitle; }
        }

        protected override ColorMarker ColorMarkerObj
        {
            get { return this.colorMaker; }
        }
        
        /// <summary>
        /// The constructor and successful progress events set this to false; nothing in this class
        /// sets it to true.
        /// </summary>
        public bool DeleteIfError{get;set;}
        #endregion
        
        /// <summary>
        /// Restores a sheet from the XML written by GetSeiarizeableSaveInfo. It throws
        /// ArgumentException when the saved type name is not this class's full name or when the
        /// inner DetailSaveInfo cannot be read.
        /// </summary>
        public static Document Create(string xml)
        {
            Document document = new Document();
            SeiarizeableSaveInfo seiarizeableSaveInfo = SeiarizeableSaveInfo.Deserialize(xml);

            if (!document.GetType().ToString().Equals(seiarizeableSaveInfo.Type))
            {
                throw new ArgumentException("not Document =" + seiarizeableSaveInfo.Type);
            }

            // The ink layer must target the page image before the ink file path is set during
            // Load.
            document.hwCanvas.TargetCanvas = document.pageImage;
            document.Path = seiarizeableSaveInfo.Path;
            DetailSaveInfo detail = DetailSaveInfo.Deserializable(seiarizeableSaveInfo.info);
            if (detail != null)
            {
                // Assigning the restored index raises PageChanged before the caller can attach
                // handlers. Load later shows this page rather than the first one.
                document.currentPageIndex = detail.PageIndex;
                // Restoring a non-Normal state such as Protected or ConvertsRemaining subscribes
                // this sheet to converter events at once. The parent is still null here, so rotate
                // and scale flags are applied later in Bind.
                document.ConvertState = detail.ConvertState;
            }
            else
            {
                throw new ArgumentException("Can't deserialize SeiarizeableSaveInfo.info = " + seiarizeableSaveInfo.info);
            }
            #region version support
            // version 1.0 no support InitialSize
            if (seiarizeableSaveInfo.Version == "1.0")
            {
                seiarizeableSaveInfo.InitialSize = seiarizeableSaveInfo.CurrentSize;
            }
            #endregion
            document.InitialSize = seiarizeableSaveInfo.InitialSize;
            // The sheet and its content grid start at the initial size; the saved scale and
            // translation are then applied by SetTransformGroup.
            document.Width = document.contentsGrid.Width = document.InitialSize.Width;
            document.Height = document.contentsGrid.Height = document.InitialSize.Height;

            document.SetTransformGroup(seiarizeableSaveInfo.Scale, seiarizeableSaveInfo.Translate);
            document.IsContentsMode = seiarizeableSaveInfo.Pinned;

            return document;
        }

        // コンストラクタ
        public Document()
            : base(true)
        {
            InitializeComponent();

            // The ink layer draws over pageImage; Create sets the same target again for restored
            // sheets.
            this.hwCanvas.TargetCanvas = this.pageImage;
            this.BorderBrush = TitleColor1;
            this.Background = BackgroundColor;

            // 二本指側面Flick
            OnTwoFingerSideFlick += new EventHandler<OnTwoFingerSideFlickEventArgs>(Document_OnTwoFingerSideFlick);
            // SizeChanged keeps the clip in step with the size, and Loaded shows the password
            // panel for a sheet restored in the Protected state.
            this.SizeChanged += new SizeChangedEventHandler(Document_SizeChanged);
            this.Loaded += new RoutedEventHandler(Document_Loaded);

            this.btnReload.Content = Properties.Resources.Reload;
            this.txtMsg.Text = Properties.Resources.MSG002;
            this.btnPassword.Content = Properties.Resources.PasswordEntry;

            this.DeleteIfError = false;
        }

        private void Document_Loaded(object sender, RoutedEventArgs e)
        {
            // The password panel can only be shown once the visual tree is loaded, so a restored
            // Protected state is applied here rather than in Create.
            if (ConvertState == ConvertStates.Protected)
            {
                ChangePasswordEntryUi(true);
            }
        }
        /// <summary>
        /// 変換系のイベントをセットする
        /// </summary>
        /// <param name="isSet"></param>
        private void SetEventHnadler(bool isSet)
        {
            // Removing each handler before adding it keeps at most one subscription per handler,
            // because delegates for the same target and method compare equal. Calling with false
            // only removes them.
            ConvertEventManager.Instance.OnProgress -= new EventHandler<ConvertEventManager.OnProgressEventArgs>(this.Instance_OnProgress);
            ConvertEventManager.Instance.OnMsOfficePasswordDialogNotify -= new EventHandler<ConvertEventManager.OnMsOfficePasswordDialogNotifyEventArgs>(this.Instance_OnMsOfficePasswordDialogNotify);
            ConvertEventManager.Instance.OnPdfPasswordRequest -= new EventHandler<ConvertEventManager.OnPdfPasswordRequestEventArgs>(this.Instance_OnPdfPasswordRequest);
            ConvertEventManager.Instance.OnPdfPasswordError -= new EventHandler<ConvertEventManager.OnPdfPasswordErrorEventArgs>(this.Instance_OnPdfPasswordError);

            
            if (isSet)
            {
                ConvertEventManager.Instance.OnProgress += new EventHandler<ConvertEventManager.OnProgressEventArgs>(this.Instance_OnProgress);
                ConvertEventManager.Instance.OnMsOfficePasswordDialogNotify += new EventHandler<ConvertEventManager.OnMsOfficePasswordDialogNotifyEventArgs>(this.Instance_OnMsOfficePasswordDialogNotify);
                ConvertEventManager.Instance.OnPdfPasswordRequest += new EventHandler<ConvertEventManager.OnPdfPasswordRequestEventArgs>(this.Instance_OnPdfPasswordRequest);
                ConvertEventManager.Instance.OnPdfPasswordError += new EventHandler<ConvertEventManager.OnPdfPasswordErrorEventArgs>(this.Instance_OnPdfPasswordError);
            }
        }

        void Document_OnTwoFingerSideFlick(object sender, OnTwoFingerSideFlickEventArgs e)
        {
            // Any side flick other than PrevPage, including any value added later, goes to the
            // next page.
            if (e.SideFlick == WorkAreaViewItem.TouchOperation.PrevPage)
            {
                this.PrevPage();
            }
            else
            {
                this.NextPage();
            }
        }
        void Document_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Width or Height is NaN while the sheet is sized automatically, and a clip rectangle
            // cannot be built from NaN, so clipping waits until both are set.
            if (!Double.IsNaN(this.Width) && !Double.IsNaN(this.Height))
            {
                this.grid.Clip = new RectangleGeometry(new Rect(0, 0, this.Width, this.Height));
            }
        }
        
        public override void Bind(WorkAreaViewItem wi, Point center = new Point())
        {
            base.Bind(wi, center);
            // Assigning the state to itself applies the CanRotate and CanScale flags to the parent
            // that base.Bind has just set.
            this.ConvertState = ConvertState;
            // Removing before adding keeps binding the same item twice from doubling the scale
            // handler.
            wi.OnScaleChange -= new EventHandler<WorkAreaViewItem.OnScaleChangeEventArgs>(WorkareaViewItem_OnScaleChange);
            wi.OnScaleChange += new EventHandler<WorkAreaViewItem.OnScaleChangeEventArgs>(WorkareaViewItem_OnScaleChange);

        }

        public override void UnBind()
        {
            // Reads the parent before base.UnBind runs, because the scale handler is registered on
            // that parent.
            WorkAreaViewItem wi = Parent as WorkAreaViewItem;
            if (wi != null)
            {
                wi.OnScaleChange -= new EventHandler<WorkAreaViewItem.OnScaleChangeEventArgs>(WorkareaViewItem_OnScaleChange);
            }
 	        base.UnBind();
        }

        private void WorkareaViewItem_OnScaleChange(object sender, WorkAreaViewItem.OnScaleChangeEventArgs e)
        {
            // Passes the parent's scale to the color marker so that it can adjust to the current
            // zoom.
            this.colorMaker.ChangeScale(e.ScaleInfo);
        }

        /// <summary>
        /// PDF変換時のパスワードコールバック
        /// </summary>
        /// <param name="isPermissionsPassword"></param>
        /// <param name="password"></param>
        /// <param name="isEntry"></param>
        private void Callback_forInsertStrokeToPDF(bool isPermissionsPassword, out string password, out bool isEntry)
        {
            // Raises OnPdfPassword on the calling thread and reads the handler's answer straight
            // from the same args object.
            var args = new OnPasswordDialogNotifyEventArgs { DocumentPath = this.Path, IsPermissionsPassword = isPermissionsPassword };
            this.OnPdfPassword(this, args);
            password = args.Password;
            isEntry = args.IsEntry;
        }

        public override ToPdfResult ToPdf(string pdfFile)
        {
            ToPdfResult ret = ToPdfResult.Failed;

            try
            {
                // For a PDF source, strokes are written into a copy of the PDF. Any result other
                // than the four mapped below falls back to converting the whole document through
                // ConvertToPdf, which is reported as ToImageSuccess.
                if (FileUtility.GetDocumentType(this.Path) == FileUtility.DocumentType.PDF)
                {
                    var ret2 = IsfContentsHelper.InsertStrokeToPDF(this.Path, pdfFile, Callback_forInsertStrokeToPDF);
                    switch (ret2)
                    {
                        case IsfContentsHelper.InsertStrokeResult.Success:
                            ret = ToPdfResult.Success;
                            break;
                        case IsfContentsHelper.InsertStrokeResult.Cancel:
                            ret = ToPdfResult.Cancel;
                            break;
                        case IsfContentsHelper.InsertStrokeResult.EditPasswordErr:
                            ret = ToPdfResult.EditPasswordError;
                            break;
                        case IsfContentsHelper.InsertStrokeResult.RefPasswordErr:
                            ret = ToPdfResult.RefPasswordError;
                            break;
                        default:
                            if (IsfContentsHelper.ConvertToPdf(this.Path, pdfFile))
                            {
                                ret = ToPdfResult.ToImageSuccess;
                            }
                            else
                            {
                                ret = ToPdfResult.Failed;
                            }
                            break;
                    }
                }
                else if (IsfContentsHelper.ConvertToPdf(this.Path, pdfFile))
                {
                    ret = ToPdfResult.Success;
                }
            }
            catch (OutOfMemoryException)
            {
                ret = ToPdfResult.OutOfMemory;
            }
            catch (Exception ex)
            {
                Logger.Exception(ex);
            }

            return ret;
        }

        /// <summary>
        /// ページリフレッシュ
        /// </summary>
        public void RefreshPage()
        {
            // Shows the current page's image again and points the ink layer at that page's 1-based
            // ink file; the image path can be null if the page has not been converted yet.
            this.pageImage.Source = ImageUtility.GetBitmapForFile(pageList.GetImagePath(currentPageIndex));
            busyAnimation.Visibility = Visibility.Collapsed;
            string isfFilePath = IsfContentsHelper.GetSaveIsfFilepath(Path, currentPageIndex + 1);
            this.hwCanvas.IsfFilePath = isfFilePath;

        }

        /// <summary>
        /// Unload時
        /// </summary>
        public override void UnLoad()
        {
            // コンテンツのisfを保存
            base.UnLoad();
            // Ink is saved only while the source file still exists.
            if (File.Exists(Path))
            {
                SaveIsf();
            }
            // Cancels any running conversion before the token source is disposed, so the converter
            // sees the request; it then unsubscribes from converter events and drops the image and
            // page list.
            DecordeCancel();
            CancelTokenRelease();
            SetEventHnadler(false);

            pageImage.Source = null;
            pageList.Clear();
        }

        /// <summary>
        /// Returns true when the file's last write time differs from the time stored with its
        /// cache, after raising OnReloadConfirmation with the number of saved ink files. The reload
        /// itself is left to the handler. Without cache info the method returns false.
        /// </summary>
        private bool TimeStampUpdateCheck()
        {
            var ret = false;
            ContentsManager.CacheInfo cachedInfo = ContentsManager.GetCacheInfo(Path);
            if (cachedInfo != null)
            {

                // タイムスタンプチェック　他アプリで編集された場合はリロードを呼び出してページ作成しなおす
                var ts = File.GetLastWriteTime(Path);
                if (ts != cachedInfo.TimeStamp)
                {
                    // 新しいページを作成するとisfFileを消してしまうので、
                    // リロードを催促する
                    var isfFileList = IsfContentsHelper.GetIsfFileList(Path);

                    var eventArgs = new OnReloadConfirmationEventArgs
                    {
                        DocumentPath = Path,
                        IsfFileCount = isfFileList.Count,
                    };
                    OnReloadConfirmation(this, eventArgs);
                    ret = true;

                }

            }

            return ret;
        }

        /// <summary>
        /// Returns true only when page images are marked as created, the cached page count is not
        /// zero, and remainingPages is non-null and empty. Any other combination sends LoadSub down
        /// the conversion path.
        /// </summary>
        private bool IsPageImageCreated(List<int> remainingPages)
        {
            // 作成チェック
            if (!ContentsManager.IsCreated(Path, ContentsManager.ContentsType.PageImage))
            {
                return false;
            }

            // 中途ファイルチェック
            var info = ContentsManager.GetCacheInfo(Path);

            // パスワードがかけられているドキュメントの場合はありえない
            if (info.PageCount == 0)
            {
                return false;
            }

            // Pagelist.txtにないファイルがあるかどうかチェック
            if (remainingPages == null)
            {
                return false;
            }

            // 中途ファイルが存在する
            if (remainingPages.Count > 0)
            {
                return false;
            }


            

            return true;

        }

        public override bool IsContentLoaded()
        {
            return ContentsManager.IsCreated(this.Path,
                ContentsManager.ContentsType.PageImage);
        }
        /// <summary>
        /// Chooses among showing cached pages, resuming, joining or starting a conversion. isReload
        /// is true only when called from Reload, which also clears the canvas and shows the busy
        /// animation. A null Path throws, and a Protected document returns at once until
        /// btnPassword_Click changes the state.
        /// </summary>
        private void LoadSub(bool isReload)
        {

            if (Path == null)
            {
                throw new NullReferenceException("path is null");
            }

            // パスワードロック対策(2回目以降はcancelされた時点でプロテクトマーク表示)
            if (this.ConvertState == ConvertStates.Protected)
            {
                return;
            }

            var timeStampUpdate = false;
            // A normal Load checks for outside edits first; a Reload skips the check because it
            // rebuilds the pages anyway.
            if (!isReload)
            {
                timeStampUpdate = TimeStampUpdateCheck();
            }

            var remainingPages = ContentsManager.GetRestOfPages(Path);
            // pageimageが存在する、かつPagelist.txtにないファイルがあるかどうかチェック
            if (IsPageImageCreated(remainingPages) == false)
            {
                // 中途ファイルが存在する
                if (FileUtility.GetDocumentType(Path) == FileUtility.DocumentType.None)
                {
                    throw new InvalidDataException("file not found");
                }
                // If another sheet or an earlier load is already converting this path, no second
                // conversion is started.
                if (ConvertEventManager.Instance.IsConverting(Path) == false)
                {
                    // 中途ファイルも存在しない、新規に変換開始
                    if (remainingPages == null
                        || (remainingPages != null && remainingPages.Count == 0))
                    {


                        // タイムスタンプの洗い替えが起こった、保存していないストロークが存在している場合は再開するか確認する
                        //  ドキュメントチェック Pinチェック &&　ストロークが開いたファイル存在する
                        //  吹いてもリロードはしない
                        if (!timeStampUpdate && !isReload)
                        {
                            var isfFileList = IsfContentsHelper.GetIsfFileList(Path);
                            if (isfFileList.Count > 0)
                            {
                                var eventArgs = new OnReloadConfirmationEventArgs
                                {
                                    DocumentPath = Path,
                                    IsfFileCount = isfFileList.Count,
                                };
                                OnReloadConfirmation(this, eventArgs);
                            }
                        }
                        // リロードの場合はキャンバスとファイルをクリア
                        if (isReload)
                        {
                            this.pageList.Clear();
                            this.hwCanvas.Clear();
                            hwCanvas.IsfFilePath = null;
                            this.pageImage.Source = null;

                            busyAnimation.Visibility = Visibility.Visible;
                        }
                        // The Converting state subscribes to progress events before ConvertAsync
                        // starts, so the first page's progress is not missed.
                        this.ConvertState = ConvertStates.Converting;
                        ConvertEventManager.Instance.ConvertAsync(Path, Token, true, null);
                    }
                    else
                    {
                        // 有効なコンテンツと中途ファイルがある

                        // 表示中断時に書いた手書きがある場合、リスタートかリロードかを選択するダイアログを表示する

                        pageList.Reload(Path);

                        InitTopPageDisp();

                        this.ConvertState = ConvertStates.ConvertsRemaining;
                        ConvertEventManager.Instance.ConvertAsync(Path,Token,true, remainingPages);
                    }
                }
                else
                {
                    // A conversion is already running: this sheet takes over whatever pages exist.
                    // Because the new state is not Normal, it subscribes to the running
                    // conversion's progress events.
                    pageList.Reload(Path);
                    if (pageList.Count > 0)
                    {
                        this.ConvertState = ConvertStates.ConvertsRemaining;
                    }
                    else
                    {
                        this.ConvertState = ConvertStates.Converting;
                    }
                }
            }
            else
            {
                // PageImageが存在しかつ、中途ページがない  
                pageList.Reload(Path);
                _maxPageCount = pageList.Count;

                // ページ0は変切れ生成などの可能性あり　プロテクトマークも出さない
                if (_maxPageCount > 0)
                {
                    InitTopPageDisp();
                    this.ConvertState = ConvertStates.Normal;
                }
                else
                {
                    // 明らかに変換できていない(もしかしたらパスワードがかけられているのかも)
                    if (ConvertEventManager.Instance.IsConverting(Path) == false)
                    {
                        this.ConvertState = ConvertStates.Converting;
                        ConvertEventManager.Instance.ConvertAsync(Path, Token, true, null);
                    }
                    busyAnimation.Visibility = Visibility.Visible;
                }
            }
        }

        // 外部から呼び出される
        public override void Load()
        {
            LoadSub(false);
        }

        public void Reload()
        {
            // Clears InitialSize so that InitTopPageDisp or CreateNewDocument measures the sheet
            // again from the first decoded page.
            InitialSize = new Size();
            LoadSub(true);

        }

        /// <summary>
        /// ページの初期表示
        /// </summary>
        private void InitTopPageDisp()
        {
            // Shows the page at currentPageIndex, which can be a restored page rather than the
            // first one. When the path is empty nothing changes, so the busy animation stays
            // visible.
            string path = pageList.GetImagePath(currentPageIndex);
            if (!string.IsNullOrEmpty(path)) {
                var image = ImageUtility.GetBitmapForFile(path);

                if (image != null)
                {
                    // 初期化サイズも更新する
                    if (this.InitialSize.Width == 0)
                    {
                        Size containsize;
                        if (Double.IsNaN(this.Width))
                        {
                            containsize = ContentsManager.DefaultPageSize;
                        }
                        else
                        {
                            containsize = new Size(this.Width, this.Height);
                        }
                        var fitsize = ImageUtility.CalcFitSize(
                            new Size(image.Width, image.Height),
                            containsize);
                        SetSize(fitsize, true);
                    }
                }

                // Assigned even when decoding returned null, which leaves an empty page whose ink
                // file path is still set.
                this.pageImage.Source = image;

                string isfFilePath = IsfContentsHelper.GetSaveIsfFilepath(Path, currentPageIndex + 1);
                this.hwCanvas.IsfFilePath = isfFilePath;
                busyAnimation.Visibility = Visibility.Collapsed;
            }
        }

        private void Instance_OnPdfPasswordRequest(object sender, ConvertEventManager.OnPdfPasswordRequestEventArgs e)
        {
            // The converter broadcasts to every subscribed sheet, so each handler ignores events
            // for other paths; paths are compared ignoring case.
            if (e.DocumentPath.Equals(Path, StringComparison.CurrentCultureIgnoreCase) == false)
            {
                return;
            }

            // The OnPdfPassword handler runs on the UI thread, and its answer is written back into
            // e. The converter therefore sees the password only if the delegate has run by the
            // time this handler returns.
            PlatformUtility.CheckThread(this.Dispatcher,
                () =>
                {
                    OnPasswordDialogNotifyEventArgs args = new OnPasswordDialogNotifyEventArgs { DocumentPath = this.Path };

                    OnPdfPassword(this, args);
                    e.Password = args.Password;
                    e.IsEntry = args.IsEntry;
                });

        }

        private void Instance_OnMsOfficePasswordDialogNotify(object sender, ConvertEventManager.OnMsOfficePasswordDialogNotifyEventArgs e)
        {
            if (e.DocumentPath.Equals(Path, StringComparison.CurrentCultureIgnoreCase) == false)
            {
                return;
            }

            OnPasswordDialogNotifyEventArgs arg = new OnPasswordDialogNotifyEventArgs { DocumentPath = e.DocumentPath };
            // IsVisible true means the Office password dialog has opened; false means it has
            // closed, and IsPasswordClear then carries whether the password was accepted.
            if (e.IsVisible)
            {
                arg.IsVisible = true;
            }
            else
            {
                arg.IsPasswordClear = e.IsPasswordSuccess;
                arg.IsVisible = false;
            }
            PlatformUtility.CheckThread(this.Dispatcher,
                () =>
                {
                    OnMSOfficePasswordDialogNotify(this, arg);
                });

        }

        private void Instance_OnPdfPasswordError(object sender, ConvertEventManager.OnPdfPasswordErrorEventArgs e)
        {
            if (e.DocumentPath.Equals(Path, StringComparison.CurrentCultureIgnoreCase) == false)
            {
                return;
            }

            PlatformUtility.CheckThread(this.Dispatcher,
                () =>
                {
                    OnPdfPasswordError(this, EventArgs.Empty);
                });

        }

        /// <summary>
        /// Handles the converter's per-document progress. Errors and cancellation end the
        /// conversion and release the token. Completion reloads the page list and switches to
        /// Normal, which unsubscribes this sheet. Any other event is one finished page, which is
        /// appended and, when needed, displayed.
        /// </summary>
        private void Instance_OnProgress(object sender, ConvertEventManager.OnProgressEventArgs e)
        {
            if (e.DocumentPath.Equals(Path, StringComparison.CurrentCultureIgnoreCase) == false)
            {
                return;
            }

            // Error, low memory and zero pages are reported through OnDecordError on the UI
            // thread. The Error state keeps the converter events subscribed, because only Normal
            // unsubscribes.
            if (e.Result == ContentsManager.Result.Error
                || e.Result == ContentsManager.Result.LowMemory
                || e.Result == ContentsManager.Result.ErrPageZero)
            {
                // エラー
                PlatformUtility.CheckThread(this.Dispatcher, () =>
                    {
                        OnDecordErrorEventArgs args = new OnDecordErrorEventArgs
                        {
                            IsLowMemory = (e.Result == ContentsManager.Result.LowMemory),
                            IsPageZero = (e.Result == ContentsManager.Result.ErrPageZero)
                        };

                        this.OnDecordError(this, args);
                    });

                this.ConvertState = ConvertStates.Error;
                CancelTokenRelease();

            }
            else if (e.Result == ContentsManager.Result.Protected)
            {
                // The password panel is shown before the state changes, so handlers of
                // OnConvertStateChanged already see it.
                this.ChangePasswordEntryUi(true);
                this.ConvertState = ConvertStates.Protected;
            }
            else if (e.Result == ContentsManager.Result.Cancel)
            {
                CancelTokenRelease();
                this.ConvertState = ConvertStates.Cancel;
            }
            else if (e.IsComplete)
            {
                // A completion that arrives after DecordeCancel is treated as a cancellation, and
                // the token is kept so that IsDecordeCanceled stays true.
                if (IsDecordeCanceled)
                {
                    this.ConvertState = ConvertStates.Cancel;
                }
                else
                {
                    this.DeleteIfError = false;

                    //すでにPageListに登録されているので再度Reloadして数を修正する
                    CancelTokenRelease();
                    try
                    {
                        // The list built one page at a time may not match the final files, so it
                        // is rebuilt from disk, and its count becomes the final page count.
                        pageList.Reload(Path);
                    }
                    catch (Exception ex)
                    {
                        Logger.Exception(ex);
                    }
                    _maxPageCount = pageList.Count;
                    this.ConvertState = ConvertStates.Normal;
                }
            }

            else
            {
                this.DeleteIfError = false;
                // One more page is ready. It is appended in arrival order, and AllPageCount
                // becomes the bound used by NextPage.
                _maxPageCount = e.AllPageCount;
                pageList.Add(e.OutFile);
                this.ConvertState = ConvertStates.ConvertsRemaining;

                // Only the first page of a fresh conversion matches here; a resumed conversion
                // already has earlier pages in the list. A hidden sheet skips this, and Load's
                // InitTopPageDisp shows the page later.
                if (e.CompletedCount == 1 && pageList.Count == 1)
                {
                    // 最初のページを作る
                    if (IsDecordeCanceled)
                    {
                        ConvertState = ConvertStates.Cancel;
                    }
                    else if (this.IsVisible)
                    {
                        PlatformUtility.CheckThread(this.Dispatcher,
                            () =>
                            {
                                CreateNewDocument(e);
                            }
                        );
                    }
                }
                else if (this.currentPageIndex == e.CompletedCount - 1)
                {
                    // 閲覧中ページが０で表示しておらず　１ページ完了した場合はこちら（０かもしれないので）
                    PlatformUtility.CheckThread(this.Dispatcher,
                        () =>
                        {
                            PageJump(this.currentPageIndex + 1);
                        }
                    );
                }
            }
        }

        /// <summary>
        /// Decodes the first converted page, fits it into DefaultPageSize and records that size as
        /// the initial size. It then resets the page list to this single file and raises
        /// OnDecordSuccess; it returns false after raising OnDecordError when decoding throws or
        /// yields no image.
        /// </summary>
        private bool CreateNewDocument(ConvertEventManager.OnProgressEventArgs e)
        {
            // This method runs on the UI thread. Decode failures raise OnDecordError here and
            // return false.
            BitmapImage image = null;


            try
            {
                image = ImageUtility.GetBitmapForFile(e.OutFile);

            }
            catch (LowMemoryException)
            {
                OnDecordErrorEventArgs args = new OnDecordErrorEventArgs { IsLowMemory = true };
               this.OnDecordError(this, args);
                return false;
            }
            catch (Exception)
            {
                OnDecordErrorEventArgs args = new OnDecordErrorEventArgs();
                this.OnDecordError(this, args);
                return false;
            }

            if (image != null)
            {
                // 最大サイズよりも小さくなることを確認
                var containsSize = ContentsManager.DefaultPageSize;
                var fitsize = ImageUtility.CalcFitSize(
                    new Size(image.Width, image.Height),
                    containsSize);

                SetSize(fitsize, true);

                // Takes the total from the same progress event that started this first-page
                // display.
                _maxPageCount = e.AllPageCount;

                pageList.Clear();
                pageList.Add(e.OutFile);
                busyAnimation.Visibility = Visibility.Collapsed;
                this.pageImage.Source = image;

                string isfFilePath = IsfContentsHelper.GetSaveIsfFilepath(Path, (currentPageIndex + 1));
                this.hwCanvas.IsfFilePath = isfFilePath;
                this.OnDecordSuccess(this, EventArgs.Empty);
            }
            else
            {
                this.OnDecordError(this, new OnDecordErrorEventArgs());
            }
            return (image != null);
        }

        /// <summary>
        /// Resizes the ink canvas, the sheet and the content grid to size. When the sheet sits in a
        /// WorkAreaViewItem, the parent is moved and resized by the difference. For example, a
        /// parent 400 wide and a new width of 600 give a difference of 200, so the centre moves
        /// left by 100 and the parent is resized by 200 from its top-left base.
        /// </summary>
        internal void SetSize(Size size, bool isInitialSizeUpdate)
        {
            hwCanvas.Width = size.Width;
            hwCanvas.Height = size.Height;
            this.Width = size.Width;
            this.Height = size.Height;

            WorkAreaViewItem parent = this.Parent as WorkAreaViewItem;
            if (parent != null)
            {
                //Zアクションの時は親も更新する
                var diff = new Point(
                    this.Width - parent.Width,
                    this.Height - parent.Height);


                parent.Center = new Point(
                    parent.Center.X - (diff.X / 2),
                    parent.Center.Y - (diff.Y / 2)
                    );

                parent.DragResizeCore(diff.X, diff.Y, WorkAreaViewItem.BasePos.TopLeft, false);
                // The parent's stored layout is refreshed after the resize, so later saves read
                // the new geometry.
                parent.LayoutInfo = parent.GetLayout();
            }
            this.contentsGrid.Width = size.Width;
            this.contentsGrid.Height = size.Height;
            // Only callers that pass true change InitialSize; ChangePasswordEntryUi passes false
            // to keep the recorded size.
            if (isInitialSizeUpdate)
            {
                this.InitialSize = new Size(this.Width, this.Height);

            }
        }

        /// <summary>
        /// pageNumber is 1 orignal
        /// </summary>
        public void PageJump(int pageNumber)
        {
            
            if (IsAppLinked)
            {
                return;
            }
            int newPageIndex;
            try
            {
                if (pageNumber < 1)
                {
                    throw new IndexOutOfRangeException();
                }
                {
                    
                    lock (this.pageChangeLockObject)
                    {
                        // Ink for the page being left is saved before the index changes, because
                        // the ink file path is derived from the index.
                        SaveIsf();
                        if (this.pageList.Count <= 0)
                        {
                            return;
                        }

                        //PageIndexは1オリジナル
                        newPageIndex = pageNumber;

                        // With five pages, PageJump(3) selects index 2. PageJump(5) and any larger
                        // number, such as 9, fall to the next branch and select the last index, 4.
                        if (newPageIndex > 0 && newPageIndex < this.pageList.Count)
                        {
                            currentPageIndex = newPageIndex - 1;
                        }
                        else if (newPageIndex >= this.pageList.Count)
                        {
                            currentPageIndex = this.pageList.Count - 1;
                        }
                        else
                        {
                            return;
                        }

                        busyAnimation.Visibility = Visibility.Visible;
                        this.pageImage.Source = ImageUtility.GetBitmapForFile(pageList.GetImagePath(currentPageIndex));
                        string isfFilePath = IsfContentsHelper.GetSaveIsfFilepath(Path, currentPageIndex + 1);
                        this.hwCanvas.IsfFilePath = isfFilePath;
                        busyAnimation.Visibility = Visibility.Collapsed;
                    }

                    


                }
            }
            catch (LowMemoryException)
            {
                OnDecordErrorEventArgs args = new OnDecordErrorEventArgs { IsLowMemory = true };
                this.OnDecordError(this, args);
            }
            catch (System.IO.IOException)
            {
                this.IsAppLinked = true;
                busyAnimation.Visibility = Visibility.Collapsed;
            }

        }

        /// <summary>
        /// Moves forward by one page, bounded by _maxPageCount rather than by the loaded list.
        /// Nothing happens while a stylus stroke is in progress, so a stroke is never split across
        /// two pages.
        /// </summary>
        public void NextPage()
        {
            if (IsAppLinked)
            {
                return;
            }

            BitmapImage capture;
            try
            {
                lock (this.pageChangeLockObject)
                {
                    if (this.currentPageIndex < this._maxPageCount - 1)
                    {
                        if (this.hwCanvas.IsStylusCaptured)
                        {
                            // ストロークを書いている
                            return;
                        }
                        SaveIsf();
                        // Leaving the first page refreshes its thumbnail from a capture of the
                        // sheet as it looks now.
                        if (currentPageIndex == 0)
                        {
                            // サムネイル登録
                            capture = GetCapture(ContentsManager.ThumbnailSize);
                            if (capture != null)
                                ContentsManager.SaveThumbnail(Path, capture);
                        }

                        currentPageIndex += 1;

                        busyAnimation.Visibility = Visibility.Visible;
                        var path = pageList.GetImagePath(currentPageIndex);
                        if (path != null)
                        {
                            this.pageImage.Source = ImageUtility.GetBitmapForFile(path);
                            string isfFilePath = IsfContentsHelper.GetSaveIsfFilepath(Path, currentPageIndex + 1);
                            this.hwCanvas.IsfFilePath = isfFilePath;
                            busyAnimation.Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            this.pageImage.Source = null;
                            this.hwCanvas.IsfFilePath = IsfContentsHelper.GetSaveIsfFilepath(Path, currentPageIndex + 1);
                        }

                    }
                }
            }
            catch (LowMemoryException)
            {
                OnDecordErrorEventArgs args = new OnDecordErrorEventArgs { IsLowMemory = true };
                this.OnDecordError(this, args);
            }
            catch (System.IO.IOException)
            {
                this.IsAppLinked = true;
                busyAnimation.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Moves back by one page, with the same stylus guard, ink save and missing-image handling
        /// as NextPage; page 0 is the lower bound.
        /// </summary>
        public void PrevPage()
        {
            
            if (IsAppLinked)
            {
                return;
            }

            try
            {
                lock (this.pageChangeLockObject)
                {
                    if (currentPageIndex > 0)
                    {
                        if (this.hwCanvas.IsStylusCaptured)
                        {
                            // ストロークを書いている
                            return;
                        }
                        SaveIsf();
                        currentPageIndex -= 1;

                        busyAnimation.Visibility = Visibility.Visible;
                        var path = pageList.GetImagePath(currentPageIndex);
                        if (path != null)
                        {
                            this.pageImage.Source =
                                ImageUtility.GetBitmapForFile(path);
                            busyAnimation.Visibility = Visibility.Collapsed;
                            string isfFilePath = IsfContentsHelper.GetSaveIsfFilepath(Path, currentPageIndex + 1);
                            this.hwCanvas.IsfFilePath = isfFilePath;
                        }
                        else
                        {
                            this.pageImage.Source = null;
                            this.hwCanvas.IsfFilePath = IsfContentsHelper.GetSaveIsfFilepath(Path, currentPageIndex + 1);
                        }

                    }
                }
            }
            catch (LowMemoryException)
            {
                OnDecordErrorEventArgs args = new OnDecordErrorEventArgs { IsLowMemory = true };
                this.OnDecordError(this, args);
            }
            catch (System.IO.IOException)
            {
                this.IsAppLinked = true;
            }

        }

        /// <summary>
        /// Writes the current page's ink through the canvas, and on the first page also the
        /// document thumbnail. Any exception is logged and not rethrown, so navigation and
        /// unloading continue.
        /// </summary>
        public override void SaveIsf()
        {
            try
            {
                if (this.IsAppLinked)
                {
                    return;
                }
                this.hwCanvas.SaveIsf(this.Path);//WorkAreaに依存    

                // サムネイル情報を保存ことにする
                if (currentPageIndex == 0)
                {
                    BitmapImage capture = null;
                    // A protected document gets the key icon as its thumbnail instead of a
                    // capture.
                    if (this.ConvertState == ConvertStates.Protected)
                    {
                        // パスワードプロテクトの場合は、キャプチャが真っ白
                        ContentsManager.SaveThumbnailToKeyIcon(Path);
                    }
                    else if (this.pageImage.Source != null)
                    {
                        capture = GetCapture(ContentsManager.ThumbnailSize);
                        if (capture != null)
                            ContentsManager.SaveThumbnail(this.Path, capture);
                    }

                }
            }
            catch (Exception ex)
            {
                Logger.Exception(ex);
            }
        }

        // キャプチャーする言葉のプロパティを取得
        internal override void GetCaptureBaseElement(out FrameworkElement element, out Size clip)
        {

            // Captures are taken from captureGrid, clipped to its rendered size.
            element = this.captureGrid;
            clip = new Size(this.captureGrid.ActualWidth, this.captureGrid.ActualHeight);
        }    
        #region オーバーライド
        /// <summary>
        /// オーバーライド
        /// </summary>
        /// <returns></returns>
        protected override SeiarizeableSaveInfo GetSeiarizeableSaveInfo()
        {


            // Writes the counterpart of what Create reads: the type name, the path, the page index
            // and state as inner XML, the size, and the printable and handwriting flags.
            var saveInfo = new SeiarizeableSaveInfo();
            saveInfo.Type = this.GetType().ToString();
            saveInfo.Path = this.Path;
            var info = new DetailSaveInfo { PageIndex = currentPageIndex, ConvertState = this.ConvertState };
            saveInfo.info = info.ToXml();

            saveInfo.IsPrintable = IsPrintable;
            saveInfo.CanHandWrite = CanHandWrite;
            saveInfo.CurrentSize = new Size(this.Width, this.Height);
            saveInfo.InitialSize = this.InitialSize;
            // A sheet that is not visible has no reliable rendered size, so the parent's stored
            // layout size is used when it exists.
            if (!IsVisible)
            {

                var parent = this.Parent as WorkAreaViewItem;
                if (parent!=null && parent.LayoutInfo != null)
                {
                    // Rendering されていない時は一覧から呼ばれてるので converterから値
                    saveInfo.CurrentSize = parent.LayoutInfo.Size;
                }
            }

            return saveInfo;
        }
        /// <summary>
        /// オーバーライド
        /// </summary>
        /// <param name="newValue"></param>
        /// <param name="oldValue"></param>
        protected override void AppLinkStateChange(bool newValue, bool oldValue)
        {
            // gridGuard is shown while the sheet is linked to an application, covering the page
            // while PageJump, NextPage, PrevPage and SaveIsf stay idle.
            if (newValue == true)
            {
                gridGuard.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                gridGuard.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        private void btnReload_Click(object sender, RoutedEventArgs e)
        {
            // The click is ignored during a drag or pinch, or while another work area item is
            // being operated.
            if (DuringManipulation)
            {
                return;
            }
            if (WorkAreaViewItem.CurrentOperationItem != null)
            {
                return;
            }

            this.ZIndexChange();
            // Only raises OnReloadClick; the handler decides whether to call Reload.
            OnReloadClick(this, e);
        }

        protected override FrameworkElement GetContentsParts()
        {
            // While the password panel is shown, it stands in for the content grid.
            if (this.gridProtected.Visibility == Visibility.Visible)
            {
                return this.gridProtected;
            }
            else
            {
                return this.contentsGrid;
            }
        }

        protected override System.Windows.Shapes.Rectangle GetBorderParts()
        {
            return rectBorder;
        }
        #endregion

        #region
        /// <summary>
        /// Cancels any running conversion and then disposes the token source; the finalizer calls
        /// the same method.
        /// </summary>
        public void Dispose()
        {
            DecordeCancel();
            CancelTokenRelease();
        }

        ~Document()
        {
            Dispose();
            Logger.Debug("デストラクタ");
        }

        /// <summary>
        /// After this, IsDecordeCanceled returns false, and Token creates a new source on next use.
        /// </summary>
        private void CancelTokenRelease()
        {
            if (cancelTokenSource != null)
            {
                cancelTokenSource.Dispose();
                cancelTokenSource = null;
            }
        }
        /// <summary>
        /// True only between a DecordeCancel and the next CancelTokenRelease; with no source it
        /// returns false.
        /// </summary>
        public bool IsDecordeCanceled
        {
            get
            {
                if (cancelTokenSource == null)
                    return false;
                return cancelTokenSource.IsCancellationRequested;
            }
        }


        /// <summary>
        /// Only cancels a source that already exists; it never creates one, so it does nothing
        /// before a conversion has started.
        /// </summary>
        public void DecordeCancel()
        {
            if (cancelTokenSource != null)
            {
                if (!cancelTokenSource.IsCancellationRequested)
                {
                    cancelTokenSource.Cancel();
                }
            }
        }
        #endregion

        #region
        private void grid_ManipulationInertiaStarting(object sender, ManipulationInertiaStartingEventArgs e)
        {

            // Flick paging works only in contents mode and at a scale of exactly 1 on both axes,
            // so a zoomed page can still be panned with inertia.
            if (IsContentsMode)
            {

                Point sc = this.ContentsScale;
                if (sc.X == 1 && sc.Y == 1)
                {
                    Vector v = e.TranslationBehavior.InitialVelocity;
                    Logger.Debug(v.X.ToString());

                    // WPF reports the initial velocity in device-independent pixels per
                    // millisecond. A leftward flick of -0.25 or faster goes to the next page and a
                    // rightward one of 0.25 or faster to the previous page; slower flicks are left
                    // unhandled.
                    if (e.TranslationBehavior.InitialVelocity.X <= -0.25)
                    {

                        NextPage();
                        e.Handled = true;
                    }
                    else if (e.TranslationBehavior.InitialVelocity.X >= 0.25)
                    {
                        PrevPage();
                        e.Handled = true;
                    }
                }
            }
        }
        #endregion

        #region
        private void ChangePasswordEntryUi(bool visible)
        {
            // Showing the panel hides the busy animation, puts the file name on the panel and
            // re-applies the current size, which also realigns the parent. Hiding it shows the
            // busy animation, because a new Load follows.
            if (visible)
            {
                this.gridProtected.Visibility = Visibility.Visible;
                this.busyAnimation.Visibility = Visibility.Collapsed;
                txtFileName.Text = Properties.Resources.FileName + System.IO.Path.GetFileName(this.Path);

                //?                 解決していない問題に依存してあれだが・・・・・・
                // サイズを初期サイズに戻さないと、サムネイルがめちゃくちゃになる　
                SetSize(new Size(this.Width, this.Height), false);
            }
            else
            {
                this.gridProtected.Visibility = Visibility.Collapsed;
                this.busyAnimation.Visibility = Visibility.Visible;
            }
        }
        /// <summary>
        /// Ignored during a manipulation or another item's operation. The state becomes Converting
        /// before the event is raised, so that the following Load passes its Protected guard. If
        /// the handler sets IsCancel, the state stays Converting and the password panel stays
        /// visible.
        /// </summary>
        private void btnPassword_Click(object sender, RoutedEventArgs e)
        {
            if (DuringManipulation)
            {
                return;
            }
            if (WorkAreaViewItem.CurrentOperationItem != null)
            {
                return;
            }
            this.ZIndexChange();
            this.ConvertState = ConvertStates.Converting;
            OnEnterPasswordClickEventArgs args = new OnEnterPasswordClickEventArgs();
            OnEnterPasswordClick(this, args);
            if (!args.IsCancel)
            {
                ChangePasswordEntryUi(false);
                Load();
            }

        }
        #endregion

        #region 
        internal override Viewbox GetViewBoxParts()
        {
            return viewBox;
        }
        protected override FrameworkElement GetCaptureAnimeRectangle()
        {
            return rectCaptureAnime;
        }

        /// <summary>
        /// Both overrides pass straight to the base implementation.
        /// </summary>
        public override void StartCaptureAnimation()
        {
            base.StartCaptureAnimation();
        }

        protected override void CaptureAnime_Completed(object sender, EventArgs e)
        {
            base.CaptureAnime_Completed(sender, e);
        }

        /// <summary>
        /// Pagelist.txtと存在するファイルがあるかどうか
        /// </summary>
        /// <returns></returns>
        public bool InValidPageList()
        {
            // Returns true when ContentsManager lists any thumbnail entries for the path.
            var unCerteinFiles = ContentsManager.GetThumnailList(this.Path);

            return unCerteinFiles.Count > 0;

        }
        #endregion
    }
    
}
