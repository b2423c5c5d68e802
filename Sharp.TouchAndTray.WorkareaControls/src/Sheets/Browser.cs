/*
 * Shows a live web page in a WPF sheet by hosting a Windows Forms browser, and keeps the address
 * box, title, back and forward buttons and saved thumbnail in step with it. Navigation starts from
 * Load, Restore, the address box or a popup. The completion handlers then update the title, the
 * button states, the HTML hooks and the still image. To pause, the sheet swaps the hosted browser
 * for a still image: Suspend captures it and Resume swaps back, while Stop and ReStart dispose and
 * rebuild the browser control and keep its address in _urlAtStop. State is saved as XML by
 * GetSeiarizeableSaveInfo and read by Restore, and CreateShortCut writes the address as a shortcut
 * file with a thumbnail.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Media;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml.Serialization;

using mshtml;

using Sharp.TouchAndTray.ContentsControl;
using Sharp.TouchAndTray.General;
using ContextMenu=System.Windows.Controls.ContextMenu;
using Control=System.Windows.Controls.Control;
using Grid=System.Windows.Controls.Grid;
using HtmlDocument=System.Windows.Forms.HtmlDocument;
using HtmlElement=System.Windows.Forms.HtmlElement;
using HtmlElementCollection=System.Windows.Forms.HtmlElementCollection;
using HtmlElementEventArgs=System.Windows.Forms.HtmlElementEventArgs;
using HtmlElementEventHandler=System.Windows.Forms.HtmlElementEventHandler;
using TextBox=System.Windows.Controls.TextBox;
using WebBrowserDocumentCompletedEventArgs=System.Windows.Forms.WebBrowserDocumentCompletedEventArgs;
using WebBrowserDocumentCompletedEventHandler=System.Windows.Forms.WebBrowserDocumentCompletedEventHandler;
using WebBrowserNavigatedEventArgs=System.Windows.Forms.WebBrowserNavigatedEventArgs;
using WebBrowserNavigatedEventHandler=System.Windows.Forms.WebBrowserNavigatedEventHandler;
using WebBrowserNavigatingEventArgs=System.Windows.Forms.WebBrowserNavigatingEventArgs;
using WebBrowserNavigatingEventHandler=System.Windows.Forms.WebBrowserNavigatingEventHandler;

namespace Sharp.TouchAndTray.WorkareaControls.Sheets
{
	/// <summary>
	/// ブラウザーシート
	/// </summary>
	public sealed partial class Browser : SheetBase, IDisposable
	{
		//--------------------
		// public enum
		//--------------------

		//--------------------
		// public clss
		//--------------------
		public class ConvertEventArgs
			: EventArgs
		{
			/// <summary>
			/// Filled from the title saved when the capture animation started, and from the still
			/// image shown at that time.
			/// </summary>
			public string HtmlTitle { get; set; }
			public BitmapImage CaptureImage { get; set; }
		}

		/// <summary>
		/// Carries the clicked bookmark button, so that a handler can place its own UI next to it.
		/// </summary>
		public class OnBookmarkButtonClickEventArgs
			: EventArgs
		{
			public UIElement Button { get; set; }
		}

		/// <summary>
		/// Sent on a popup sheet's first web navigation; the handler fills ShortCutFilePath, and
		/// the sheet adopts that file as its Path.
		/// </summary>
		public class OnPopupUrlLoadCompleteEventArgs
			: EventArgs
		{
			public string Url { get; set; }
			public string ShortCutFilePath { get; set; }
		}

		/// <summary>
		/// Carries the address of the page whose thumbnail was just saved.
		/// </summary>
		public class ThumbnailUpdateEventArgs
			: EventArgs
		{
			public Uri Uri { get; set; }
		}

		public class ImageSheetsCreateCompleteArgs
			: EventArgs
		{
			public bool Result { get; set; }
			public string FileName { get; set; }
			public Document ImageSheetsDocument { get; set; }
			public WorkAreaViewItem BindedWorkAreaViewItem { get; set; }
		}

		/// <summary>
		/// Sent when the page opens a new window; the handler takes NewBrowser into the workspace
		/// and may set InitialSize, which becomes the new sheet's starting size.
		/// </summary>
		public class PopupEventArgs
			: EventArgs
		{
			public Browser NewBrowser { get; set; }
			public Size InitialSize { get; set; }
			/// <summary>
			/// InitialSize stays at Size's default of zero until a handler sets it.
			/// </summary>
			internal PopupEventArgs(Browser newBrowser)
			{
				this.NewBrowser = newBrowser;
			}
		}

		/// <summary>
		/// HTML内のTagを押されたときのお知らせイベント
		/// </summary>
		public class HtmlClickEventArgs
			: EventArgs
		{
			/// <summary>
			/// Html url
			/// </summary>
			public Uri Url { get; set; }
			/// <summary>
			/// 相手のHTML Tag
			/// </summary>
			public string Tag { get; set; }
			/// <summary>
			/// Button等にはidが指定されている場合が多いのでその文字列
			/// </summary>
			public string Id { get; set; }
		}

		public class CaptureCompleteArgs
		{
			public List<System.Drawing.Bitmap> Pages { get; set; }
		}

		/// <summary>
		/// Holds the sheet's address and its last still image; it is stored as an XML string inside
		/// the base class's save info.
		/// </summary>
		[Serializable]
		public class DetailSaveInfo
		{
			//dummyImage (png) base64 string
			public string LatestDummyImageBase64 { get; set; }

			//Urlリンク
			public string Url { get; set; }

			/// <summary>
			/// Serializes to bytes in memory, then reads those bytes back as UTF-8 text, so the
			/// returned string holds the whole XML document.
			/// </summary>
			internal string ToXml()
			{
				string retVal = null;
				XmlSerializer xs = new XmlSerializer(typeof(DetailSaveInfo));

				using (MemoryStream ms = new MemoryStream())
				{
					xs.Serialize(ms, this);
					byte[] bytes = ms.ToArray();
					Encoding enc = Encoding.GetEncoding("utf-8");
					retVal = enc.GetString(bytes);
				}
				return retVal;
			}

			/// <summary>
			/// Any failure to parse is logged and gives null, which Restore treats as having no
			/// address and no image.
			/// </summary>
			internal static DetailSaveInfo Deserializable(string xml)
			{
				DetailSaveInfo retVal = null;
				try
				{
					// XmlSerializer reads the string as text, so the encoding named in its XML
					// declaration is not used.
					XmlSerializer xs = new XmlSerializer(typeof(DetailSaveInfo));

					using (StringReader reader = new StringReader(xml))
					{
						retVal = xs.Deserialize(reader) as DetailSaveInfo;
					}
				}
				catch (Exception ex)
				{
					Logger.Exception(ex, Logger.ClientMethodType.System);
				}
				return retVal;
			}
		}

		//--------------------
		// public const
		//--------------------

		//--------------------
		// private const
		//--------------------
		private const string ABOUT_BLANK = "about:blank";

		//--------------------
		// private static
		//--------------------
		private const int NAVI_HEIGHT = 40;

		/// <summary>
		/// These layout values are read through x:Static when InitializeComponent runs, so a setter
		/// only affects sheets built after it is called.
		/// </summary>
		private static GridLength _row2Height = new GridLength(2);
		private static GridLength _row3Height = new GridLength(34);
		private static GridLength _row4Height = new GridLength(2);
		private static GridLength _row5Height = new GridLength(300, GridUnitType.Star);

		private static GridLength _column2Width = new GridLength(80, GridUnitType.Star);
		private static GridLength _column3Width = new GridLength(0);
		private static GridLength _column4Width = new GridLength(70);

		private static Thickness _backButtonMargin = new Thickness(54, 0, 5, 0);
		private static Thickness _frontButtonMargin = new Thickness(98, 0, 5, 0);
		private static Thickness _urlTextBoxMargin = new Thickness(138, 0, 0, 0);
		private static double _urlFontSize = 18;
		private static double _serachButtonWidth = 28;
		private static Thickness _bookmarkButtonMargin = new Thickness(20, 0, 0, 0);
		private static Thickness _captureButtonMargin = new Thickness(24, 0, 0, 0);

		/// <summary>
		/// Shared by SetMarginForMenu: zeroGrid turns a margin off, and starGrid lets the content
		/// cell fill what is left.
		/// </summary>
		private static GridLength zeroGrid = new GridLength(0, GridUnitType.Pixel);
		private static GridLength starGrid = new GridLength(1, GridUnitType.Star);

		//--------------------
		// internal static
		//--------------------

		//--------------------
		// public static
		//--------------------
		/// <summary>
		/// PrevButtonのアイコン取得、設定
		/// </summary>
		public static BitmapImage PrevButtonIcon { get; set; }
		/// <summary>
		/// NextButtonのアイコン取得、設定
		/// </summary>
		public static BitmapImage NextButtonIcon { get; set; }
		/// <summary>
		/// CaptureButtonのアイコン取得、設定
		/// </summary>
		public static BitmapImage CaptureButtonIcon { get; set; }
		/// <summary>
		/// SearchButtonのアイコン取得、設定
		/// </summary>
		public static BitmapImage SearchButtonIcon { get; set; }
		/// <summary>
		/// BookmarkButtonのアイコンの取得、設定
		/// </summary>
		public static BitmapImage BookmarkButtonIcon { get; set; }
		/// <summary>
		/// アイコンの横幅取得、設定
		/// </summary>
		public static double IconWidth { get; set; }
		/// <summary>
		/// アイコンの高さ取得、設定
		/// </summary>
		public static double IconHeight { get; set; }
		public static double TextBoxHeight { get; set; }
		/// <summary>
		/// 新規ブラウザが開いたときのシートサイズの標準のサイズ
		/// </summary>
		public static Size DefaultBrowserInitialSize { get; set; }
		/// <summary>
		/// With the defaults, rows two to four add up to 2 + 34 + 2 = 38 pixels, the height of the
		/// colour marker and the part above the page that is taken from the sheet height when the
		/// browser is sized.
		/// </summary>
		public static GridLength Row2Height
		{
			get { return _row2Height; }
			set { _row2Height = value; }
		}
		public static GridLength Row3Height
		{
			get { return _row3Height; }
			set { _row3Height = value; }
		}
		public static GridLength Row4Height
		{
			get { return _row4Height; }
			set { _row4Height = value; }
		}
		/// <summary>
		/// カラーマーカーのサイズ
		/// </summary>
		public static double ColorMarkerSize { get { return _row2Height.Value + _row3Height.Value + _row4Height.Value; } }
		public static GridLength Row5Height
		{
			get { return _row5Height; }
			set { _row5Height = value; }
		}
		public static GridLength Column2Width
		{
			get { return _column2Width; }
			set { _column2Width = value; }
		}
		public static GridLength Column3Width
		{
			get { return _column3Width; }
			set { _column3Width = value; }
		}
		public static GridLength Column4Width
		{
			get { return _column4Width; }
			set { _column4Width = value; }
		}
		public static Thickness BackButtonMargin
		{
			get { return _backButtonMargin; }
			set { _backButtonMargin = value; }
		}
		public static Thickness FrontButtonMargin
		{
			get { return _frontButtonMargin; }
			set { _frontButtonMargin = value; }
		}
		public static Thickness UrlTextBoxMargin
		{
			get { return _urlTextBoxMargin; }
			set { _urlTextBoxMargin = value; }
		}
		public static double UrlFontSize
		{
			get { return _urlFontSize; }
			set { _urlFontSize = value; }
		}
		public static double SerachButtonWidth
		{
			get { return _serachButtonWidth; }
			set { _serachButtonWidth = value; }
		}
		public static Thickness BookmarkButtonMargin
		{
			get { return _bookmarkButtonMargin; }
			set { _bookmarkButtonMargin = value; }
		}
		public static Thickness CaptureButtonMargin
		{
			get { return _captureButtonMargin; }
			set { _captureButtonMargin = value; }
		}

		//--------------------
		// private static
		//--------------------
		
		//--------------------
		// public event
		//--------------------
		public event EventHandler<RoutedEventArgs> TextBoxGotForcus = delegate { };

		public event EventHandler<RoutedEventArgs> TextBoxLostForcus = delegate { };

		/// <summary>
		/// Every event starts with an empty delegate, so it can be raised without a null check even
		/// when nobody subscribes.
		/// </summary>
		public event EventHandler<ConvertEventArgs> OnCaptureAnimationComplete = delegate { };

		public event EventHandler<PopupEventArgs> OnPopup = delegate { };

		private event EventHandler<CaptureCompleteArgs> OnCaptureComplete = delegate { };

		public event EventHandler<ImageSheetsCreateCompleteArgs> OnImageSheetsCreateComplete = delegate { };

		public event EventHandler<ConvertEventArgs> OnConvertButtonClick = delegate { };


		public event EventHandler<OnBookmarkButtonClickEventArgs> OnBookmarkButtonClick = delegate { };

		public event EventHandler<OnPopupUrlLoadCompleteEventArgs> OnPopupUrlLoadComplete = delegate { };

		public event EventHandler<ThumbnailUpdateEventArgs> OnThumbnailUpdate = delegate { };

		public event EventHandler<WebBrowserDocumentCompletedEventArgs> OnDocumentCompleted = delegate { };

		public event EventHandler<HtmlClickEventArgs> OnHtmlClick = delegate { };

		public event EventHandler<EventArgs> OnClosing = delegate { };

		//--------------------
		// internal event
		//--------------------

		//--------------------
		// public field
		//--------------------

		//--------------------
		// private field
		//--------------------
		private bool fastLoaded = false;
		/// <summary>
		/// Tag names whose elements get an onclick hook after each main document loads; a null or
		/// empty list adds no hooks.
		/// </summary>
		private List<string> hookTags = new List<string>();

		/// <summary>
		/// The last good still image. It is returned when a live capture isn't possible: sheet
		/// hidden, browser disposed or zero width.
		/// </summary>
		BitmapImage backUpCaptureImage = null;

		/// <summary>
		/// The address Load navigates to; only the Path setter and Load use it.
		/// </summary>
		private string startUrl;
		private string _path;

		private bool isDisposedFlg = false;

		/// <summary>
		/// Set only for sheets made in Browser_NewWindow2. It drives the one-time shortcut request
		/// in browser1_Navigating and the reload on first completion.
		/// </summary>
		private bool fromPopUp = false;

		/// <summary>
		/// Kept while the browser control is disposed after Stop, and cleared by ReStart once it
		/// has navigated there again.
		/// </summary>
		private Uri _urlAtStop = null;

		/// <summary>
		/// 再描画時にSuspend/Resumeが競合すること(二度表示切換えが走ることによりブラウザの予期しない挙動となる)を防ぐため利用
		/// </summary>
		private object resumeSuspendLock = new object();

		/// <summary>
		/// キャプチャー取るときに一時退避しておく文字列
		/// </summary>
		private string _captureDocumentTitle = "";

		/// <summary>
		/// The last address assigned, used while the control still reports no Url, for example
		/// right after navigation starts.
		/// </summary>
		private Uri _webBrowserURL;

		/// <summary>
		/// キャプチャーアニメ中かどうか判断するためのフラグ
		/// </summary>
		bool doAnimating = false;

		private BackgroundWorker worker = null;

		//--------------------
		// internal field
		//--------------------

		//--------------------
		// public property
		//--------------------

		/// <summary>
		/// 手書きオブジェクトを再現しているキャンバスを取得
		/// 手書きオブジェクトが存在しない場合はnull
		/// </summary>
		internal override HandWriteCanvas HWCanvas
		{
			get { return null; }
		}

		/// <summary>
		/// 手書き可能かどうかの判定
		/// trueで手書き入力可能
		/// </summary>
		public override bool CanHandWrite
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Falls back to the address saved by Stop once the control is disposed, so saving still
		/// works for a stopped sheet.
		/// </summary>
		public Uri Url
		{
			get
			{
				if (this.browser1.IsDisposed == true)
					return _urlAtStop;
				else
					return this.WebBrowserURL;
			}
		}

		public string Title
		{
			get { return sheetTitle.Text; }
		}

		public bool SoftKeybordDisable { get; set; }

		/// <summary>
		/// noneの場合null
		/// </summary>
		public override string Path
		{
			get { return _path; }
			set
			{
				// The value is checked in order: shortcut file, web address, local .htm or .html
				// file. Any other non-null value changes only _path and leaves startUrl as it was.
				if (value != null)
				{
					_path = value;

					// For a shortcut the sheet title becomes the file name, for example
					// "news.url", and the page title never replaces it later because the file
					// exists.
					string url = FileUtility.GetUrl(value);
					if (!(string.IsNullOrEmpty(url)))
					{
						//shortcutの場合
						this.sheetTitle.Text = System.IO.Path.GetFileName(_path);
						this.startUrl = url;
						this.LoadTitleColor();
						return;
					}

					if ((value.StartsWith("http://", StringComparison.CurrentCultureIgnoreCase) == true)
						|| (value.StartsWith("https://", StringComparison.CurrentCultureIgnoreCase) == true))
					{
						this.startUrl = value;
						return;
					}

					// The extension test is case-sensitive, so "page.HTML" is not taken as a start
					// address.
					if ((System.IO.File.Exists(value) == true) && ((System.IO.Path.GetExtension(value).Equals(".html")) || (System.IO.Path.GetExtension(value).Equals(".htm"))))
					{
						this.startUrl = value;
						return;
					}
				}
				else
				{
					// Null clears both the path and the start address, so a later Load does
					// nothing.
					this._path = value;
					this.startUrl = null;
				}
			}
		}

		public bool IsDocumentCompleted { get; private set; }

		/// <summary>
		/// Reads the control's own Url first, because it follows redirects and history moves, and
		/// falls back to the last assigned value.
		/// </summary>
		private Uri WebBrowserURL
		{
			get
			{
				Uri retVal = this.browser1.Url;
				if (retVal == null)
				{
					retVal = this._webBrowserURL;
				}
				return retVal;
			}
			set
			{
				// Assigning the control's Url starts navigation, so every write through this
				// setter loads the page.
				this._webBrowserURL = value;
				this.browser1.Url = this._webBrowserURL;
			}
		}

		//--------------------
		// private property
		//--------------------
		internal override SheetTitle SheetTitleObj
		{
			get { return sheetTitle; }
		}

		protected override ColorMarker ColorMarkerObj
		{
			get { return this.colorMaker; }
		}

		//published method

		//--------------------
		// protected method
		//--------------------

		//--------------------
		// internal method
		//--------------------

		//--------------------
		// private method
		//--------------------
		public Browser()
			: base(true)
		{
			this.InitializeComponent();
			this.IsDocumentCompleted = false;
			this.IsPrintable = false;
			this.CanHandWrite = false;
			this.SoftKeybordDisable = true;
			this.BorderBrush = TitleColor1;

			// Replaces the 28-pixel column for the go button that the markup sets, using the
			// static width configured for all sheets.
			this.gridText.ColumnDefinitions[1].Width = new GridLength(SerachButtonWidth);

			//initial
			this.Init();
		}

		/// <summary>
		/// Stopping first cancels a load in progress so the new address isn't mixed with it; a
		/// disposed browser ignores the call.
		/// </summary>
		public void NavigateUrl(string url)
		{
			if (this.browser1.IsDisposed == false)
			{
				this.browser1.Stop();
				this.browser1.Navigate(url);
			}
		}

		/// <summary>
		/// For example 150 writes "Zoom:150%" as the body's inline style. This needs a loaded
		/// document with a body.
		/// </summary>
		public void SetBrowserZoom(int zoom)
		{
			this.browser1.Document.Body.Style = "Zoom:" + zoom.ToString() + "%";
		}

		/// <summary>
		/// ショートカットファイル書き込み
		/// </summary>
		/// <param name="filePath"></param>
		/// <returns></returns>
		public bool CreateShortCut(string filePath, bool isUpdate = false)
		{
			// With isUpdate true, a missing file means the sheet's shortcut has been removed, so
			// the call reports success without writing anything.
			bool retVal = false;
			try
			{
				if (isUpdate == true)
				{
					if (File.Exists(filePath) == false)
					{
						//ファイルが無い=もう使われていないのでショートカット作らない
						return true;
					}
				}

				// The address falls back in three steps: "about:blank", then the address saved by
				// Stop, then the live browser's address if the control is still alive.
				string url = ABOUT_BLANK;
				if ((this._urlAtStop != null) && (string.IsNullOrEmpty(this._urlAtStop.ToString()) == false))
				{
					url = this._urlAtStop.ToString();
				}

				if ((this.browser1.IsDisposed == false) && (this.WebBrowserURL != null))
				{
					url = this.WebBrowserURL.ToString();
				}

				// The shortcut is written before the thumbnail. When no capture can be taken, the
				// shortcut is still saved and the call still returns true.
				FileUtility.CreateUrlShortCut(url, filePath);
				BitmapImage capture = this.GetCapture(ContentsManager.ThumbnailSize);
				if (capture != null)
				{
					ContentsManager.SaveThumbnail(filePath, capture);
				}
				retVal = true;
			}
			catch (Exception ex)
			{
				Logger.Exception(ex, Logger.ClientMethodType.System);
			}
			return retVal;
		}

		/// <summary>
		/// Throws ArgumentException if the saved type name is not this class. In stop mode the
		/// address is only remembered, so ReStart loads it later.
		/// </summary>
		public void Restore(string xml, bool isStopMode = false)
		{
			SeiarizeableSaveInfo info = SeiarizeableSaveInfo.Deserialize(xml);
			if (this.GetType().ToString().Equals(info.Type) == false)
				throw new ArgumentException("not type");

			// Setting Path first may set startUrl from a shortcut or web address, so a later Load
			// still has an address.
			this.Path = info.Path;
			this.IsPrintable = false;
			this.CanHandWrite = false;

			DetailSaveInfo detail = DetailSaveInfo.Deserializable(info.info);
			if (detail != null)
			{
				if (string.IsNullOrEmpty(detail.Url) == false)
				{
					Uri savedUri;
					if (Uri.TryCreate(detail.Url, UriKind.Absolute, out savedUri) == true)
					{
						//停止状態での復元時はロードを走らせない
						if (isStopMode == false)
							this.WebBrowserURL = savedUri;

						// The address is kept for stop mode and also shown in the address box, so a
						// paused sheet still shows where it points.
						this._urlAtStop = savedUri;
					}
					this.uriText.Text = detail.Url;
				}

				if (string.IsNullOrEmpty(detail.LatestDummyImageBase64) == false)
				{
					// The saved still image is shown and also kept as the backup, so a stopped
					// sheet shows its last page without any live capture.
					BitmapSource bm = ImageUtility.Base64StringToBitmap(detail.LatestDummyImageBase64);
					backUpCaptureImage = ToBitmapImage(bm);
					this.dummyImage.Source = this.backUpCaptureImage;
				}
			}

			// A zero size leaves the markup's size unchanged. The browser width is truncated to
			// whole pixels.
			if (info.CurrentSize.Width > 0)
			{
				this.Width = info.CurrentSize.Width;
				this.browser1.Width = (int)this.Width;
			}

			if (info.CurrentSize.Height > 0)
			{
				this.Height = info.CurrentSize.Height;
				// The browser height leaves out rows two to four; for example a 500-pixel sheet
				// with default rows gives 500 − 38 = 462.
				this.browser1.Height = (int)(this.Height - (Row2Height.Value + Row3Height.Value + Row4Height.Value));
			}

			// Only save format "1.1" stores InitialSize; any other version uses
			// DefaultBrowserInitialSize.
			if (info.Version == "1.1")
			{
				this.InitialSize = info.InitialSize;
			}
			else
			{
				this.InitialSize = DefaultBrowserInitialSize;
			}
		}

		//gifだと背景が透明にならない
		private BitmapImage ToBitmapImage(BitmapSource bitmapSource)
		{
			// Re-encodes any bitmap source as PNG in memory and decodes it into a new BitmapImage.
			var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
			var result = new BitmapImage();

			using (var ms = new System.IO.MemoryStream())
			{
				encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
				encoder.Save(ms);

				result.BeginInit();

				// OnLoad decodes the image during EndInit, so the image does not depend on the
				// stream after this call.
				result.CacheOption = BitmapCacheOption.OnLoad;
				result.CreateOptions = BitmapCreateOptions.None;
				result.StreamSource = new System.IO.MemoryStream(ms.ToArray());

				result.EndInit();

				// Freezing makes the image read-only so it can be used from threads other than the
				// one that made it.
				if (result.CanFreeze)
				{
					result.Freeze();
				}
			}

			return result;
		}

		public override ToPdfResult ToPdf(string pdfFile)
		{
			return ToPdfResult.Failed;
		}

		public override void Bind(WorkAreaViewItem wi, Point center = new Point())
		{
			base.Bind(wi, center);

			// Browser sheets can be scaled and resized but never rotated.
			wi.CanRotate = false;
			wi.CanScale = true;
			wi.IsScaleResize = true;
		}

		public void ChangeBackgroundObjectMode()
		{
			// Only the title row and the content row are left visible, so the page fills the sheet
			// with no address controls.
			grid.RowDefinitions[1].Height = new GridLength(0); // blue line
			grid.RowDefinitions[2].Height = new GridLength(0); // url area
			grid.RowDefinitions[3].Height = new GridLength(0); // color marker

			sheetTitle.CanHandWrite = true;
			sheetTitle.IsPrintable = true;
		}

		public void SizeChangeStarted()
		{
			WorkAreaViewItem wai = this.Parent as WorkAreaViewItem;
			if (wai != null)
			{
				wai.CanDragDrop = false;

				// Records the item's layout and a still image as a resize begins. The still is
				// reused during the resize instead of capturing on every change.
				wai.LayoutInfo = wai.GetLayout();

				//ブラウザが表示されていなければ、表示中の画像を保持する
				if (this.formsHost.Visibility != Visibility.Visible)
				{
					//高頻度で呼ばれるので生成しなおさないように保持する
					this.backUpCaptureImage = this.dummyImage.Source as BitmapImage;
				}
				else
				{
					BitmapImage capture = this.GetCapture(ContentsManager.ThumbnailSize);
					if (capture != null)
					{
						this.backUpCaptureImage = capture;
					}
				}
			}
		}


		//--------------------
		// event table
		//--------------------
		private void Init()
		{
			this.CanHandWrite = false;

			// Attaches the browser handlers once at startup; ReStart attaches them again to each
			// new control.
			this.SetBrowserEvent(true);
			this.formsHost.LayoutError += new EventHandler<LayoutExceptionEventArgs>(formsHost_LayoutError);

			this.uriText.GotKeyboardFocus += new KeyboardFocusChangedEventHandler(uriText_GotKeyboardFocus);
			this.uriText.LostKeyboardFocus += new KeyboardFocusChangedEventHandler(uriText_LostKeyboardFocus);
			this.uriText.StylusDown += new StylusDownEventHandler(uriText_StylusDown);

			//タッチ時はPreviewMouseLeftButtonDownでフォーカス取得を通知する
			this.uriText.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(uriText_PreviewMouseLeftButtonDown);

			// Replaces the title row height of 30 set in the markup with the status bar height
			// shared by all sheets.
			this.grid.RowDefinitions[0].Height = new GridLength(SheetBase.StatusBarHeight);

			this.sheetTitle.OnTitleColorChange += new EventHandler<SheetTitle.TitleColorChangeEventArgs>(sheetTitle_OnTitleColorChange);
			// Setting the title colour raises OnTitleColorChange, and its handler paints the grid
			// background, so the handler has to be attached first.
			this.sheetTitle.TitleColor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 200, 200));
		}

		void sheetTitle_OnTitleColorChange(object sender, SheetTitle.TitleColorChangeEventArgs e)
		{
			this.grid.Background = new System.Windows.Media.SolidColorBrush(e.NewColor);
		}

		void uriText_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			this.TextBoxLostForcus(this, e);
		}

		/// <summary>
		/// The address box getting focus is logged with the current page title before listeners,
		/// such as a touch keyboard, are told.
		/// </summary>
		void uriText_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			this.OutLogSheetBrowseUrl(this.browser1);
			this.TextBoxGotForcus(this, e);
		}

		/// <summary>
		/// Brings the sheet to the front by asking its ScatterView to change the item's z-order. A
		/// sheet not placed in one is left unchanged.
		/// </summary>
		private void SheetActive()
		{
			//WorkAreaViewItemのZIndexを変えることで、シートを手前にもってくる
			WorkAreaViewItem wai = this.Parent as WorkAreaViewItem;
			if (wai != null)
			{
				var sv = wai.Parent as ScatterView;
				if (sv != null)
				{
					sv.ZIndexChange(wai);
				}
			}
		}

		/// <summary>
		/// Only a mouse press inside the box's own bounds counts. Stylus input is handled by
		/// uriText_StylusDown, so one touch never reports focus twice.
		/// </summary>
		void uriText_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			//テキストボックス内を押された場合は、少し遅らせてシートを手前に出しフォーカス取得を通知する
			if (e.StylusDevice == null)
			{
				// The bounds start at the box's top-left corner and use its actual size, so
				// e.GetPosition can be tested against them directly.
				var bounds = new Rect(new Point(0, 0),
						   new Size(this.uriText.ActualWidth, this.uriText.ActualHeight));
				var state = e.GetPosition(this.uriText);
				if (bounds.Contains(state))
				{
					PlatformUtility.ActionDelayUiThread(delegate
					{
						this.SheetActive();
						this.TextBoxGotForcus(this, e);
					}, 50);
				}
			}
		}

		/// <summary>
		/// After 50 ms the sheet is brought forward and focus is reported, the same as for a mouse
		/// press.
		/// </summary>
		void uriText_StylusDown(object sender, StylusDownEventArgs e)
		{
			//WorkAreaViewItemのZIndexを変えることで、シートを手前にもってくる
			if (e.StylusDevice != null)
			{
				PlatformUtility.ActionDelayUiThread(delegate
				{
					this.SheetActive();
					this.TextBoxGotForcus(this, e);
				}, 50);
			}
		}

		/// <summary>
		/// The list is used as it is, not copied, and takes effect on the next main document
		/// completion.
		/// </summary>
		public void SetHookHtmlClickEvent(List<string> tags)
		{
			this.hookTags = tags;
		}

		private void SetBrowserEvent(bool isSet)
		{
			// Handlers are always removed first, so calling this twice with true still leaves one
			// subscription each; delegates to the same method on the same instance compare equal.
			this.browser1.NewWindow2 -= new WebBrowserNewWindow2EventHandler(Browser_NewWindow2);
			this.browser1.DocumentCompleted -= new WebBrowserDocumentCompletedEventHandler(Browser_DocumentCompleted);
			this.browser1.Navigated -= new WebBrowserNavigatedEventHandler(Browser_Navigated);
			this.browser1.Navigating -= new WebBrowserNavigatingEventHandler(browser1_Navigating);
			this.browser1.WindowClosing -= new EventHandler<EventArgs>(browser1_WindowClosing);

			if (isSet == true)
			{
				this.browser1.NewWindow2 += new WebBrowserNewWindow2EventHandler(Browser_NewWindow2);
				this.browser1.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(Browser_DocumentCompleted);
				this.browser1.Navigated += new WebBrowserNavigatedEventHandler(Browser_Navigated);
				this.browser1.Navigating += new WebBrowserNavigatingEventHandler(browser1_Navigating);
				this.browser1.WindowClosing += new EventHandler<EventArgs>(browser1_WindowClosing);
			}
		}

		void browser1_WindowClosing(object sender, EventArgs e)
		{
			this.OnClosing(this, EventArgs.Empty);
		}

		void browser1_Navigating(object sender, WebBrowserNavigatingEventArgs e)
		{
			// Runs only while a popup sheet has no path yet and the target starts with "http";
			// after the handler gives a path, later navigations skip this.
			if (this.fromPopUp == true && string.IsNullOrEmpty(this.Path) && e.Url.ToString().StartsWith("http"))
			{
				//linkコンテンツ作成を依頼し、作成されたショートカットのパスを受け取る
				OnPopupUrlLoadCompleteEventArgs arg = new OnPopupUrlLoadCompleteEventArgs { Url = e.Url.ToString() };
				this.OnPopupUrlLoadComplete(this, arg);
				// If no handler sets ShortCutFilePath, Path becomes null, and the next http
				// navigation asks again.
				this.Path = arg.ShortCutFilePath;
			}
		}

		void topleft_DragStarted(object sender, DragStartedEventArgs e)
		{

		}

		void Thumb_PreviewStylusDown(object sender, StylusDownEventArgs e)
		{
			e.Handled = true;
		}

		private void formsHost_LayoutError(object sender, LayoutExceptionEventArgs e)
		{
			//レイアウトエラーで例外を投げないようにする
			e.ThrowException = false;
		}

		/// <summary>
		/// A transparent solid brush clears the highlight, and any other brush asks for stack
		/// highlighting.
		/// </summary>
		internal override void BorderBink(System.Windows.Media.Brush color, double thickness, double scale)
		{
			System.Windows.Media.SolidColorBrush solidColor = color as System.Windows.Media.SolidColorBrush;
			if ((solidColor != null) && (solidColor.Color.Equals(System.Windows.Media.Colors.Transparent) == true))
			{
				this.StackingBorderHilight(false);
			}
			else
			{
				this.StackingBorderHilight(true);
			}
		}

		private void StackingBorderHilight(bool isCheck)
		{
			var wvi = this.Parent as WorkAreaViewItem;
			if (wvi == null)
				return;

			if (isCheck == true)
			{
				// The stackable colour and width are used only when the sheet is ready to stack;
				// otherwise the plain 1-pixel grey border stays.
				if (this.IsReadyForStack())
				{
					//Stackable用の色、太さでハイライト
					this.BorderThickness = new Thickness(wvi.StackableBorderSize);           // 太さ     
					this.BorderBrush = wvi.StackableBorderColor;
				}
				else
				{
					this.BorderThickness = new Thickness(1);           // 太さ     
					this.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(137, 137, 137));
				}
			}
			else
			{
				this.BorderThickness = new Thickness(1);           // 太さ     
				this.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(137, 137, 137));
			}
		}

		private void CheckBounds()
		{
			var wvi = this.Parent as WorkAreaViewItem;
			if (wvi != null)
			{
				var scatter = wvi.Parent as FrameworkElement;
				if (scatter != null)
				{
					Rect parentRect = new Rect(0, 0,
								scatter.ActualWidth, scatter.ActualHeight);
					Point point = scatter.PointFromScreen(wvi.PointToScreen(new Point(0, 0)));
					Rect currentRect = new Rect(point,
									new Size(wvi.Width, wvi.Height));

					double ratio = wvi.RenderWidth / wvi.Width;

					//領域外に行っていないかのチェック
					if (parentRect.Contains(currentRect) == false)
					{
						double moveX = 0;
						double moveY = 0;
						//X
						if (currentRect.X < 0)
						{
							moveX = currentRect.X * -1;
						}
						else if (currentRect.Right > parentRect.Width)
						{
							moveX = parentRect.Width - currentRect.Right;
						}
						//Y
						if (currentRect.Y < 0)
						{
							moveY = currentRect.Y * -1;
						}
						else if (currentRect.Bottom > parentRect.Height)
						{
							moveY = parentRect.Height - currentRect.Bottom;
						}
						//領域に収まるように変形する
						wvi.RenderWidth += -moveX;
						wvi.RenderHeight += -moveY;

						wvi.Width += -moveX * ratio;
						wvi.Height += -moveY * ratio;

						wvi.Center = new Point(wvi.Center.X + (moveX * 0.5),
									wvi.Center.Y + (moveY * 0.5));



					}
				}
			}
		}

		/// <summary>
		/// After each navigation the address box shows the browser's actual address, which may
		/// differ from what was typed.
		/// </summary>
		void Browser_Navigated(object sender, WebBrowserNavigatedEventArgs e)
		{
			this.uriText.Text = this.WebBrowserURL.ToString();
		}

		/// <summary>
		/// シートのページ送り処理
		/// </summary>
		public override void UnLoad()
		{
			// The shortcut is refreshed while the browser is still alive, so the live address and
			// a real capture are saved. After Dispose it could only fall back to the saved
			// address.
			base.UnLoad();

			this.CreateShortCut(this.Path, true);

			// The HTML focus hooks come off before the browser handlers, while the document is
			// still reachable.
			this.SetHtmlFocusEvent(false);
			this.SetBrowserEvent(false);

			// After UnLoad the sheet is disposed; it cannot load again without a new instance.
			this.Dispose();
		}

		/// <summary>
		/// シートのページ送り処理
		/// </summary>
		public override void Load()
		{
			// With no start address Load returns without touching the browser. Otherwise the
			// address is parsed, and an invalid string throws UriFormatException.
			Uri url = null;
			if (this.startUrl == null)
			{
				if (string.IsNullOrEmpty(this.startUrl))
					return;

				url = new Uri(this.startUrl);
			}
			else
			{
				url = new Uri(this.startUrl);
			}

			// Assigning WebBrowserURL starts the navigation, and the current sheet size is taken
			// as its initial size.
			this.WebBrowserURL = url;
			this.InitialSize = new Size(this.Width, this.Height);

			//template生成
			IsfContentsHelper.GetSaveIsfFilepath(this.Path, 1);
		}

		protected override SheetBase.SeiarizeableSaveInfo GetSeiarizeableSaveInfo()
		{
			SheetBase.SeiarizeableSaveInfo info = new SeiarizeableSaveInfo();
			info.Type = this.GetType().ToString();
			info.Path = this.Path;

			DetailSaveInfo ad = new DetailSaveInfo();

			// The address comes from Url, which covers live and stopped sheets, and otherwise from
			// the typed text, so an address not yet loaded is kept too.
			if (this.Url != null)
			{
				ad.Url = this.Url.ToString();
			}
			else if (string.IsNullOrEmpty(this.uriText.Text) == false)
			{
				ad.Url = this.uriText.Text;
			}

			// Only a BitmapImage source can be saved as the still image.
			if (this.dummyImage.Source != null)
			{
				ad.LatestDummyImageBase64 = ImageUtility.BitmapToBase64String(this.dummyImage.Source as BitmapImage);
			}

			info.info = ad.ToXml();
			info.IsPrintable = false;
			info.CanHandWrite = this.CanHandWrite;

			// The actual rendered size is saved, and Restore uses it to size the sheet and browser
			// again.
			info.CurrentSize = new Size(this.ActualWidth, this.ActualHeight);
			info.InitialSize = this.InitialSize;

			// The scale and offset are always saved as none, because browser sheets never keep
			// their own transform.
			info.Scale = new Point(1, 1);
			info.Translate = new Point(0, 0);

			return info;
		}

		void Browser_NewWindow2(object sender, WebBrowserNewWindow2EventArgs e)
		{
			//新規に開くブラウザシートを生成し、ポップアップ先として渡す
			Browser newBrowser = new Browser();
			// An empty path means the Path setter leaves startUrl unset, so the new sheet's Load
			// won't navigate; its content comes from the popup.
			newBrowser.Path = "";
			// Handing over the new control's ActiveX Application makes the page's new window open
			// inside that sheet instead of a separate window.
			e.ppDisp = newBrowser.browser1.Application;
			newBrowser.fromPopUp = true;

			// The new sheet is marked as a popup first, so the handler can take it into the
			// workspace before the popup content loads.
			PopupEventArgs arg = new PopupEventArgs(newBrowser);
			this.OnPopup(this, arg);
			newBrowser.InitialSize = arg.InitialSize; //受け取り側で指定されたサイズを初期サイズとする
		}


		private void UpdateThumbnail(Uri url)
		{
			// Waits 100 ms on the UI thread so the page is drawn before it is captured.
			PlatformUtility.ActionDelayUiThread(delegate
			{
				try
				{
					//draw DIBS
					BitmapImage capture = this.GetScreenShot2();
					//キャプチャーが取得できない場合があるのでnullチェックする
					if ((capture != null) && (capture.Dispatcher != null))
					{
						// A capture becomes both the shown still and the backup, and is saved as
						// the thumbnail under the sheet's Path.
						this.dummyImage.Source = this.backUpCaptureImage = capture;
						// Listeners are told only after the thumbnail file is saved, and no event
						// is raised when the capture fails.
						ContentsManager.SaveThumbnail(this.Path, capture);
						ThumbnailUpdateEventArgs arg = new ThumbnailUpdateEventArgs();
						arg.Uri = url;
						this.OnThumbnailUpdate(this, arg);
					}
				}
				catch (Exception ex)
				{
					Logger.Exception(ex, Logger.ClientMethodType.System);
				}

				//サムネイル取得のため一時的に隠していた画像を表示に戻す
				if ((this.dummyImage.Visibility == Visibility.Hidden) && (this.dummyImage.Source != null))
				{
					this.dummyImage.Visibility = System.Windows.Visibility.Visible;
					this.formsHost.Visibility = System.Windows.Visibility.Collapsed;
				}

			}, 100);
		}

		void Browser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
		{
			//public event-------------
			this.IsDocumentCompleted = true;
			// Raised for every completion, frames included, before any state of this sheet
			// changes.
			this.OnDocumentCompleted(this, e);
			//-------------------------

			if ((this.fastLoaded == false) && (string.IsNullOrEmpty(this.Path) == false))
			{
				// Thumbnails are refreshed only on the first completion of a sheet whose Path
				// parses as a file address. The browser is shown and the still hidden so the
				// capture sees the real page.
				Uri v = new Uri(this.Path);
				if (v.IsFile == true)
				{
					if (this.formsHost.Visibility != System.Windows.Visibility.Visible)
					{
						this.Resume();
						//サムネイルレンダリング中は画像を隠しておく
						this.dummyImage.Visibility = System.Windows.Visibility.Hidden;
					}
					UpdateThumbnail(e.Url);
				}
				// The flag is set for any first load that has a path, so this branch runs only
				// once even when the path is not a file. Control then goes on to the main-document
				// handling below.
				fastLoaded = true;
			}
			else if ((this.fastLoaded == false) && (this.fromPopUp == true))
			{
				//ポップアップで開いたシートは、ロード時にURLを再取得する
				string currentUrl = ABOUT_BLANK;
				// A popup sheet's first completion is usually the blank page the window opened
				// with; any other address is loaded again once the current event has finished.
				if (this.WebBrowserURL != null)
				{
					currentUrl = this.WebBrowserURL.ToString();
				}

				if (currentUrl.Equals(ABOUT_BLANK, StringComparison.CurrentCultureIgnoreCase) == false)
				{
					// Navigation is put off with BeginInvoke so it doesn't start inside the
					// browser's own completion callback.
					this.Dispatcher.BeginInvoke((Action)delegate
					{
						this.browser1.Navigate(this.WebBrowserURL);
					});
				}
				this.fastLoaded = true;

				if (this.formsHost.Visibility != System.Windows.Visibility.Visible)
				{
					this.Resume();
					this.dummyImage.Visibility = System.Windows.Visibility.Hidden;
				}
				// A popup sheet returns here, so its first completion never adds hooks, sets the
				// title or updates the buttons; the navigation it started does that.
				UpdateThumbnail(e.Url);
				return;
			}

			// Frames each raise their own completion; only the one whose address matches the main
			// document attaches hooks and sets the title.
			if (this.WebBrowserURL.Equals(e.Url))
			{
				if (this.SoftKeybordDisable == true)
				{
					this.SetHtmlFocusEvent(true);
				}

				// Each matching element gets an onclick hook for every main-document completion,
				// and the hooks are never removed here.
				if ((this.hookTags != null) && (this.hookTags.Count > 0))
				{
					foreach (string tag in this.hookTags)
					{
						if (this.browser1.Document != null)
						{
							HtmlElementCollection elems = this.browser1.Document.Body.GetElementsByTagName(tag);
							for (int i = 0; i < elems.Count; i++)
							{
								elems[i].AttachEventHandler("onclick", HtmlClick_EventHandler);
							}
						}
					}
				}


				// A sheet backed by an existing file keeps its file name as title; otherwise the
				// document title replaces it.
				if ((this.browser1.Document != null) && (System.IO.File.Exists(this.Path) == false))
				{
					//ファイルの場合は設定済みのTitleを使う
					this.sheetTitle.Text = this.browser1.Document.Title;
				}
			}

			// Button states are refreshed on every completion that gets this far, frames included.
			this.BackButton.IsEnabled = this.browser1.CanGoBack;
			this.FrontButton.IsEnabled = this.browser1.CanGoForward;
		}

		/// <summary>
		/// Attaches, or only removes, focus and click handlers on text-like fields so a touch
		/// keyboard can be requested. A disposed browser or a page with no body is skipped.
		/// </summary>
		private void SetHtmlFocusEvent(bool isSet)
		{
			if (this.browser1.IsDisposed == true
				|| this.browser1.Document == null
				|| this.browser1.Document.Body == null)
			{
				//stop状態の場合、unloadの場合はnull
				return;
			}
			//inputとtextareaとをフォーカス時にブラウザオブジェクトにキーボード表示のフラグを送る

			HtmlElementCollection elemsInput = this.browser1.Document.Body.GetElementsByTagName("input");
			// Only input elements whose type attribute reads "text" or "password", ignoring case,
			// are hooked.
			for (int i = 0; i < elemsInput.Count; i++)
			{
				if ((elemsInput[i].GetAttribute("type").Equals("text", StringComparison.CurrentCultureIgnoreCase) == true)
					|| (elemsInput[i].GetAttribute("type").Equals("password", StringComparison.CurrentCultureIgnoreCase) == true))
				{
					// Removing before adding keeps the handler count at one when this runs again
					// for the same document.
					elemsInput[i].GotFocus -= new HtmlElementEventHandler(Browser_TextElementGotFocus);
					elemsInput[i].LostFocus -= new HtmlElementEventHandler(Browser_TextElementLostFocus);
					elemsInput[i].Click -= new HtmlElementEventHandler(Browser_Click);

					if (isSet == true)
					{
						elemsInput[i].GotFocus += new HtmlElementEventHandler(Browser_TextElementGotFocus);
						elemsInput[i].LostFocus += new HtmlElementEventHandler(Browser_TextElementLostFocus);
						elemsInput[i].Click += new HtmlElementEventHandler(Browser_Click);
					}
				}
			}

			// Text areas are hooked unconditionally with the same add and remove order.
			HtmlElementCollection elemsTextArea = this.browser1.Document.Body.GetElementsByTagName("TEXTAREA");
			for (int i = 0; i < elemsTextArea.Count; i++)
			{
				elemsTextArea[i].GotFocus -= new HtmlElementEventHandler(Browser_TextElementGotFocus);
				elemsTextArea[i].LostFocus -= new HtmlElementEventHandler(Browser_TextElementLostFocus);
				elemsTextArea[i].Click -= new HtmlElementEventHandler(Browser_Click);
				if (isSet == true)
				{
					elemsTextArea[i].GotFocus += new HtmlElementEventHandler(Browser_TextElementGotFocus);
					elemsTextArea[i].LostFocus += new HtmlElementEventHandler(Browser_TextElementLostFocus);
					elemsTextArea[i].Click += new HtmlElementEventHandler(Browser_Click);
				}
			}

		}

		void Browser_Click(object sender, HtmlElementEventArgs e)
		{
			// The as-cast gives null, so listeners get a null argument from HTML element focus and
			// clicks and must not read it.
			this.TextBoxGotForcus(this, System.EventArgs.Empty as RoutedEventArgs);

		}

		void Browser_TextElementLostFocus(object sender, HtmlElementEventArgs e)
		{
			this.TextBoxLostForcus(this, System.EventArgs.Empty as RoutedEventArgs);
		}

		void Browser_TextElementGotFocus(object sender, HtmlElementEventArgs e)
		{
			//タッチキーボードを表示させるイベントを発生させる
			this.TextBoxGotForcus(this, System.EventArgs.Empty as RoutedEventArgs);
		}

		private void HtmlClick_EventHandler(object sender, EventArgs e)
		{
			// The clicked element is read from the DOM window's current event through mshtml,
			// because the handler's own arguments carry no element.
			var htmlWindow = this.browser1.Document.Window.DomWindow as IHTMLWindow2;

			IHTMLElement aElement = htmlWindow.@event.srcElement;

			Logger.Debug(aElement.id, Logger.ClientMethodType.System);

			HtmlClickEventArgs arg = new HtmlClickEventArgs();
			arg.Url = this.browser1.Document.Url;
			arg.Tag = aElement.tagName;
			arg.Id = aElement.id;
			this.OnHtmlClick(this, arg);
		}

		private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			List<System.Drawing.Bitmap> retVal = new List<System.Drawing.Bitmap>();
			if (e.Error == null)
			{
				retVal = e.Result as List<System.Drawing.Bitmap>;
			}

			this.busyAnimation.Visibility = System.Windows.Visibility.Collapsed;
			this.Resume();
			CaptureCompleteArgs arg = new CaptureCompleteArgs();
			arg.Pages = retVal;
			this.Dispatcher.BeginInvoke(new Action(delegate
			{
				this.OnCaptureComplete(this, arg);
			}));
			this.worker = null;
		}

		/// <summary>
		/// Any state other than Collapsed counts as suspended, including Hidden, which Suspend and
		/// DocumentCompleted use as a temporary state.
		/// </summary>
		public bool IsSuspend
		{
			get
			{
				//backupイメージを見ているか
				return (this.dummyImage.Visibility != System.Windows.Visibility.Collapsed);
			}
		}

		/// <summary>
		/// 画面でBrowser動作状態にする。再起動直後等ブラウザが起動していなくても呼ばれる
		/// </summary>
		public void Resume()
		{
			// Resume may be called before any browser exists, and a disposed control is left
			// alone.
			if (this.browser1.IsDisposed == true)
				return;

			bool lockTaken = false;
			try
			{
				// The lock and the suspended check together keep two overlapping calls from
				// swapping visibility twice.
				System.Threading.Monitor.Enter(this.resumeSuspendLock, ref lockTaken);

				if (this.IsSuspend == false)
					return;
				// Showing the browser also turns the bookmark button back on, undoing Suspend.
				this.dummyImage.Visibility = System.Windows.Visibility.Collapsed;
				this.formsHost.Visibility = System.Windows.Visibility.Visible;
				this.bookmarkBtn.IsEnabled = true;
			}
			finally
			{
				if (lockTaken)
				{
					System.Threading.Monitor.Exit(this.resumeSuspendLock);
				}
			}
		}

		/// <summary>
		/// サスペンド状態にする
		/// </summary>
		public void Suspend()
		{
			//ブラウザが破棄済み、または既にサスペンド状態なら何もしない
			if (this.browser1.IsDisposed == true)
				return;
			// A browser that is already hidden is taken as suspended, and nothing is captured
			// again.
			if (this.formsHost.Visibility == System.Windows.Visibility.Collapsed)
				return;

			//サスペンド中はブックマークボタンを無効にする
			this.bookmarkBtn.IsEnabled = false;

			// The capture is taken while the browser is still visible, because a hidden sheet only
			// gives the old backup.
			BitmapImage bm = GetScreenShot2();

			// A new capture or an existing still is enough to pause; with neither, the live
			// browser stays visible.
			if (bm != null || (bm == null && this.dummyImage.Source != null))
			{
				//ブラウザの代わりに画像を表示する
				if (bm != null)
				{
					this.dummyImage.Source = this.backUpCaptureImage = bm;
				}

				// The swap is put off by 100 ms and skipped if the browser was hidden meanwhile,
				// so an overlapping call does not swap twice.
				PlatformUtility.ActionDelayUiThread(delegate
				{
					//遅延中に既に切り替わっていれば何もしない
					if (this.formsHost.Visibility != System.Windows.Visibility.Collapsed)
					{
						// The delayed action moves to the UI thread through Invoke before it
						// changes visibility.
						this.Dispatcher.Invoke(new Action(delegate
						{
							this.dummyImage.Visibility = System.Windows.Visibility.Visible;
							this.formsHost.Visibility = System.Windows.Visibility.Collapsed;
						}));
					}
				}, 100);
			}
			else
			{
				//表示できる画像がないのでブラウザを表示したままにする
				this.dummyImage.Visibility = System.Windows.Visibility.Hidden;
				// With no still image, the Hidden still makes IsSuspend true while the browser
				// stays visible, so a later Resume just collapses the still.
				this.formsHost.Visibility = System.Windows.Visibility.Visible;
			}

		}

		/// <summary>
		/// OleDrawでブラウザの描画内容を取得する
		/// </summary>
		/// <returns></returns>
		private BitmapImage GetScreenShot3()
		{
			// A sheet that isn't visible gives its current still instead, which may be null or not
			// a BitmapImage.
			if (this.IsVisible == false)
			{
				//表示されていない場合はキャプチャーが取れないので表示中の画像を返す
				return this.dummyImage.Source as BitmapImage;
			}

			BitmapImage retVal = null;
			// The bitmap has the browser's pixel size, and the control draws into it through
			// OleDraw.
			using (System.Drawing.Bitmap bit = new System.Drawing.Bitmap(this.browser1.Width, this.browser1.Height))
			{
				using (System.Drawing.Graphics hdc = System.Drawing.Graphics.FromImage(bit))
				{
					IntPtr ip = hdc.GetHdc();
					// The COM reference from GetIUnknownForObject is released right after drawing,
					// so no reference count is left behind.
					IntPtr webBrowserIP = System.Runtime.InteropServices.Marshal.GetIUnknownForObject(this.browser1.ActiveXInstance);

					System.Drawing.Rectangle rect = new System.Drawing.Rectangle(0, 0, bit.Width, bit.Height);
					NativeMethods.OleDraw(webBrowserIP, 1, ip, ref rect);
					System.Runtime.InteropServices.Marshal.Release(webBrowserIP);
				}

				//環境によってはキャプチャー取得できず透明な画像となるので、先頭の数ピクセルで判定する
				{
					bool isDrawFlag = true;
					// Checks the first four pixels of the left column: if all four are fully zero,
					// the drawing is taken as failed and null is returned. Any pixel with a
					// non-zero channel, for example opaque white, counts as drawn.
					for (int i = 0; i < 4; i++)
					{
						System.Drawing.Color xx = bit.GetPixel(0, i);
						if ((xx.A != 0) || (xx.R != 0) || (xx.G != 0) || (xx.B != 0))
						{
							isDrawFlag = false;
							break;
						}
					}

					if (isDrawFlag == false)
					{
						retVal = ImageUtility.BmpToBitmapImage(bit, -1, -1);
					}
				}
			}
			return retVal;
		}

		/// <summary>
		/// ブラウザ画像の静的保存
		/// </summary>
		/// <param name="size"></param>
		/// <returns></returns>
		public BitmapImage GetBackUpCaptureImage(Size size)
		{
			BitmapImage retVal = null;

			if (this.backUpCaptureImage != null)
			{
				// Scales the kept still to the requested size; null when there is no still yet.
				retVal = ImageUtility.GetThumbnail(this.backUpCaptureImage, size, false);
			}
			return retVal;
		}

		private BitmapImage GetScreenShot2()
		{
			// A hidden or disposed browser gives the backup still, which may be null before the
			// first capture.
			if ((this.IsVisible == false)			//最初ロード直後、ページ移動直後にキャプチャー取るときたまにブラウザサイズが0になるため
				|| (this.browser1.IsDisposed == true))
			{
				return this.backUpCaptureImage;
			}

			// A zero width would make an empty bitmap, so the backup is returned instead.
			if (this.browser1.Width == 0)
			{
				return this.backUpCaptureImage;
			}

			BitmapImage retVal = null;

			// OleDraw is tried only when a document is loaded; when it fails, the screen capture
			// below is used.
			if (this.browser1.Document != null)
			{
				retVal = GetScreenShot3();
			}

			//OleDrawで取得できない場合は画面キャプチャーでとる
			if (retVal == null)
			{
				// Capture size is scaled by the window's DPI over 96. At 144 DPI an 800 × 600
				// browser gives a 1200 × 900 rectangle.
				Point dpiPoint = new Point(96, 96);
				Window window = Window.GetWindow(this);
				if (window != null)
				{
					WindowInteropHelper wiHelper = new WindowInteropHelper(window);
					using (var gg = System.Drawing.Graphics.FromHwnd(wiHelper.Handle))
					{
						dpiPoint.X = gg.DpiX;
						dpiPoint.Y = gg.DpiY;
					}
				}
				int width = (int)(this.browser1.Width * (dpiPoint.X / 96));
				int height = (int)(this.browser1.Height * (dpiPoint.Y / 96));
				// The rectangle starts at the content grid's top-left corner in screen
				// coordinates, so any window or control covering the page ends up in the capture.
				var loca = this.gridContents.PointToScreen(new Point(0, 0));
				var rect = new System.Drawing.Rectangle((int)loca.X, (int)loca.Y, width, height);
				try
				{
					// A failed screen capture is logged, and the result stays null.
					retVal = ImageUtility.ScreenCapture(rect);
				}
				catch (Exception ex)
				{
					Logger.Exception(ex, Logger.ClientMethodType.System);
				}
			}
			return retVal;
		}

		public override void StartCaptureAnimation()
		{
			// Ignored once the browser is disposed, or while an earlier animation is still
			// running.
			if (this.browser1.IsDisposed == true)
			{
				return;
			}

			if (this.doAnimating == true)
			{
				return;
			}

			// Suspending first puts the page's current image in the still, which the completion
			// handler hands on as the capture.
			this.Suspend();

			//アニメ完了時に通知するため、ドキュメントのタイトルを退避しておく
			this._captureDocumentTitle = this.browser1.DocumentTitle;

			this.rectCaptureAnime.Visibility = System.Windows.Visibility.Visible;
			// The storyboard fades the white overlay from 0.8 to 0 over half a second, and the
			// sheet ignores input until it completes.
			Storyboard sb = this.TryFindResource("rectAnimation") as Storyboard;
			if (sb != null)
			{
				this.doAnimating = true;
				sb.Begin();
				this.IsEnabled = false;
			}
		}

		private void Storyboard_Completed(object sender, EventArgs e)
		{
			// Listeners are told only when the sheet sits in a ScatterView; the browser is resumed
			// in every case.
			this.rectCaptureAnime.Visibility = System.Windows.Visibility.Collapsed;

			//ScatterView上のシートの場合のみ通知する
			var wvi = this.Parent as WorkAreaViewItem;
			if ((wvi != null) && (wvi.Parent is ScatterView))
			{
				// The title saved before the animation is used because the control was hidden, and
				// the image is the still that Suspend showed.
				ConvertEventArgs arg = new ConvertEventArgs
				{
					HtmlTitle = this._captureDocumentTitle,
					CaptureImage = this.dummyImage.Source as BitmapImage
				};
				this.OnCaptureAnimationComplete(this, arg);
			}

			this.Resume();
			this.IsEnabled = true;
			doAnimating = false;
		}


		//--------------------
		// event table
		//--------------------

		private void BackButton_Click(object sender, RoutedEventArgs e)
		{
			// Navigation buttons do nothing while any sheet is being manipulated, another item is
			// being operated, or this sheet's border animates.
			if (SheetBase.DuringManipulation == true)
				return;

			if (WorkAreaViewItem.CurrentOperationItem != null)
				return;

			if (this.IsBorderAnimating())
				return;

			try
			{
				WebBrowserEx wb = this.browser1;
				OutLogSheetBrowseBack(wb);
				// The move is logged before it happens, so the log records the page being left.
				// Errors, such as an empty history, are logged and ignored.
				wb.GoBack();
			}
			catch (Exception ex)
			{
				Logger.Exception(ex, Logger.ClientMethodType.System);
			}
		}

		private void FrontButton_Click(object sender, RoutedEventArgs e)
		{
			if (SheetBase.DuringManipulation == true)
				return;

			if (WorkAreaViewItem.CurrentOperationItem != null)
				return;

			if (this.IsBorderAnimating())
				return;

			try
			{
				WebBrowserEx wb = this.browser1;
				OutLogSheetBrowseFront(wb);
				wb.GoForward();
			}
			catch (Exception ex)
			{
				Logger.Exception(ex, Logger.ClientMethodType.System);
			}
		}

		private void GoButton_Click(object sender, RoutedEventArgs e)
		{
			if (SheetBase.DuringManipulation == true)
				return;

			if (WorkAreaViewItem.CurrentOperationItem != null)
				return;

			if (this.IsBorderAnimating())
				return;

			try
			{
				WebBrowserEx wb = this.browser1;
				TextBox uri = this.uriText;
				if (string.IsNullOrEmpty(uri.Text) == false)
				{
					// The text goes to the browser as typed, which resolves it to an address
					// itself; an empty box does nothing.
					wb.Navigate(uri.Text);
				}
			}
			catch (Exception ex)
			{
				Logger.Exception(ex, Logger.ClientMethodType.System);
			}
		}

		/// <summary>
		/// ファイルキャプチャー時にブラウザの画像読みだしを行う
		/// </summary>
		/// <returns></returns>
		public override BitmapImage GetCapture(Size? size = null)
		{
			// With no size given, the capture is returned at its own size through the same scaling
			// call.
			BitmapImage capture = this.GetScreenShot2();
			if (capture != null)
			{
				if (size == null)
				{
					size = new Size(capture.Width, capture.Height);
				}
				return ImageUtility.GetThumbnail(capture, size.Value, false);
			}
			return null;
		}

		//ブラウザシートのみ独自


		internal override void GetCaptureBaseElement(out FrameworkElement element, out Size clip)
		{
			// Gives no base element and an empty clip, because browser captures come from
			// GetScreenShot2 and not from rendering a WPF element.
			element = null;
			clip = new Size();
		}

		private void BookmarkBtn_Click(object sender, RoutedEventArgs e)
		{
			if (this.IsBorderAnimating())
				return;

			// The event is put off with BeginInvoke so the click is finished before a handler
			// opens any UI.
			this.Dispatcher.BeginInvoke(new Action(delegate
			{
				OnBookmarkButtonClickEventArgs arg = new OnBookmarkButtonClickEventArgs();
				arg.Button = sender as UIElement;
				this.OnBookmarkButtonClick(this, arg);
			}));
		}

		private void convertBtn_Click(object sender, RoutedEventArgs e)
		{
			if (SheetBase.DuringManipulation == true)
				return;

			if (WorkAreaViewItem.CurrentOperationItem != null)
				return;

			if (this.IsBorderAnimating())
				return;

			ConvertEventArgs arg = new ConvertEventArgs
			{
				HtmlTitle = this.browser1.DocumentTitle
			};
			this.OnConvertButtonClick(this, arg);
		}

		/// <summary>
		/// このメソッドは外部から呼ぶためのメソッドで
		/// 単純にOnConvertButtonClickイベントを発火させているだけとなっている
		/// </summary>
		/// <param name="browserObj"></param>
		/// <param name="arg"></param>
		public void InvokeOnConvertButtonClickEvent(Browser browserObj, ConvertEventArgs arg)
		{
			// Raises the event with the given sender, so another browser sheet's request can be
			// passed on through this instance.
			this.OnConvertButtonClick(browserObj, arg);
		}

		private void formsHost_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
		{
			e.Handled = true;
		}

		protected override FrameworkElement GetContentsParts()
		{
			//Browserには取り込める部品がない
			return null;
		}

		protected override void OnContentsModeChanged()
		{
			// Entering contents mode resumes the live browser, and leaving it suspends the browser
			// to a still.
			if (this.IsContentsMode == true)
				this.Resume();
			else
				this.Suspend();
		}

		/// <summary>
		/// ワークスペース切り替え等でアニメーションを抜けた時と一緒に呼ばれるのでNullチェックは必要
		/// </summary>
		public void Stop()
		{
			if (this.browser1.IsDisposed == false)
			{
				// The address is saved before disposal, so Url, CreateShortCut and ReStart can
				// still use it.
				this._urlAtStop = this.WebBrowserURL;
				this.SetBrowserEvent(false);
				this.SetHtmlFocusEvent(false);
				this.browser1.Dispose();
			}
			// The host's child is cleared on every call, even when the control was already
			// disposed.
			this.formsHost.Child = null;
		}

		public void ReStart()
		{
			// Only a sheet stopped with a known address can restart; otherwise nothing changes.
			if (this._urlAtStop == null)
				return;

			// Clearing the flag makes the first completion of the new control refresh the
			// thumbnail again.
			this.fastLoaded = false;

			if (this.browser1.IsDisposed == false)
			{
				this.SetBrowserEvent(false);
				this.SetHtmlFocusEvent(false);
				this.browser1.Dispose();
				this.formsHost.Child = null;
			}

			// The new control gets the same settings the markup gives the first one.
			this.browser1 = new WebBrowserEx();
			this.browser1.WebBrowserShortcutsEnabled = false; //original key binding at key down manager
			this.browser1.ScriptErrorsSuppressed = true;//javascript error の抑制

			WorkAreaViewItem wvi = this.Parent as WorkAreaViewItem;
			if (wvi != null)
			{
				// When the sheet matches the item's width, the content area's actual size is used.
				// Otherwise the item size minus rows two to four is used, for example 600 − 38 =
				// 562.
				if (this.Width == wvi.Width)
				{
					//シートと同じ幅の場合はコンテンツ領域の実サイズに合わせる
					this.browser1.Width = (int)this.gridContents.ActualWidth;
					this.browser1.Height = (int)this.gridContents.ActualHeight;
				}
				else
				{
					//それ以外はWorkAreaViewItemのサイズからブラウザサイズを求める
					this.browser1.Width = (int)wvi.Width;
					this.browser1.Height = (int)(wvi.Height - (Row2Height.Value + Row3Height.Value + Row4Height.Value));
				}
			}

			// Handlers are attached before navigation starts so the first completion is not
			// missed.
			this.SetBrowserEvent(true);
			// Navigation starts before the control is placed in the host. The saved address is
			// then cleared, so Url reads the live control.
			this.WebBrowserURL = this._urlAtStop;
			this._urlAtStop = null;

			this.formsHost.Child = this.browser1;

			// History begins empty on the new control, so both buttons start disabled until a
			// completion updates them.
			this.BackButton.IsEnabled = false;
			this.FrontButton.IsEnabled = false;
		}

		/// <summary>
		/// シートを破棄時にイベントハンドラを破棄するようにしているが
		/// GC的対策として、Disposeを明示的に呼ぶ事で確実に開放を行う
		/// この破棄の対象はBrowserシートのみ
		/// 親Formsの参照も破棄
		/// </summary>
		public void Dispose()
		{
			// Runs only once; later calls, the finalizer's included, return at once.
			if (this.isDisposedFlg == true)
				return;

			// The worker is disposed and dropped first, so no background capture outlives the
			// sheet.
			if (this.worker != null)
			{
				this.worker.Dispose();
				this.worker = null;
			}

			//破棄済みの場合があるのでdisposedチェックする
			if ((this.browser1 != null) && (this.browser1.IsDisposed == false))
			{
				// The browser may already be disposed by Stop, so it is disposed only when still
				// alive.
				this.browser1.Dispose();
			}

			if (this.formsHost != null)
			{
				// The child is cleared before the host is disposed.
				this.formsHost.Child = null;
				this.formsHost.Dispose();
			}

			this.backUpCaptureImage = null;

			//UIスレッド以外から呼ばれた場合は画像の参照を解除しない
			if (this.Dispatcher.CheckAccess() == true)
			{
				this.dummyImage.Source = null;
			}

			// The flag is set last, after the still image is cleared, so everything above has run.
			this.isDisposedFlg = true;
		}

		~Browser()
		{
			//重いコントロールを使用しているため、ガベージコレクタによる解放時にも確実に破棄する
			if (this.Dispatcher.CheckAccess() == true)
				this.Dispose();
			else if (this.Dispatcher.HasShutdownStarted == false)
				this.Dispatcher.BeginInvoke(new Action(this.Dispose));
		}

		/// <summary>
		/// Back, forward, address-box and other logs all record the action name, the page title,
		/// and either the address or the typed text.
		/// </summary>
		private void OutLogSheetBrowseBack(WebBrowserEx wb)
		{
			//Log
			OperationLogger.Out(OperationLogger.Category.Sheet,
					"BrowseBack",
					"",
					wb.DocumentTitle,
					wb.Url.AbsoluteUri);
		}

		private void OutLogSheetBrowseFront(WebBrowserEx wb)
		{
			//Log
			OperationLogger.Out(OperationLogger.Category.Sheet,
					"BrowseFront",
					"",
					wb.DocumentTitle,
					wb.Url.AbsoluteUri);
		}

		private void OutLogSheetBrowseUrl(WebBrowserEx wb)
		{
			//Log
			OperationLogger.Out(OperationLogger.Category.Sheet,
					"UrlArea",
					"",
					wb.DocumentTitle,
					this.uriText.Text);
		}

		private void OutLogSheetBrowseSearch(WebBrowserEx wb)
		{
			//Log
			OperationLogger.Out(OperationLogger.Category.Sheet,
					"Search",
					"",
					wb.DocumentTitle,
					this.uriText.Text);
		}

		private void OutLogSheetBrowseCapture(WebBrowserEx wb, string savePath)
		{
			//Log
			OperationLogger.Out(OperationLogger.Category.Sheet,
					"CaptureBrowser",
					"",
					wb.DocumentTitle,
					System.IO.Path.GetFileName(savePath));
		}


		void uriText_KeyDown(object sender, KeyEventArgs e)
		{
			// Enter in the address box behaves like the go button, with the same manipulation and
			// animation checks.
			if (e.Key == Key.Return)
			{
				GoButton_Click(null, null);
			}
		}

		/// <summary>
		/// 枠線アニメ中はボタンを効かないようにしている
		/// </summary>
		/// <returns></returns>
		private bool IsBorderAnimating()
		{
			// A sheet that isn't in a WorkAreaViewItem never counts as animating.
			var wvi = this.Parent as WorkAreaViewItem;
			if ((wvi != null) && (wvi.IsBorderAnimating == true))
				return true;

			return false;
		}

		/// <summary>
		///  ブラウザシートの上部のボタンのレイアウトを変更するのに使用する
		/// </summary>
		/// <param name="rightMargin"></param>
		public void SetTopMenuRightMargin(double rightMargin)
		{
			// Widens the empty column beside the title so the title leaves room for menus placed
			// over the top-right corner.
			this.rightTopMenuMarginColumn.Width = new GridLength(rightMargin);
		}

		/// <summary>
		/// 指定された辺にマージンを設ける
		/// ブラウザシートはレイアウトが複雑なので配置が必ず思い通りになるわけではない
		/// </summary>
		/// <param name="marginPosition"></param>
		/// <param name="marginValue"></param>
		public void SetMarginForMenu(Dock marginPosition, double marginValue)
		{
			//一旦全部0に初期化しておく
			this.topMarginRow.Height = zeroGrid;
			this.bottomMarginRow.Height = zeroGrid;
			this.LeftMarginColumn.Width = zeroGrid;
			this.rightMarginColumn.Width = zeroGrid;

			// Only one side has a margin at a time: all four were reset to zero above. For example
			// Dock.Left with 40 gives a 40-pixel left column, and the content fills the rest.
			var mergin = new GridLength(marginValue);
			switch (marginPosition)
			{
				case Dock.Left:
					this.LeftMarginColumn.Width = mergin;
					break;
				case Dock.Top:
					this.topMarginRow.Height = mergin;
					break;
				case Dock.Right:
					this.rightMarginColumn.Width = mergin;
					break;
				case Dock.Bottom:
					this.bottomMarginRow.Height = mergin;
					break;
				// Dock has only four named values, so this branch runs only for other values cast
				// to Dock. It resets the content cell to fill all the space.
				default:
					//コンテンツ部分を1*で初期化する
					this.contentRow.Height = starGrid;
					this.contentColumn.Width = starGrid;
					break;
			}
			// The layout is updated at once so the hosted browser takes its new size before the
			// next capture or draw.
			this.gridContents.UpdateLayout();
		}
	}
}
