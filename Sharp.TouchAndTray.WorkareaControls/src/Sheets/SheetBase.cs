/*
 * Provides the common base for work-area sheets. It is a WPF user control that combines a title
 * bar, colour label and handwriting canvas, each optional and supplied by derived classes, with
 * shared behaviour for per-document attributes, zooming and panning of the contents, capture and
 * save state. A sheet is bound to a WorkAreaViewItem. On Loaded it gets an identity
 * scale/translate transform on its contents and reloads the custom attributes keyed by Path. A
 * single static slot lets only one sheet zoom or pan by touch at a time. Save XML passes through
 * SeiarizeableSaveInfo, which converts sizes using the display ratio.
 */
using Sharp.TouchAndTray.General;
using Sharp.TouchAndTray.WorkareaControls.Decoration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Xml.Serialization;
using Sharp.TouchAndTray.ContentsControl;
using Logger = Sharp.TouchAndTray.General.Logger;

namespace Sharp.TouchAndTray.WorkareaControls.Sheets
{
    public abstract class SheetBase : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Static, so one value applies to every sheet. DrawStandardFilledBorders and
        /// DrawStandardBorders use it as the width of the border drawn around the render area.
        /// </summary>
        public static double ShadowEffectSize
        {
            get
            {
                return _shadowEffectSize;
            }
            set
            {
                _shadowEffectSize = value;
            }
        }

        /// <summary>
        /// Forwards to the static HandWriteCanvas.MarkerAlpha, so a change applies to every canvas
        /// that reads that value, not to this sheet alone.
        /// </summary>
        public static byte MarkerAlpah
        {
            get
            {
                return HandWriteCanvas.MarkerAlpha;
            }
            set
            {
                HandWriteCanvas.MarkerAlpha = value;
            }
        }

        private static double _shadowEffectSize = 2.0;
        /// <summary>
        /// Key under which UnLoad stores 0 through UpdateCustomAttribute, so the stored
        /// transparency value is reset each time a sheet unloads.
        /// </summary>
        public static string SheetTransparencySliderValueString = "TransVal";

        /// <summary>
        /// Each event starts with an empty delegate, so raising it needs no null check even when
        /// nothing has subscribed.
        /// </summary>
        public event EventHandler<EventArgs> OnUnloaded = delegate { };
        public event EventHandler<EventArgs> OnCloseButtonClick = delegate { };
        public event EventHandler<OnTwoFingerSideFlickEventArgs> OnTwoFingerSideFlick = delegate { };
        public event RoutedEventHandler SheetLoaded = delegate { };
        public event EventHandler<ColorMarkerClickEventArgs> ColorMarkerClick = delegate { };
        public event EventHandler<OnCaptureAnimationCompletedEventArgs> OnCaptureAnimationCompleted = delegate { };
        public event EventHandler<OnAppLinkStateChangedEventArgs> OnAppLinkStateChanged = delegate { };

        private bool _isPrintable = true;
        // 手書き可
        private bool _canHandWrite = true;
        /// <summary>
        /// Default status bar colour. StatusBarColor falls back to it when no title exists, and
        /// StringToColor uses its colour when conversion returns null.
        /// </summary>
        private static Brush titleColor1 = new SolidColorBrush(Color.FromArgb(255, 125, 125, 125));
        private static double _colorSelectorHeight = 108;
        private static Thickness _colorSelectorMargin = new Thickness(0, -113, 0, 0);
        private static double _tTitleFontSize = 16;

        private string _path;

        private bool _isLayoutAlignMode;
        private bool _isContentsMode;
        /// <summary>
        /// Gesture chosen for the current manipulation. It stays None until the touch judgement
        /// picks one in SheetBase_ManipulationDelta and returns to None in ManipulationEnd, so a
        /// gesture cannot change mid-manipulation.
        /// </summary>
        protected WorkAreaViewItem.TouchOperation CurrentTouchOperation = WorkAreaViewItem.TouchOperation.None;

        /// <summary>
        /// Shared by all sheets and used as the border brush whenever a sheet has no colour label,
        /// that is when labelBrush is null.
        /// </summary>
        internal static SolidColorBrush _dropShadowEffectBrush = new SolidColorBrush(Color.FromRgb(74, 74, 74)) { Opacity = 1.0 };

        /// <summary>
        /// Frozen brush built from the colour label when its alpha is non-zero. Null means no
        /// label, and border drawing then uses _dropShadowEffectBrush.
        /// </summary>
        private SolidColorBrush labelBrush;
        /// <summary>
        /// Per-sheet copy of the document's custom attributes, replaced by LoadAdditionalAttributes
        /// on Loaded. Reads use only this dictionary, while UpdateCustomAttribute also writes
        /// through ContentsManager.
        /// </summary>
        private Dictionary<string, string> customAttributes = new Dictionary<string, string>();

        private bool _isAppLinked = false;

        /// <summary>
        /// The canvas, title and marker accessors may return null. Every shared method here checks
        /// them before use, so a derived sheet without handwriting or a title still works.
        /// </summary>
        internal abstract HandWriteCanvas HWCanvas { get; }
        internal abstract SheetTitle SheetTitleObj { get; }
        private ScaleTransform _scaleTransform;
        private TranslateTransform _translateTransform;
        private TransformGroup _transformGroup;

        /// <summary>
        /// Holds the capture taken when the capture animation starts, until CaptureAnime_Completed
        /// hands it to subscribers and clears it.
        /// </summary>
        private BitmapImage _captureImage;

        /// <summary>
        /// Remembers the marker's visibility while the capture animation hides it, so a collapsed
        /// marker is not made visible when the animation ends.
        /// </summary>
        private Visibility ColorMarkerObjVisibility = Visibility.Collapsed;

        /// <summary>
        /// Derived classes fill in their type-specific save data. GetSaveXml then adds the shared
        /// zoom, pan and contents-mode state before serializing.
        /// </summary>
        protected abstract SeiarizeableSaveInfo GetSeiarizeableSaveInfo();

        public abstract void Load();

        /// <summary>
        /// Supplies the element to render and the size to clip it to. GetCapture treats a null
        /// element or a zero width or height as failure.
        /// </summary>
        internal abstract void GetCaptureBaseElement(out FrameworkElement element, out Size clipSize);

        protected abstract ColorMarker ColorMarkerObj { get; }

        public bool IsLayoutMAlignMode
        {
            get
            {
                return _isLayoutAlignMode;
            }
            set
            {
                _isLayoutAlignMode = value;
            }
        }

        /// <summary>
        /// Static, so it switches every sheet at once. In this mode a mouse press or a finger touch
        /// pauses inking, so only the pen draws; see OnPreviewMouseDown and OnPreviewStylusDown.
        /// </summary>
        public static bool IsDigitizerPenMode
        {
            get;
            set;
        }

        /// <summary>
        /// IsMovable starts true, so a new sheet behaves as in view mode. With the check enabled, a
        /// non-null message from PlatformUtility.MemCheck aborts construction with
        /// LowMemoryException before any handler is attached. Passing false skips the check.
        /// </summary>
        public SheetBase(bool isLowMemoryCheck = true)
        {
            IsMovable = true;
            if (isLowMemoryCheck)
            {
                string errorMessage = PlatformUtility.MemCheck(112);
                if (errorMessage != null)
                {
                    throw new LowMemoryException(errorMessage);
                }
            }

            this.Loaded += SheetBase_Loaded;
            this.Initialized += SheetBase_Initialized;
            this.SizeChanged += SheetBase_SizeChanged;
        }

        /// <summary>
        /// When the contents are panned, a resize can leave the old translation outside the newly
        /// allowed range. Re-clamping with a zero offset pulls it back, using the viewbox's scale
        /// because no scale is passed.
        /// </summary>
        private void SheetBase_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_translateTransform != null)
            {
                if (_translateTransform.X != 0 || _translateTransform.Y != 0)
                {
                    CalculateMovingArea(new Point(), null);
                }
            }
        }

        /// <summary>
        /// The title's close button, its colour icon and the colour marker are wired here; the icon
        /// and the marker share ColorMaker_Click. The static transparency colour and threshold are
        /// copied into this sheet's canvas at this point, so later changes to them do not reach it
        /// through this code.
        /// </summary>
        private void SheetBase_Initialized(object sender, EventArgs e)
        {
            if (SheetTitleObj != null)
            {
                SheetTitleObj.closeButton.Click += closeButton_Click;
                // The title's colour icon opens the colour choice as the marker does.
                SheetTitleObj.colorIcon.Click += ColorMaker_Click;
                SheetTitleObj.OnTitleColorChange += SheetTitle_OnTitleColorChange;
            }

            if (ColorMarkerObj != null)
            {
                ColorMarkerObj.Click += ColorMaker_Click;
            }

            if (HWCanvas != null)
            {
                HWCanvas.HWCanvasTransparencyColor = HWCanvasTransparencyColor;
                HWCanvas.HWCanvasTransparencyThresholdValue = HWCanvasTransparencyThresholdValue;
            }
        }

        private void SheetTitle_OnTitleColorChange(object sender, SheetTitle.TitleColorChangeEventArgs e)
        {

        }



        /// <summary>
        /// Persists the marker's fill colour under the current Path. A failure is logged and
        /// swallowed, so a colour change never throws to the caller.
        /// </summary>
        private void SaveTitleColor()
        {
            try
            {
                if (ColorMarkerObj != null)
                {
                    ContentsManager.SetTitleColor(Path, ColorMarkerObj.FillColor);
                }
            }
            catch (Exception e)
            {
                Logger.Exception(e);
            }
        }

        /// <summary>
        /// Detaches the click handler as well as collapsing the marker, so the marker stops opening
        /// the colour choice. LoadTitleColor and ColorMaker can still make it visible again, but
        /// not clickable.
        /// </summary>
        public void HideColorMarker()
        {
            if (ColorMarkerObj != null)
            {
                ColorMarkerObj.Click -= ColorMaker_Click;
                ColorMarkerObj.Visibility = Visibility.Collapsed;
            }
        }

        public event EventHandler<EventArgs> ContentLoaded = delegate { };

        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseDown(e);

            if (HWCanvas != null &&
                HWCanvas.EditingMode == InkCanvasEditingMode.Ink)
            {
                // マーカーツール(bu= 4)で作画中の場合にカードスタックの操作が優先できるように
                // カードを最前面のカードに切り替える
                WorkAreaViewItem parentWorkAreaViewItem = Parent as WorkAreaViewItem;
                if (parentWorkAreaViewItem != null)
                {
                    ScatterView parentScatterView = parentWorkAreaViewItem.Parent as ScatterView;
                    if (parentScatterView != null)
                    {
                        parentScatterView.ZIndexChange(parentWorkAreaViewItem);
                    }
                }
            }

            // A mouse press, one with no stylus device, in digitizer pen mode suspends inking so
            // the mouse does not draw. The saved mode is restored by HWCanvasEditingModeResume on
            // the parent item's left-button-up.
            if (e.StylusDevice == null &&
                IsDigitizerPenMode)
            {
                if (HWCanvas != null &&
                    HWCanvas.EditingMode != InkCanvasEditingMode.None)
                {
                    HWCanvasEditingModeSuspend();
                }
            }
        }

        /// <summary>
        /// Reads the stored label colour for Path; any lookup exception is swallowed and treated as
        /// no colour. Alpha 0 means no label: the marker is hidden and labelBrush cleared. A stored
        /// opaque colour shows the marker and turns the border that colour.
        /// </summary>
        protected void LoadTitleColor()
        {
            if (ColorMarkerObj == null) return;

            Color? color = null;
            try
            {
                color = Sharp.TouchAndTray.ContentsControl.ContentsManager.GetTitleColor(this.Path);
            }
            catch { }
            if (color != null)
            {
                ColorMarkerObj.FillColor = color.Value;
                if (color.Value.A != 0)
                {
                    labelBrush = new SolidColorBrush(color.Value) { Opacity = 1.0 };
                    labelBrush.Freeze();
                    ColorMarkerObj.Visibility = Visibility.Visible;
                }
                else
                {
                    ColorMarkerObj.Visibility = Visibility.Collapsed;
                    labelBrush = null;
                }
            }
            else
            {
                if (ColorMarkerObj != null)
                {
                    ColorMarkerObj.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Replaces the whole attribute dictionary from ContentsManager and substitutes an empty
        /// one for null, so later reads never meet a null map. If a "SheetFrame" attribute exists,
        /// its value goes to SheetBorderBase.LoadSheetFrame. Any exception is logged. If the lookup
        /// itself fails, the previous dictionary is kept.
        /// </summary>
        protected void LoadAdditionalAttributes()
        {
            try
            {
                customAttributes = ContentsManager.GetCustomAttributes(Path);
                if (customAttributes == null) customAttributes = new Dictionary<string, string>();
                string border = GetCustomAttribute(SheetCustomAttributes.Frame);
                if (border != null)
                {
                    SheetBorderBase.LoadSheetFrame(this, border);
                }
            }
            catch (Exception e)
            {
                Logger.Exception(e);
            }
        }

        /// <summary>
        /// カスタム属性を読み込みます
        /// </summary>
        /// <param name="attributeType">属性タイプ</param>
        /// <param name="defaultValue">属性が見つからなかったときに設定する値</param>
        /// <returns></returns>
        public T GetCustomAttribute<T>(string attributeType, T defaultValue = default(T)) where T : struct
        {
            string value;
            // The stored text is converted with Convert.ChangeType, so for T double the text "0"
            // gives 0.0. Text that cannot be converted throws rather than falling back to
            // defaultValue.
            if ((value = GetCustomAttribute(attributeType)) != null)
            {
                defaultValue = (T)Convert.ChangeType(value, typeof(T));
            }
            return defaultValue;
        }

        /// <summary>
        /// カスタム属性を読み込みます
        /// </summary>
        /// <param name="attributeType">属性タイプ</param>
        /// <param name="defaultValue">属性が見つからなかったときに設定する値</param>
        /// <returns></returns>
        public string GetCustomAttribute(string attributeType, string defaultValue = null)
        {
            // A missing key returns defaultValue. A key stored with a null value returns null, not
            // the default.
            if (customAttributes.ContainsKey(attributeType))
            {
                return customAttributes[attributeType];
            }
            return defaultValue;
        }

        /// <summary>
        /// カスタム属性を書き込みます
        /// </summary>
        /// <param name="attributeType">属性タイプ</param>
        /// <param name="attributeValue">属性内容</param>
        /// <param name="documentLoading">ドキュメント読み込み時はTrue(ファイルに書き込まれない)</param>
        public void UpdateCustomAttribute<T>(string attributeType, T attributeValue, bool documentLoading = false) where T : struct
        {
            // The value is stored as its ToString text, so GetCustomAttribute<T> must be able to
            // convert that text back to T.
            string strAttributeValue = attributeValue.ToString();
            UpdateCustomAttribute(attributeType, strAttributeValue, documentLoading);
        }

        /// <summary>
        /// カスタム属性を書き込みます
        /// </summary>
        /// <param name="attributeType">属性タイプ</param>
        /// <param name="attributeValue">属性内容</param>
        /// <param name="documentLoading">ドキュメント読み込み時はTrue(ファイルに書き込まれない)</param>
        public void UpdateCustomAttribute(string attributeType, string attributeValue, bool documentLoading = false)
        {
            // A new key is added and written to ContentsManager unless documentLoading is true. An
            // existing key is written only when its text differs, and then always, whatever
            // documentLoading says. An unchanged value causes no write at all.
            if (!customAttributes.ContainsKey(attributeType))
            {
                customAttributes.Add(attributeType, attributeValue);
                if (!documentLoading)
                {
                    ContentsManager.SetCustomAttribute(Path, attributeType, attributeValue);
                }
            }
            else if (string.Compare(customAttributes[attributeType], attributeValue) != 0)
            {
                customAttributes[attributeType] = attributeValue;
                ContentsManager.SetCustomAttribute(Path, attributeType, attributeValue);
            }
        }

        public bool CloseButtonIsVisible
        {
            get
            {
                // Reports false when the sheet has no title.
                return SheetTitleObj != null && SheetTitleObj.CloseButtonIsVisible;
            }
            set
            {
                if (SheetTitleObj != null)
                {
                    SheetTitleObj.CloseButtonIsVisible = value;
                }
            }
        }

        public virtual bool IsPrintable
        {
            get
            {
                return _isPrintable;
            }
            internal set
            {
                _isPrintable = value;
                if (SheetTitleObj != null)
                {
                    SheetTitleObj.IsPrintable = value;
                }
            }
        }

        public virtual bool CanHandWrite
        {
            get
            {
                return _canHandWrite;
            }
            set
            {
                // Turning handwriting off also forces view mode, so the canvas stops inking and
                // the sheet becomes movable again.
                _canHandWrite = value;
                if (SheetTitleObj != null)
                {
                    SheetTitleObj.CanHandWrite = value;
                }
                if (!value)
                {
                    SetViewMode();
                }
            }
        }

        public virtual bool IsContentLoaded()
        {
            return false;
        }

        /// <summary>
        /// Setting Path refreshes everything keyed by it. The title shows only the file-name part,
        /// so a path ending in "memo.txt" shows "memo.txt". The label colour is reloaded, and the
        /// canvas's original size is taken from the ink data when its width is non-zero.
        /// </summary>
        public virtual string Path
        {
            get
            {
                return _path;
            }
            set
            {
                _path = value;
                if (SheetTitleObj != null)
                {
                    SheetTitleObj.Text = System.IO.Path.GetFileName(_path);
                    SheetTitleObj.Path = _path;
                }
                LoadTitleColor();
                if (HWCanvas != null)
                {
                    Size wd = IsfContentsHelper.GetIsfCanvasSize(this._path);
                    if (wd.Width != 0)
                    {
                        HWCanvas.OriginalCanvasSize = wd;
                    }
                }
            }
        }

        /// <summary>
        /// Size treated as 100% display. ToInitialSize resizes to it, and ResetSizeAndPosition
        /// falls back to Width and Height for a dimension that is zero or negative.
        /// </summary>
        protected Size InitialSize { get; set; }

        private void closeButton_Click(object sender, RoutedEventArgs e)
        {
            OnCloseButtonClick(this, new EventArgs());
        }

        public static double TitleFontSize
        {
            get
            {
                return _tTitleFontSize;
            }
            set
            {
                _tTitleFontSize = value;
            }
        }

        public static Brush TitleColor1
        {
            get
            {
                return titleColor1;
            }
            set
            {
                titleColor1 = value;
            }
        }

        /// <summary>
        /// This and the other width and height properties forward to static members of SheetTitle,
        /// so like the other static settings here they apply to all sheets at once.
        /// </summary>
        public static double ColorSelectIconWidth
        {
            get
            {
                return SheetTitle.ColorSelectIconWidth;
            }
            set
            {
                SheetTitle.ColorSelectIconWidth = value;
            }
        }

        public static double ColorSelectorHeight
        {
            get
            {
                return _colorSelectorHeight;
            }
            set
            {
                _colorSelectorHeight = value;
            }
        }

        public static Thickness ColorSelectorMargin
        {
            get
            {
                return _colorSelectorMargin;
            }
            set
            {
                _colorSelectorMargin = value;
            }
        }

        public static double StatusIconWidth
        {
            get
            {
                return SheetTitle.StatusIconWidth;
            }
            set
            {
                SheetTitle.StatusIconWidth = value;
            }
        }

        public static double StatusBarHeight
        {
            get
            {
                return SheetTitle.TitleHeight;
            }
            set
            {
                SheetTitle.TitleHeight = value;
            }
        }

        public static Size DispMinSize { get; set; }

        /// <summary>
        /// Returns the title's brush colour when a title exists and the static default otherwise.
        /// Either brush must be a SolidColorBrush for this to yield a colour.
        /// </summary>
        public Color StatusBarColor
        {
            get
            {
                SolidColorBrush titleColorBrush = titleColor1 as SolidColorBrush;
                if (SheetTitleObj != null)
                {
                    titleColorBrush = SheetTitleObj.TitleColor as SolidColorBrush;
                }
                return titleColorBrush.Color;
            }
        }

        public string StatusBarText
        {
            get
            {
                if (SheetTitleObj != null)
                {
                    return SheetTitleObj.Text;
                }
                return null;
            }
        }

        /// <summary>
        /// The setter mirrors LoadTitleColor but also persists the colour through SaveTitleColor.
        /// It invalidates the visual so OnRender redraws the border with the new label brush.
        /// Without a marker object the value is ignored, and the getter returns Transparent.
        /// </summary>
        public Color ColorMaker
        {
            get
            {
                return ColorMarkerObj == null ? Colors.Transparent : ColorMarkerObj.FillColor;
            }
            set
            {
                if (ColorMarkerObj != null)
                {
                    ColorMarkerObj.FillColor = value;

                    if (value.A != 0)
                    {
                        labelBrush = new SolidColorBrush(value) { Opacity = 1.0 };
                        labelBrush.Freeze();
                        ColorMarkerObj.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        labelBrush = null;
                        ColorMarkerObj.Visibility = Visibility.Collapsed;
                    }
                    if (this.IsLoaded)
                    {
                        this.InvalidateVisual();
                    }
                    SaveTitleColor();
                }
            }
        }

        /// <summary>
        /// An existing transform group is kept, so one set before loading, for instance from saved
        /// scale and translation, is not replaced by the identity transform. Attributes are loaded
        /// before SheetLoaded fires, so its handlers can read them.
        /// </summary>
        private void SheetBase_Loaded(object sender, RoutedEventArgs e)
        {
            if (_transformGroup == null)
            {
                SetTransformGroup(new Point(1, 1), new Point(0, 0));
            }
            this.InvalidateVisual();

            LoadAdditionalAttributes();
            SheetLoaded(this, new RoutedEventArgs());
        }

        /// <summary>
        /// 画面の傾き、移動のTransformGroupを設定する
        /// </summary>
        /// <param name="scale"></param>
        /// <param name="translate"></param>
        protected void SetTransformGroup(Point scale, Point translate)
        {
            // Scaling is centred on the middle of the contents and applied before the translation,
            // so the pan is measured in the parent's units and the zoom does not scale it. Without
            // contents parts nothing is set, _transformGroup stays null, and the manipulation
            // handlers ignore input.
            FrameworkElement parts = GetContentsParts();
            if (parts != null)
            {
                _transformGroup = new TransformGroup();
                _scaleTransform = new ScaleTransform(1, 1);
                _scaleTransform.CenterX = (parts.Width * 0.5);
                _scaleTransform.CenterY = (parts.Height * 0.5);
                _scaleTransform.ScaleX *= scale.X;
                _scaleTransform.ScaleY *= scale.Y;
                _translateTransform = new System.Windows.Media.TranslateTransform(translate.X, translate.Y);

                _transformGroup.Children.Add(_scaleTransform);
                _transformGroup.Children.Add(_translateTransform);
                parts.RenderTransform = _transformGroup;
            }
        }

        /// <summary>
        /// Gives identity values, scale 1 and translation 0, for whichever transform has not been
        /// created.
        /// </summary>
        protected void GetTransformGroup(out Point scale, out Point translate)
        {
            scale = new Point(1, 1);
            translate = new Point(0, 0);
            if (_scaleTransform != null)
            {
                scale.X = _scaleTransform.ScaleX;
                scale.Y = _scaleTransform.ScaleY;
            }
            if (_translateTransform != null)
            {
                translate.X = _translateTransform.X;
                translate.Y = _translateTransform.Y;
            }
        }

        /// <summary>
        /// Ignored while any sheet is being manipulated. Otherwise the sheet is brought to the
        /// front and ColorMarkerClick is raised with the clicked element, so a handler can place
        /// its colour picker next to the title icon or the marker.
        /// </summary>
        private void ColorMaker_Click(object sender, RoutedEventArgs e)
        {
            if (DuringManipulation) return;
            ZIndexChange();
            ColorMarkerClickEventArgs ea = new ColorMarkerClickEventArgs();
            ea.PlacementTarget = sender as FrameworkElement;
            ColorMarkerClick(this, ea);
        }

        public bool IsAppLinked
        {
            get
            {
                return _isAppLinked;
            }
            set
            {
                // Setting true saves the ink first, even when the value was already true.
                // AppLinkStateChange runs on every set, while OnAppLinkStateChanged fires only
                // when the value actually changes.
                bool oldValue = _isAppLinked;
                bool newValue = value;

                if (newValue == true)
                {
                    SaveIsf();
                }

                _isAppLinked = value;
                AppLinkStateChange(newValue, oldValue);

                if (newValue != oldValue)
                {
                    var ea = new OnAppLinkStateChangedEventArgs()
                    {
                        NewValue = newValue,
                        OldValue = oldValue,
                    };
                    OnAppLinkStateChanged(this, ea);
                }
            }
        }

        protected virtual void AppLinkStateChange(bool newValue, bool oldValue)
        {
        }

        /// <summary>
        /// Reads _scaleTransform directly, so it is valid only after SetTransformGroup has created
        /// it.
        /// </summary>
        protected Point ContentsScale
        {
            get
            {
                return new Point(this._scaleTransform.ScaleX, this._scaleTransform.ScaleY);
            }
        }



        protected virtual FrameworkElement GetContentsParts()
        {
            return null;
        }

        internal virtual Viewbox GetViewBoxParts()
        {
            return null;
        }

        /// <summary>
        /// Defaults to the sheet's own Width and Height. CalculateMovingArea uses it as the visible
        /// area that the zoomed contents must cover.
        /// </summary>
        protected virtual Size GetScrollSize()
        {
            return new Size(this.Width, this.Height);
        }

        /// <summary>
        /// マニュピレーション操作中
        /// </summary>
        public static bool DuringManipulation
        {
            get
            {
                lock (_duringManipulationSheetLock)
                {
                    return _duringManipulationSheet != null;
                }
            }
        }

        /// <summary>
        /// マニュピレーション操作中のシート
        /// </summary>
        static private SheetBase DuringManipulationSheet
        {
            get
            {
                lock (_duringManipulationSheetLock)
                {
                    return _duringManipulationSheet;
                }
            }
            set
            {
                lock (_duringManipulationSheetLock)
                {
                    _duringManipulationSheet = value;
                }
            }
        }

        /// <summary>
        /// One slot for the whole process. A sheet claims it in SheetBase_ManipulationStarting, and
        /// only the owner's Delta and Completed handlers act, so two sheets cannot zoom or pan at
        /// once. Every read and write goes through the lock.
        /// </summary>
        static SheetBase _duringManipulationSheet = null;
        static object _duringManipulationSheetLock = new object();

        /// <summary>
        /// DuringManipulationSheetを強制的にリセットする
        /// ManipulationStartingイベントが発生しない状態の回避策のため追加
        /// </summary>
        public static void DuringManipulationSheetReset()
        {
            // The current owner is finished through ManipulationEnd, which clamps its zoom and
            // clears its gesture, before the slot is emptied.
            if (DuringManipulationSheet != null)
            {
                DuringManipulationSheet.ManipulationEnd();
            }
            DuringManipulationSheet = null;
        }

        /// <summary>
        /// A sheet claims the manipulation only when all of these hold: it is in contents mode, it
        /// has a transform group, its canvas is not inking, no other sheet owns the slot, and the
        /// parent item is not drag-scaling. Marking the event handled stops it from bubbling to
        /// ancestors such as the parent item.
        /// </summary>
        protected virtual void SheetBase_ManipulationStarting(object sender, ManipulationStartingEventArgs e)
        {
            if (!IsContentsMode)
            {
                return;
            }
            if (this._transformGroup == null)
            {
                return;
            }
            if (this.HWCanvas != null)
            {
                if (this.HWCanvas.EditingMode != InkCanvasEditingMode.None)
                {
                    return;
                }
            }
            if (DuringManipulationSheet != null)
            {
                return;
            }

            WorkAreaViewItem ownerWorkAreaViewItem = this.Parent as WorkAreaViewItem;
            if (ownerWorkAreaViewItem != null && ownerWorkAreaViewItem.IsDragScaleOperating)
            {
                return;
            }
            e.Handled = true;
            DuringManipulationSheet = this;
        }

        /// <summary>
        /// Only the owning sheet finishes the manipulation. The same gates apply as when starting,
        /// apart from the inking check.
        /// </summary>
        protected virtual void SheetBase_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            if (!IsContentsMode)
            {
                return;
            }
            if (this.Equals(DuringManipulationSheet) == false)
            {
                return;
            }
            if (this._transformGroup == null)
            {
                return;
            }

            WorkAreaViewItem ownerWorkAreaViewItem = this.Parent as WorkAreaViewItem;
            if (ownerWorkAreaViewItem != null && ownerWorkAreaViewItem.IsDragScaleOperating)
            {
                return;
            }

            ManipulationEnd();
            {
                OutLogWorkareaSheetContents(this, CurrentTouchOperation, "End", "Touch");
            }
            e.Handled = true;
        }

        /// <summary>
        /// After a scale or rotate gesture, the zoom is kept between 1 and 2. Above 2, for example
        /// 2.5, both axes drop to 2 and the pan is kept. Below 1, for example 0.8, both return to 1
        /// and the pan is reset. In between, the zoom stays but the pan is reset to 0. A move
        /// gesture leaves both as they are. The judgement, the static slot and the gesture are then
        /// cleared.
        /// </summary>
        private void ManipulationEnd()
        {
            if (CurrentTouchOperation == WorkAreaViewItem.TouchOperation.Rotate ||
                CurrentTouchOperation == WorkAreaViewItem.TouchOperation.Scale)
            {

                if (this._scaleTransform.ScaleX > 2.0)
                {
                    this._scaleTransform.ScaleX = this._scaleTransform.ScaleY = 2.0;
                }
                else if (this._scaleTransform.ScaleX < 1.0)
                {
                    this._scaleTransform.ScaleX = this._scaleTransform.ScaleY = 1.0;
                    this._translateTransform.X = this._translateTransform.Y = 0.0;
                }
                else
                {
                    this._translateTransform.X = this._translateTransform.Y = 0.0;
                }
            }
            {
                OutLogWorkareaSheetContents(this, CurrentTouchOperation, "End", "Touch");
            }

            _touchJudgement.Reset();
            DuringManipulationSheet = null;
            CurrentTouchOperation = WorkAreaViewItem.TouchOperation.None;
        }

        /// <summary>
        /// 移動範囲を計算して_translateTransform.X, _translateTransform.Yにoffsetを補正してセット
        /// </summary>
        /// <param name="offset"></param>
        /// <param name="scale">外側のスケール</param>
        private void CalculateMovingArea(Point offset, ScaleTransform scale = null)
        {
            // The allowed pan keeps the zoomed contents covering the visible area; maxOffset is
            // the lower bound and minOffset the upper. Example: contents and scroll size 100 by
            // 100, viewbox scale 1, zoom 2. The zoomed area is 200, so maxOffset starts at 100 -
            // 200 = -100. Adding the centre shift (200 - 100) / 2 = 50 gives a range from -50 to
            // 50.
            Point minOffset;
            Point maxOffset;

            // Without a given scale, the viewbox's first visual child supplies it. This needs
            // GetViewBoxParts to return a Viewbox whose child carries a ScaleTransform.
            if (scale == null)
            {
                ContainerVisual vi = VisualTreeHelper.GetChild(this.GetViewBoxParts(), 0) as ContainerVisual;
                scale = vi.Transform as ScaleTransform;
            }

            FrameworkElement contentsRegion = this.GetContentsParts();
            if (contentsRegion == null)
            {
                return;
            }
            Size selfSize = this.GetScrollSize();

            Rect originalArea = new Rect(0, 0, contentsRegion.Width, contentsRegion.Height);
            originalArea.Scale(scale.ScaleX * _scaleTransform.ScaleX, scale.ScaleY * _scaleTransform.ScaleY);
            maxOffset = new Point(selfSize.Width - originalArea.Width, selfSize.Height - originalArea.Height);
            maxOffset.X /= scale.ScaleX;
            maxOffset.Y /= scale.ScaleY;
            minOffset = new Point(0, 0);

            Rect rc = new Rect(0, 0, contentsRegion.Width, contentsRegion.Height);
            rc.Scale(scale.ScaleX, scale.ScaleY);
            Rect rc2 = new Rect(rc.TopLeft, rc.BottomRight);
            rc2.Scale(_scaleTransform.ScaleX, _scaleTransform.ScaleY);
            double centerDiffY = (rc2.Height - rc.Height) / 2.0 / scale.ScaleY;
            minOffset.Y = centerDiffY;
            maxOffset.Y += centerDiffY;
            double centerDiffX = (rc2.Width - rc.Width) / 2.0 / scale.ScaleX;
            minOffset.X = centerDiffX;
            maxOffset.X += centerDiffX;

            // Each axis checks the current value plus the offset against both bounds and snaps to
            // a bound it crosses; otherwise the offset is added. Continuing the example, an X of
            // 40 with an offset of 20 would reach 60, so X is set to 50.
            if (_translateTransform.X + offset.X < maxOffset.X)
            {
                _translateTransform.X = maxOffset.X;
            }
            else if (_translateTransform.X + offset.X > minOffset.X)
            {
                _translateTransform.X = minOffset.X;
            }
            else
            {
                _translateTransform.X += offset.X;
            }
            if (_translateTransform.Y + offset.Y < maxOffset.Y)
            {
                _translateTransform.Y = maxOffset.Y;
            }
            else if (_translateTransform.Y + offset.Y > minOffset.Y)
            {
                _translateTransform.Y = minOffset.Y;
            }
            else
            {
                _translateTransform.Y += offset.Y;
            }
        }

        /// <summary>
        /// Acts only for the owning sheet, under the same gates as SheetBase_ManipulationStarting,
        /// and marks the delta handled.
        /// </summary>
        protected virtual void SheetBase_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            if (!IsContentsMode)
            {
                return;
            }
            if (this.Equals(DuringManipulationSheet) == false)
            {
                return;
            }
            if (this._transformGroup == null)
            {
                return;
            }
            if (this.HWCanvas != null)
            {
                if (this.HWCanvas.EditingMode != InkCanvasEditingMode.None)
                {
                    return;
                }
            }

            WorkAreaViewItem ownerWorkAreaViewItem = this.Parent as WorkAreaViewItem;
            if (ownerWorkAreaViewItem != null && ownerWorkAreaViewItem.IsDragScaleOperating)
            {
                return;
            }
            e.Handled = true;

            // 1本指(2本の同時タッチで一方が移動する事で判定で切り替わることを防止)
            if (CurrentTouchOperation == WorkAreaViewItem.TouchOperation.None)
            {
                // The judgement is fed each delta until it first turns from None to a gesture.
                // That gesture is then kept until ManipulationEnd, and its start is logged once.
                WorkAreaViewItem.TouchOperation targetOperation = _touchJudgement.CurrentOperation;
                WorkAreaViewItem.TouchOperation c_operation = _touchJudgement.Judges(e);
                if (targetOperation == WorkAreaViewItem.TouchOperation.None && c_operation != WorkAreaViewItem.TouchOperation.None)
                {
                    CurrentTouchOperation = c_operation;
                    OutLogWorkareaSheetContents(this, c_operation, "Start", "Touch");
                }
            }

            if (CurrentTouchOperation == WorkAreaViewItem.TouchOperation.Scale ||
                CurrentTouchOperation == WorkAreaViewItem.TouchOperation.Rotate)
            {

                // Zoom is uniform: the larger absolute factor of the two axes is applied to both.
                // A delta of 1.1 by 1.05 multiplies the zoom by 1.1. Limits are applied only when
                // the manipulation ends.
                Vector v2 = e.DeltaManipulation.Scale;
                double s = Math.Max(Math.Abs(v2.X), Math.Abs(e.DeltaManipulation.Scale.Y));
                FrameworkElement parts = GetContentsParts();
                if (parts != null)
                {
                    this._scaleTransform.CenterX = parts.Width * 0.5;
                    this._scaleTransform.CenterY = parts.Height * 0.5;
                    this._scaleTransform.ScaleX *= s;
                    this._scaleTransform.ScaleY *= s;
                }
            }
            else if (CurrentTouchOperation == WorkAreaViewItem.TouchOperation.NextPage ||
                     CurrentTouchOperation == WorkAreaViewItem.TouchOperation.PrevPage)
            {
                // A two-finger side flick is reported once and the manipulation is completed at
                // once, so later deltas of the same gesture do not raise the event again.
                OnTwoFingerSideFlickEventArgs ea = new OnTwoFingerSideFlickEventArgs();
                ea.SideFlick = CurrentTouchOperation;
                OnTwoFingerSideFlick(this, ea);
                e.Complete();
            }
            else if (CurrentTouchOperation == WorkAreaViewItem.TouchOperation.Move)
            {
                // The screen translation is divided by the viewbox scale to get contents units.
                // With a viewbox scale of 0.5, a 10-pixel drag pans the contents by 20.
                ContainerVisual vi = VisualTreeHelper.GetChild(this.GetViewBoxParts(), 0) as ContainerVisual;
                ScaleTransform scale = vi.Transform as ScaleTransform;

                Vector v = e.DeltaManipulation.Translation;
                Point offset = new Point(v.X / scale.ScaleX, e.DeltaManipulation.Translation.Y / scale.ScaleY);

                CalculateMovingArea(offset, scale);
            }
        }

        public virtual void ToInitialSize()
        {
            // The resize is passed as the difference from the current size, so InitialSize 800
            // with Width 600 gives 200. The centre is put back except for Browser sheets. The
            // resulting layout is stored on the item, and zoom and pan are reset.
            WorkAreaViewItem wi = Parent as WorkAreaViewItem;
            if (wi != null)
            {
                // initialSize(初期表示サイズ) = 100%表示
                double dWidth = this.InitialSize.Width - this.Width;
                double dHeight = this.InitialSize.Height - this.Height;
                Point center = wi.Center;
                wi.DragResizeCore(dWidth, dHeight, WorkAreaViewItem.BasePos.TopLeft);
                if (!(this is Browser))
                {
                    wi.Center = center;
                }
                wi.LayoutInfo = wi.GetLayout();

                if (_translateTransform != null)
                {
                    _translateTransform.X = _translateTransform.Y = 0;
                }
                if (_scaleTransform != null)
                {
                    _scaleTransform.ScaleX = _scaleTransform.ScaleY = 1;
                }
            }
        }

        public virtual void ToRestorePreviousSize()
        {
            WorkAreaViewItem wi = this.Parent as WorkAreaViewItem;
            if (wi != null)
            {
                // 保存しておいたサイズを取得して、復元する
                string cx = this.GetCustomAttribute("SheetCenterX");
                string cy = this.GetCustomAttribute("SheetCenterY");
                string w = this.GetCustomAttribute("SheetWidth");
                string h = this.GetCustomAttribute("SheetHeight");
                string ag = this.GetCustomAttribute("RotateAngle");

                double centerX = Convert.ToDouble(cx);
                double centerY = Convert.ToDouble(cy);
                double width = Convert.ToDouble(w);
                double height = Convert.ToDouble(h);

                Point center = new Point(centerX, centerY);
                wi.DragResizeCore(width, height, WorkAreaViewItem.BasePos.TopLeft);
                ItemLayoutInfo li = (ItemLayoutInfo)wi.GetLayout();
                li.Center = center;
                li.Orientation = System.Convert.ToDouble(ag);
                li.Size = new Size(width, height);
                wi.SetLayout(li);

                if (_translateTransform != null)
                {
                    _translateTransform.X = _translateTransform.Y = 0;
                }
                if (_scaleTransform != null)
                {
                    _scaleTransform.ScaleX = _scaleTransform.ScaleY = 1;
                }
            }
        }

        /// <summary>
        /// Works like ToRestorePreviousSize but reads the keys with the "WB" suffix and always sets
        /// the orientation to 0.
        /// </summary>
        public virtual void ToRestorePreviousSizeWideBoard()
        {
            WorkAreaViewItem wi = Parent as WorkAreaViewItem;
            if (wi != null)
            {
                string cx = GetCustomAttribute("SheetCenterXWB");
                string cy = GetCustomAttribute("SheetCenterYWB");
                string w = GetCustomAttribute("SheetWidthWB");
                string h = GetCustomAttribute("SheetHeightWB");
                double centerX = Convert.ToDouble(cx);
                double centerY = Convert.ToDouble(cy);
                double width = Convert.ToDouble(w);
                double height = Convert.ToDouble(h);

                Point center = new Point(centerX, centerY);
                wi.DragResizeCore(width, height, WorkAreaViewItem.BasePos.TopLeft);
                ItemLayoutInfo li = (ItemLayoutInfo)wi.GetLayout();
                li.Center = center;
                li.Orientation = 0;
                li.Size = new Size(width, height);
                wi.SetLayout(li);
                if (_translateTransform != null)
                {
                    _translateTransform.X = _translateTransform.Y = 0;
                }
                if (_scaleTransform != null)
                {
                    _scaleTransform.ScaleX = _scaleTransform.ScaleY = 1;
                }
            }
        }

        /// <summary>
        /// Places the item at center with no rotation and at InitialSize, then resets zoom and pan.
        /// A non-positive initial dimension is replaced by the current Width or Height.
        /// </summary>
        public void ResetSizeAndPosition(Point center)
        {
            WorkAreaViewItem wi = this.Parent as WorkAreaViewItem;
            if (wi != null)
            {
                double width = InitialSize.Width;
                double height = InitialSize.Height;
                if (width <= 0) width = this.Width;
                if (height <= 0) height = this.Height;
                ItemLayoutInfo li = (ItemLayoutInfo)wi.GetLayout();
                li.Center = center;
                li.Orientation = 0;
                li.Size = new Size(width, height);
                wi.SetLayout(li);
                if (_translateTransform != null)
                {
                    _translateTransform.X = _translateTransform.Y = 0;
                }
                if (_scaleTransform != null)
                {
                    _scaleTransform.ScaleX = _scaleTransform.ScaleY = 1;
                }
            }

        }

        protected virtual FrameworkElement GetCaptureAnimeRectangle()
        {
            return null;
        }

        /// <summary>
        /// Nothing happens without a capture rectangle. The marker's visibility is saved and the
        /// marker hidden while the rectangle shows. When the "CaptureAnime" storyboard is found,
        /// the capture is taken before the storyboard begins. The sheet is disabled until
        /// CaptureAnime_Completed enables it again.
        /// </summary>
        public virtual void StartCaptureAnimation()
        {
            FrameworkElement element = GetCaptureAnimeRectangle();
            if (element != null)
            {
                if (ColorMarkerObj != null)
                {
                    ColorMarkerObjVisibility = ColorMarkerObj.Visibility;
                    ColorMarkerObj.Visibility = Visibility.Collapsed;
                }
                element.Visibility = Visibility.Visible;
                System.Windows.Media.Animation.Storyboard sb = (System.Windows.Media.Animation.Storyboard)this.TryFindResource("CaptureAnime");
                if (sb != null)
                {
                    _captureImage = GetCapture();
                    sb.Begin(this);
                    this.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Restores what StartCaptureAnimation changed and passes the capture to subscribers; it is
        /// null when GetCapture failed. The field is then cleared so the image is not held by the
        /// sheet.
        /// </summary>
        protected virtual void CaptureAnime_Completed(object sender, EventArgs e)
        {
            FrameworkElement element = GetCaptureAnimeRectangle();
            if (element != null)
            {
                element.Visibility = Visibility.Collapsed;
                this.IsEnabled = true;
            }
            if (ColorMarkerObj != null)
            {
                ColorMarkerObj.Visibility = ColorMarkerObjVisibility;
            }
            OnCaptureAnimationCompletedEventArgs ea = new OnCaptureAnimationCompletedEventArgs();
            ea.CaptureImage = _captureImage;
            OnCaptureAnimationCompleted(this, ea);

            _captureImage = null;
        }

        /// <summary>
        /// The pixel size is the requested size rounded up at 96 DPI, so 100.2 by 50 gives 101 by
        /// 50 pixels. With unTransform, the visual is painted through a VisualBrush into a
        /// rectangle at the origin instead of being rendered directly. A null visual returns null.
        /// </summary>
        public BitmapSource CreateBitmapFromVisual(double width, double height, System.Windows.Media.Visual visual, bool unTransform)
        {
            if (visual == null)
            {
                return null;
            }
            RenderTargetBitmap rtb = new RenderTargetBitmap(
                (int)Math.Ceiling(width),
                (int)Math.Ceiling(height),
                96, 96,
                PixelFormats.Pbgra32);
            if (unTransform)
            {
                DrawingVisual drawingvisual = new DrawingVisual();
                using (DrawingContext dc = drawingvisual.RenderOpen())
                {
                    VisualBrush vb = new VisualBrush(visual);
                    dc.DrawRectangle(vb, null, new Rect(new Point(), new Size(width, height)));
                }
                rtb.Render(drawingvisual);
            }
            else
            {
                rtb.Render(visual);
            }
            return rtb;
        }

        protected virtual Rectangle GetBorderParts()
        {
            return null;
        }

        /// <summary>
        /// True when the parent item's rendered size fits either its own stackable size or the
        /// shared SheetToStackSize. Width may equal the limit, but height must be strictly smaller.
        /// &amp;&amp; binds tighter than ||, so each width-and-height pair is tested as a whole.
        /// </summary>
        internal bool IsReadyForStack()
        {
            if (this.Parent != null)
            {
                WorkAreaViewItem root = this.Parent as WorkAreaViewItem;
                if (root.RenderWidth <= root.StackableWidth &&
                   root.RenderHeight < root.StackableHeight ||
                   root.RenderWidth <= WorkAreaViewItem.SheetToStackSize.Width &&
                   root.RenderHeight < WorkAreaViewItem.SheetToStackSize.Height)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The stroke thickness is divided by scale so the border keeps the same on-screen width:
        /// thickness 4 at scale 2 gives 2. A thickness of 0 or less hides the border instead.
        /// </summary>
        internal virtual void BorderBink(Brush color, double thickness, double scale)
        {
            Rectangle r = GetBorderParts();
            if (r != null)
            {
                if (thickness > 0)
                {
                    r.Visibility = System.Windows.Visibility.Visible;
                    r.Stroke = color;
                    r.StrokeThickness = thickness * (1.0 / scale);
                }
                else
                {
                    r.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Writes one operation-log entry. A move logs the contents' on-screen rectangle. Every
        /// other gesture, None included, logs the current zoom factors as a point.
        /// </summary>
        private void OutLogWorkareaSheetContents(SheetBase sheet, WorkAreaViewItem.TouchOperation ope, string val, string device)
        {
            if (sheet != null)
            {
                string savePath = "";
                int SaveCount = 0;
                WorkAreaViewItem.GetSheetInfo(sheet, out savePath, out SaveCount);

                switch (ope)
                {
                    case WorkAreaViewItem.TouchOperation.Move:
                        {
                            FrameworkElement parts = GetContentsParts();
                            if (parts != null)
                            {
                                Point ptGlobal = parts.PointToScreen(new Point());
                                Rect rect = new Rect(ptGlobal, new Size(parts.ActualWidth, parts.ActualHeight));
                                OperationLogger.Out(OperationLogger.Category.Handwriting, "ContentsMove " + val, device, savePath, SaveCount.ToString(), rect.ToString(), "");
                            }
                        }
                        break;
                    default:
                        {
                            Point ptGlobal = new Point(_scaleTransform.ScaleX, _scaleTransform.ScaleY);
                            OperationLogger.Out(OperationLogger.Category.Handwriting, "ContentsScale " + val, device, savePath, SaveCount.ToString(), ptGlobal.ToString(), "");
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Releases the manipulation slot if this sheet holds it. It stores 0 under the
        /// transparency key, which is written only when the stored text differs, clears the canvas
        /// transparency, and finally raises OnUnloaded.
        /// </summary>
        public virtual void UnLoad()
        {
            if (this.Equals(DuringManipulationSheet))
            {
                DuringManipulationSheet = null;
            }
            this.UpdateCustomAttribute<double>(SheetTransparencySliderValueString, 0);
            ClearHWCanvasTransparency();
            OnUnloaded(this, new EventArgs());
        }

        /// <summary>
        /// A NaN Width or Height, one never set, is replaced by the default page size before the
        /// sheet becomes the item's content. Each handler is removed before it is added, so binding
        /// to the same item twice attaches it only once.
        /// </summary>
        public virtual void Bind(WorkAreaViewItem wi, Point center = new Point())
        {
            Size s = ContentsManager.DefaultPageSize;
            if (Double.IsNaN(this.Width))
            {
                this.Width = s.Width;
            }
            if (Double.IsNaN(this.Height))
            {
                this.Height = s.Height;
            }
            wi.Content = this;
            wi.Center = center;
            wi.MouseLeftButtonUp -= WorkAreaViewItem_MouseLeftButtonUp;
            wi.MouseLeftButtonUp += WorkAreaViewItem_MouseLeftButtonUp;
            wi.OnSheetDeactive -= WorkAreaViewItem_OnSheetDeactive;
            wi.OnSheetDeactive += WorkAreaViewItem_OnSheetDeactive;
        }

        /// <summary>
        /// Also clears the static current operation item when it is this sheet's item, then
        /// detaches the sheet from the item.
        /// </summary>
        public virtual void UnBind()
        {
            WorkAreaViewItem wi = this.Parent as WorkAreaViewItem;
            if (wi != null)
            {
                wi.MouseLeftButtonUp -= WorkAreaViewItem_MouseLeftButtonUp;
                wi.OnSheetDeactive -= WorkAreaViewItem_OnSheetDeactive;
                if (wi.Equals(WorkAreaViewItem.CurrentOperationItem))
                {
                    WorkAreaViewItem.CurrentOperationItem = null;
                }
                wi.Content = null;
            }
        }

        /// <summary>
        /// When the item becomes inactive, the ink is saved and any manipulation this sheet owns is
        /// finished, so the static slot is not left held.
        /// </summary>
        protected void WorkAreaViewItem_OnSheetDeactive(object sender, EventArgs e)
        {
            if (this.HWCanvas != null)
            {
                this.SaveIsf();
            }
            if (this.Equals(DuringManipulationSheet))
            {
                ManipulationEnd();
            }
        }

        /// <summary>
        /// Only a mouse release, one with no stylus device, resumes inking here. Stylus releases
        /// resume it in OnPreviewStylusUp.
        /// </summary>
        protected void WorkAreaViewItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (e.StylusDevice == null)
            {
                HWCanvasEditingModeResume();
            }
        }

        /// <summary>
        /// Canvas mode saved by HWCanvasEditingModeSuspend; null means inking is not suspended.
        /// Suspend is only called while the mode is not None, so the saved value is always an
        /// inking mode.
        /// </summary>
        InkCanvasEditingMode? originalEditingMode = null;
        private void HWCanvasEditingModeResume()
        {
            if (originalEditingMode != null)
            {
                HWCanvas.EditingMode = originalEditingMode.Value;
                originalEditingMode = InkCanvasEditingMode.None;
            }
            originalEditingMode = null;
        }

        private void HWCanvasEditingModeSuspend()
        {
            originalEditingMode = HWCanvas.EditingMode;
            HWCanvas.EditingMode = InkCanvasEditingMode.None;
        }

        /// <summary>
        /// In digitizer pen mode, a finger touch suspends inking so that only the pen draws. The
        /// mode comes back when the stylus is released.
        /// </summary>
        protected override void OnPreviewStylusDown(StylusDownEventArgs e)
        {
            base.OnPreviewStylusDown(e);

            if (e.StylusDevice == null) return;
            if (HWCanvas == null) return;

            if (e.StylusDevice.TabletDevice.Type == TabletDeviceType.Touch &&
                IsDigitizerPenMode)
            {
                if (HWCanvas.EditingMode != InkCanvasEditingMode.None)
                {
                    HWCanvasEditingModeSuspend();
                }
            }
        }

        protected override void OnPreviewStylusUp(StylusEventArgs e)
        {
            base.OnPreviewStylusUp(e);

            if (e.StylusDevice == null) return;
            if (HWCanvas == null) return;

            HWCanvasEditingModeResume();
        }


        /// <summary>
        /// Unless this is a finger touch in digitizer pen mode, the stylus event is marked handled
        /// while the sheet is not movable, so it does not bubble to the parent item. OnStylusMove
        /// does the same. The mouse overrides do it only outside digitizer pen mode.
        /// </summary>
        protected override void OnStylusDown(StylusDownEventArgs e)
        {
            base.OnStylusDown(e);
            if (e.StylusDevice != null)
            {
                if (IsDigitizerPenMode &&
                    e.StylusDevice.TabletDevice.Type == TabletDeviceType.Touch)
                {
                    return;
                }
                e.Handled = !IsMovable;
            }
        }

        protected override void OnStylusMove(StylusEventArgs e)
        {
            base.OnStylusMove(e);
            if (e.StylusDevice != null)
            {
                if (IsDigitizerPenMode &&
                    e.StylusDevice.TabletDevice.Type == TabletDeviceType.Touch)
                {
                    return;
                }
                e.Handled = !IsMovable;
            }
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.StylusDevice == null)
            {
                if (!IsDigitizerPenMode)
                {
                    e.Handled = !IsMovable;
                }
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (e.StylusDevice == null)
            {
                if (!IsDigitizerPenMode)
                {
                    e.Handled = !IsMovable;
                }
            }
        }

        protected virtual void OnContentsModeChanged()
        {
        }

        /// <summary>
        /// The manipulation handlers act only while this is true. Entering contents mode pauses the
        /// parent item and leaving it resumes the item. OnContentsModeChanged runs before the item
        /// is updated.
        /// </summary>
        public bool IsContentsMode
        {
            get { return _isContentsMode; }
            set
            {
                _isContentsMode = value;
                OnContentsModeChanged();
                WorkAreaViewItem wi = this.Parent as WorkAreaViewItem;
                if (wi != null)
                {
                    if (_isContentsMode)
                    {
                        wi.Pause();
                    }
                    else
                    {
                        wi.Resume();
                    }
                }
            }
        }

        /// <summary>
        /// 描画先SheetBaseを上層にする
        /// </summary>
        protected void ZIndexChange()
        {
            WorkAreaViewItem wi = this.Parent as WorkAreaViewItem;
            if (wi != null)
            {
                ScatterView parentScatterView = wi.Parent as ScatterView;
                if (parentScatterView != null)
                {
                    parentScatterView.ZIndexChange(wi);
                }
            }
        }

        /// <summary>
        /// マーカー設定
        /// </summary>
        /// <param name="color"></param>
        /// <param name="size"></param>
        public virtual void SetMarkerMode(Color color, double size)
        {
            // Pen, marker and eraser modes all make the sheet unmovable, even when handwriting is
            // disabled or there is no canvas. SetViewMode is the way back.
            if (HWCanvas != null && CanHandWrite)
            {
                HWCanvas.SetMarkerMode(color, size);
            }
            IsMovable = false;
        }

        /// <summary>
        /// ペン設定
        /// </summary>
        /// <param name="color"></param>
        /// <param name="size"></param>
        public virtual void SetPenMode(Color color, double size)
        {
            if (HWCanvas != null && CanHandWrite)
            {
                HWCanvas.SetPenMode(color, size);
            }
            IsMovable = false;
        }

        public enum EraserMode
        {
            PenOnly = 0,
            MarkerOnly = 1,
            Both = 2,
        }

        /// <summary>
        /// 消しゴム設定
        /// </summary>
        public virtual void SetEraseMode(EraserMode mode, double size)
        {
            if (HWCanvas != null && CanHandWrite)
            {
                HWCanvas.SetEraseMode(mode, size);
            }
            IsMovable = false;
        }

        /// <summary>
        /// ビューモード
        /// </summary>
        public virtual void SetViewMode()
        {
            if (HWCanvas != null)
            {
                HWCanvas.EditingMode = InkCanvasEditingMode.None;
            }
            IsMovable = true;
        }

        /// <summary>
        /// 一個前のストローク描画を戻す
        /// </summary>
        public virtual void Undo()
        {
            if (HWCanvas == null) return;

            if (CanHandWrite)
            {
                HWCanvas.Undo();
            }
        }

        /// <summary>
        /// ストローク一括削除
        /// </summary>
        public void StorokeAllClear()
        {
            if (HWCanvas == null) return;

            if (CanHandWrite)
            {
                // Clearing all strokes is saved at once, unlike Undo and Redo.
                HWCanvas.StorokeAllClear();
                SaveIsf();
            }
        }

        /// <summary>
        /// 戻った描画を取り消した手順に戻す
        /// </summary>
        public virtual void Redo()
        {
            if (HWCanvas == null) return;

            if (CanHandWrite)
            {
                HWCanvas.Redo();
            }
        }

        /// <summary>
        /// Empty in the base. It is called when app linking turns on, after clearing all strokes,
        /// and when the item becomes inactive, so sheets holding ink override it.
        /// </summary>
        public virtual void SaveIsf()
        {

        }

        public enum ToPdfResult
        {
            Success,
            Failed,
            RefPasswordError,
            EditPasswordError,
            Cancel,
            ToImageSuccess,
            OutOfMemory,
        }

        /// <summary>
        /// The base sheet cannot export and reports Failed.
        /// </summary>
        public virtual ToPdfResult ToPdf(string pdfFile)
        {
            return ToPdfResult.Failed;
        }

        /// <summary>
        /// ColorConverter accepts colour names and hex forms such as "#FF0000". A null result falls
        /// back to the default title colour, and a default that is not a SolidColorBrush throws.
        /// </summary>
        protected System.Windows.Media.Color StringToColor(string value)
        {
            object ret = ColorConverter.ConvertFromString(value);
            if (ret != null)
            {
                return (System.Windows.Media.Color)ret;
            }
            else
            {
                SolidColorBrush brush = titleColor1 as SolidColorBrush;
                if (brush == null)
                {
                    throw new NullReferenceException();
                }
                return (titleColor1 as SolidColorBrush).Color;
            }
        }

        /// <summary>
        /// Classifies the touch gesture across successive deltas. It is reset in ManipulationEnd so
        /// each manipulation is judged afresh.
        /// </summary>
        MutliTouchJudgement _touchJudgement = new MutliTouchJudgement();

        /// <summary>
        /// The derived save info gets the current zoom, pan and contents-mode flag as Pinned. A
        /// transform that does not exist leaves whatever the derived info already holds.
        /// </summary>
        public string GetSaveXml()
        {
            var xmlInfo = GetSeiarizeableSaveInfo();
            if (xmlInfo != null)
            {
                // common
                if (_scaleTransform != null)
                {
                    xmlInfo.Scale = new Point(_scaleTransform.ScaleX, _scaleTransform.ScaleY);
                }
                if (_translateTransform != null)
                {
                    xmlInfo.Translate = new Point(_translateTransform.X, _translateTransform.Y);
                }
                xmlInfo.Pinned = this.IsContentsMode;
            }
            return SeiarizeableSaveInfo.Serialize(xmlInfo);
        }

        public static string GetSaveXml(SeiarizeableSaveInfo saveInfo)
        {
            return SeiarizeableSaveInfo.Serialize(saveInfo);
        }

        /// <summary>
        /// Keys used in the custom attribute store; Frame is read by LoadAdditionalAttributes.
        /// </summary>
        public static class SheetCustomAttributes
        {
            public static string Frame
            {
                get
                {
                    return "SheetFrame";
                }
            }
        }

        /// <summary>
        /// True lets stylus and mouse input bubble to the parent item; see the input overrides.
        /// Drawing modes set it false and view mode sets it true.
        /// </summary>
        public bool IsMovable
        {
            get;
            protected set;
        }

        /// <summary>
        /// Fills a rectangle that reaches ShadowEffectSize past every edge. Child visuals are drawn
        /// over it, so only the rim shows where they are opaque. For 300 by 200 with size 2, it
        /// covers (-2, -2) to (302, 202). The label brush is used when there is one.
        /// </summary>
        protected void DrawStandardFilledBorders(DrawingContext drawingContext)
        {
            Brush borderBrush = this.labelBrush != null ? this.labelBrush : _dropShadowEffectBrush;
            drawingContext.DrawRectangle(borderBrush, null, new Rect(-ShadowEffectSize, -ShadowEffectSize, this.RenderSize.Width + (ShadowEffectSize * 2), this.RenderSize.Height + (ShadowEffectSize * 2)));
        }

        /// <summary>
        /// A pen is centred on its path, so the rectangle is moved out by half the width. With size
        /// 2, the path sits at -1 and the stroke covers -2 to 0 outside each edge.
        /// </summary>
        protected void DrawStandardBorders(DrawingContext drawingContext)
        {
            Brush borderBrush = this.labelBrush != null ? this.labelBrush : _dropShadowEffectBrush;
            drawingContext.DrawRectangle(
                null,
                new Pen(borderBrush, ShadowEffectSize),
                new Rect(-ShadowEffectSize / 2.0, -ShadowEffectSize / 2.0, this.RenderSize.Width + ShadowEffectSize, this.RenderSize.Height + ShadowEffectSize));
        }

        /// <summary>
        /// Nothing is drawn before loading. A SheetFrame replaces the default filled border.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            if (!this.IsLoaded) return;

            if (SheetFrame != null)
            {
                SheetFrame.Render(drawingContext);
            }
            else
            {
                DrawStandardFilledBorders(drawingContext);
            }
        }

        public SheetBorderBase SheetFrame { get; set; }

        /// <summary>
        /// Applies only to this sheet's canvas. UnLoad clears it again.
        /// </summary>
        public void SetHWCanvasTransparency(double transparencyValue)
        {
            if (this.HWCanvas != null)
            {
                this.HWCanvas.SetTransparency(transparencyValue);
            }
        }

        public void ClearHWCanvasTransparency()
        {
            if (this.HWCanvas != null)
            {
                this.HWCanvas.ClearTransparency();
            }
        }

        /// <summary>
        /// SideFlick carries NextPage or PrevPage, as raised from SheetBase_ManipulationDelta.
        /// </summary>
        public class OnTwoFingerSideFlickEventArgs : EventArgs
        {
            public WorkAreaViewItem.TouchOperation SideFlick
            {
                get;
                set;
            }

            public OnTwoFingerSideFlickEventArgs()
            {
            }
        }

        /// <summary>
        /// PlacementTarget is the clicked title icon or marker, or null if the sender was not a
        /// FrameworkElement.
        /// </summary>
        public class ColorMarkerClickEventArgs : EventArgs
        {
            public FrameworkElement PlacementTarget { get; set; }
            public ColorMarkerClickEventArgs()
            {
            }
        }

        public class OnCaptureAnimationCompletedEventArgs : EventArgs
        {
            public BitmapImage CaptureImage { get; set; }
        }

        /// <summary>
        /// Raised only when the two values differ.
        /// </summary>
        public class OnAppLinkStateChangedEventArgs : EventArgs
        {
            public bool NewValue { get; set; }
            public bool OldValue { get; set; }
        }

        /// <summary>
        /// XmlSerializer writes the public fields. Sizes and Translate are stored divided by
        /// WorkAreaView.DisplayRatio and multiplied back when read. Scale defaults to (-1, -1) so
        /// that data without a Scale element can be told apart.
        /// </summary>
        [Serializable]
        public class SeiarizeableSaveInfo
        {
            public string Type;
            public string Path;
            public bool IsPrintable;
            public bool CanHandWrite;
            public string info;
            public bool Pinned;
            public Size CurrentSize = new Size();
            public string Version = "1.2";
            public Size InitialSize = new Size();
            public Point Scale = new Point(-1, -1);
            public Point Translate = new Point(0, 0);

            public static SeiarizeableSaveInfo Deserialize(string xml)
            {
                SeiarizeableSaveInfo saveInfo = null;
                XmlSerializer serializer = new XmlSerializer(typeof(SeiarizeableSaveInfo));
                using (StringReader reader = new StringReader(xml))
                {
                    saveInfo = serializer.Deserialize(reader) as SeiarizeableSaveInfo;
                }
                // XmlSerializer keeps field initializers for elements absent from the XML, so a
                // Scale X of -1 means the data had none. Such data is treated as version "1.0",
                // with zoom 1 and no pan.
                if (saveInfo.Scale.X == -1)
                {
                    saveInfo.Version = "1.0";
                    saveInfo.Scale = new Point(1, 1);
                    saveInfo.Translate = new Point(0, 0);
                }
                saveInfo.ConvartToCurrentDisplay();
                return saveInfo;
            }

            public static string Serialize(SeiarizeableSaveInfo saveInfo)
            {
                string xml = null;
                XmlSerializer serializer = new XmlSerializer(typeof(SeiarizeableSaveInfo));
                // The instance passed in is converted in place, so after the call it holds the
                // stored values. With a ratio of 2, a CurrentSize of 1600 by 900 is written as 800
                // by 450 and stays so in the object.
                saveInfo.ConvartToFullHD();
                using (MemoryStream ms = new MemoryStream())
                {
                    serializer.Serialize(ms, saveInfo);
                    byte[] bytes = ms.ToArray();
                    // The serializer writes UTF-8 by default into the stream, so the bytes are
                    // decoded as UTF-8 here. Deserialize reads the string as text, so the
                    // encoding named in the XML declaration is not used.
                    Encoding encoding = Encoding.GetEncoding("utf-8");
                    xml = encoding.GetString(bytes);
                }
                return xml;
            }

            /// <summary>
            /// Scale is left alone; only the sizes and the pan depend on the display ratio. The
            /// ratio is read through PlatformUtility.CheckThread on the application dispatcher.
            /// </summary>
            private void ConvartToCurrentDisplay()
            {
                Point ratio = new Point();
                PlatformUtility.CheckThread(Application.Current.Dispatcher, () =>
                {
                    ratio = WorkAreaView.DisplayRatio;
                });
                CurrentSize = new Size(CurrentSize.Width * ratio.X, CurrentSize.Height * ratio.Y);
                InitialSize = new Size(InitialSize.Width * ratio.X, InitialSize.Height * ratio.Y);
                Translate = new Point(Translate.X * ratio.X, Translate.Y * ratio.Y);
            }

            private void ConvartToFullHD()
            {
                Point ratio = new Point();
                PlatformUtility.CheckThread(Application.Current.Dispatcher, () =>
                {
                    ratio = WorkAreaView.DisplayRatio;
                });
                CurrentSize = new Size(CurrentSize.Width / ratio.X, CurrentSize.Height / ratio.Y);
                InitialSize = new Size(InitialSize.Width / ratio.X, InitialSize.Height / ratio.Y);
                Translate = new Point(Translate.X / ratio.X, Translate.Y / ratio.Y);
            }
        }

        /// <summary>
        /// Returns null when the memory check reports a problem or when anything fails, including
        /// the ArgumentException for a missing element or an empty clip. The bitmap scales with
        /// display DPI: a 400 by 300 clip at 144 DPI gives 600 by 450 pixels. OnLoad caching reads
        /// the PNG before the stream is disposed, and Freeze lets the image cross threads. A size
        /// asks for a thumbnail.
        /// </summary>
        public virtual BitmapImage GetCapture(Size? size = null)
        {
            BitmapImage ret = null;
            PlatformUtility.CheckThread(this.Dispatcher, () =>
            {
                try
                {
                    if (PlatformUtility.MemCheck(112) != null)
                    {
                        ret = null;
                        return;
                    }

                    FrameworkElement parts = null;
                    Size clipSize = new Size();
                    GetCaptureBaseElement(out parts, out clipSize);
                    if (parts == null || clipSize.Width == 0 || clipSize.Height == 0)
                    {
                        throw new ArgumentException();
                    }

                    Point dpi = ImageUtility.GetDisplayDpi();
                    RenderTargetBitmap rtb = new RenderTargetBitmap((int)(clipSize.Width * dpi.X / 96), (int)(clipSize.Height * dpi.Y / 96), dpi.X, dpi.Y, PixelFormats.Pbgra32);
                    rtb.Render(parts);


                    BitmapImage tmpImage = new BitmapImage();
                    using (MemoryStream ms = new MemoryStream())
                    {
                        PngBitmapEncoder encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(rtb));
                        encoder.Save(ms);

                        ms.Seek(0, SeekOrigin.Begin);
                        tmpImage.BeginInit();
                        tmpImage.CacheOption = BitmapCacheOption.OnLoad;
                        tmpImage.StreamSource = ms;
                        tmpImage.EndInit();
                        tmpImage.Freeze();
                    }

                    if (size != null)
                    {
                        ret = ImageUtility.GetThumbnail(tmpImage, (Size)size, false);
                    }
                    else
                    {
                        ret = tmpImage;
                    }

                }
                catch (Exception)
                {
                    ret = null;
                }
            });
            return ret;
        }

        /// <summary>
        /// 手書きキャンバスの透明色設定
        /// 手書きキャンパスの透明部分を無視して手書きを描画させたい場合、
        /// SheetBase.HWCanvasTransparencyColor = System.Windows.Media.Colors.Transparent; をアプリケーション開始時に記述しておくこと。
        /// </summary>
        public static double HWCanvasTransparencyThresholdValue { get; set; }

        /// <summary>
        /// Like the threshold, this is read only in SheetBase_Initialized, where it is copied into
        /// the new sheet's canvas.
        /// </summary>
        public static Color HWCanvasTransparencyColor { get; set; }
    }
}
