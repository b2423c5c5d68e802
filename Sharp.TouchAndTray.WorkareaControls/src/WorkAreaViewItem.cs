/*
 * Hosts one sheet as an item that can be moved, scaled and rotated on a ScatterView parent. Its
 * position is driven through the Center dependency property, whose change callback rewrites
 * Canvas.Left and Canvas.Top, and its angle through Orientation, which updates the RotateTransform
 * set in the constructor. Touch input flows through the manipulation handlers, and a static
 * CurrentOperationItem claim limits these to one item at a time; mouse and pen input use separate
 * capture-based drag handlers that raise OnMoved while dragging and OnDragDroped on release.
 * Resizing goes through DoResize or DragResizeCore, both clamped by a rotation-aware maximum and a
 * minimum render size. Each resize refreshes the stack border preview, and OnStackCkeck decides
 * stacking or restores the minimum size when an operation ends. The public Can* flags hold
 * permanent permissions and the Cur* flags the effective ones, which Pause, Resume, the emulation
 * wrappers and the edge animations change temporarily.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Collections;
using Sharp.TouchAndTray.General;
using Sharp.TouchAndTray.WorkareaControls.Sheets;

namespace Sharp.TouchAndTray.WorkareaControls
{
    /// <summary>
    /// Workarea表示用のカスタムコントロールクラスです。
    /// </summary>
    public class WorkAreaViewItem : ContentControl
    {
        /// <summary>
        /// 重複タップ判定のRoutedEventです。
        /// </summary>
        static readonly RoutedEvent DoubleTouchDownEvent = EventManager.RegisterRoutedEvent(
            "DoubleTouchDown", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(WorkAreaViewItem));

        /// <summary>
        /// マウスでのドラッグ開始距離の最小値を設定します。
        /// </summary>
        public static double MouseDragDistance = SystemParameters.MinimumHorizontalDragDistance;

        /// <summary>
        /// Backing store for Center; its change callback, not layout, positions the item, so
        /// writing Center is how every move in this class takes effect. The default is the point
        /// (0,0), and the callback runs only when the value actually changes.
        /// </summary>
        static readonly DependencyProperty CenterProperty = DependencyProperty.Register(
            "Center", typeof(Point), typeof(WorkAreaViewItem),
            new FrameworkPropertyMetadata(new PropertyChangedCallback(OnCenterPropertyChanged)));
        /// <summary>
        /// Backing store for Orientation in degrees; the callback copies each new value onto the
        /// RotateTransform unchanged, so the value can grow past 360 or go negative during rotation
        /// until FixedAngle folds it.
        /// </summary>
        static readonly DependencyProperty OrientationProperty = DependencyProperty.Register(
            "Orientation", typeof(double), typeof(WorkAreaViewItem),
            new FrameworkPropertyMetadata(new PropertyChangedCallback(OnOrientationPropertyChanged)));
        /// <summary>
        /// Device id passed to DragDropedEventArgs for mouse drops; touch drops from a manipulation
        /// use id 1, and pen drops use the stylus device id.
        /// </summary>
        public const int DEVICE_ID_MOUSE = 0;

        /// <summary>
        /// シートバーからの操作を示すタグの値です。
        /// </summary>
        public static uint IgnoreSheetBarCalls = 197006;

        /// <summary>
        /// Scale拡大可能な最大の比率を設定します。
        /// </summary>
        private static double _scaleMax = 1.5;

        /// <summary>
        /// シートの最小生成サイズを設定します。
        /// </summary>
        public static Size RenderingMinSize = new Size(150, 150);

        /// <summary>
        /// スタック動作が有効な場合において、
        /// シート配置時に拡縮が確定した際に、
        /// スタック動作するかどうかの判定に使用される固定サイズが指定されます。
        /// 
        /// </summary>
        public static Size SheetToStackSize = new Size(165,165);

        /// <summary>
        /// Armed on mouse or pen down when a drag may start; it becomes isDragDrop once the pointer
        /// has travelled past the drag distance, and is cleared on up, on capture loss or when a
        /// second contact arrives.
        /// </summary>
        bool prepareDragDrop;
        /// <summary>
        /// True while a mouse or pen drag moves the item; the move handlers reposition the item
        /// only in this state, and the mouse-up handler fires OnDragDroped from it.
        /// </summary>
        bool isDragDrop;
        double defaultRenderWidth = 0;
        double defaultRenderHeight = 0;
        /// <summary>
        /// renderWidth and renderHeight are the drawn size used by every clamp, stack test and
        /// DrawingSize. Width and Height normally equal them, but DragResizeCore grows Width by the
        /// ratio of render size to layout size, and OnContentChanged multiplies by the current
        /// scale factors.
        /// </summary>
        protected double renderWidth = 0;
        protected double renderHeight = 0;
        /// <summary>
        /// Upper bounds set in OnContentChanged and read through GetAngleChangeMaxSize, which swaps
        /// them for orientations near a quarter turn.
        /// </summary>
        private double renderMaxWidth = 0;
        private double renderMaxHeight = 0;
        /// <summary>
        /// Lower bounds, copied from the static RenderingMinSize when content is set (150 by 150
        /// unless changed); DoResize enforces them only when both sides would fall below, while
        /// DragResizeCore also checks each side on its own.
        /// </summary>
        internal double renderMinWidth = 0;
        internal double renderMinHeight = 0;
        /// <summary>
        /// Pointer position relative to this item at mouse or pen down; the move handlers compare
        /// against it to decide when a drag begins.
        /// </summary>
        Point dragStartPos;
        /// <summary>
        /// Element that captured the pen in StylusDown; it is released and cleared on StylusUp, and
        /// released during a move when the item has no ScatterView parent.
        /// </summary>
        IInputElement tap;
        internal int zindex = 0;
        /// <summary>
        /// Offset from the pointer to Center at the moment a drag begins; it is added to every
        /// later pointer position so the item keeps its grab point instead of snapping its centre
        /// under the pointer.
        /// </summary>
        Point pointDiff;
      
        /// <summary>
        /// Static, so one claim is shared by every instance. The item that wins
        /// ManipulationStarting holds it until ManipulationCompleted, sheet deactivation or
        /// OperationCurrentItemReset clears it, and other items complete their own manipulations
        /// while it is held.
        /// </summary>
        static object _currentOperationItemLock = new object();
        static WorkAreaViewItem _currentOperationItem = null;
        /// <summary>
        /// Previous pen or touch release point, and the number of releases since the last detected
        /// double tap or flick; IsDoubleTap requires tapCount of at least two.
        /// </summary>
        Point _lastTapLocation;
        int tapCount = 0;
        /// <summary>
        /// True while an Emulate* wrapper forwards synthetic input; it is copied into event args so
        /// listeners can tell emulated input from real input.
        /// </summary>
        bool isEmulateMode;
        /// <summary>
        /// Saved CurCanDragDrop value, restored after an emulated pointer sequence because the
        /// emulated down forces drag-drop on.
        /// </summary>
        bool isEmulate_CurCanDragDrop;
        /// <summary>
        /// Result of the previous IsDoubleTap call; a release directly after a detected double tap
        /// cannot count as another one.
        /// </summary>
        bool isDoubleTapped;

        /// <summary>
        /// Created on first read of CurrentItemLayoutManager.
        /// </summary>
        ItemLayoutManager currentItemLayoutManager;

        #region MultitouchTransform
        /// <summary>
        /// Set by WorkAreaViewItem_ProtrudeControl when a manipulation delta hits a bound, and
        /// reset at ManipulationStarting; with inertia disabled, the next inertial delta then
        /// completes the manipulation.
        /// </summary>
        bool isComplete = false;
        Point manipulationStartingCenter;
        /// <summary>
        /// Storyboard of the running edge animation, null when none runs; StartBoundsCheckAnimation
        /// refuses to start a second one while it is set.
        /// </summary>
        Storyboard stBoundAnim = null;
        /// <summary>
        /// Name registered on this item so the storyboard can resolve its target; it is built from
        /// GetHashCode and unregistered when the animation completes.
        /// </summary>
        string translationName;
        /// <summary>
        /// Distance the running animation moves the item on each axis; the completion handler adds
        /// it to Center because FillBehavior.Stop drops the animated value when the storyboard
        /// ends.
        /// </summary>
        double animOffsetX = 0;
        double animOffsetY = 0;
        #endregion


        #region StackViewParam

        /// <summary>
        /// Initialised with an empty delegate, like the other events here, so each can be raised
        /// without a null check.
        /// </summary>
        public event EventHandler OnSheetActive = delegate{

        };

        /// <summary>
        /// Raised by RiseOnSheetDeactive after that call has released this item's manipulation
        /// claim.
        /// </summary>
        public event EventHandler<System.EventArgs> OnSheetDeactive = delegate{

        };
        #region StackView

        /// <summary>
        /// スタック動作の許可、不許可を設定します。
        /// </summary>
        internal bool EnabledStackView { get; set; }

        /// <summary>
        /// 拡縮確定時に、判定に使用されるシート横幅の設定を指定します。
        /// </summary>
        internal double StackableWidth
        {
            get
            {
                // Defaults to 110 by 102 from the backing fields; OnStackCkeck and
                // StackingBorderHilight compare the rendered size with it, the width inclusively
                // and the height exclusively.
                return stackableWidth;
            }
            set
            {
                stackableWidth = value;
            }
        }

        /// <summary>
        /// 拡縮確定時に、判定に使用されるシート高さの設定を指定します。
        /// </summary>
        internal double StackableHeight
        {
            get
            {
                return stackableHeight;
            }
            set
            {
                stackableHeight = value;
            }
        }

        /// <summary>
        /// 拡縮確定時に、判定に使用されるシートの線及び色の設定を指定します。
        /// 指定方式は引数のBrush型で色を指し示す必要があります。
        /// </summary>
        internal Brush StackableBorderColor { get; set; }

        /// <summary>
        /// 拡縮確定時に、判定に使用されるシートの線の太さを設定します。
        /// </summary>
        internal double StackableBorderSize { get; set; }

        #endregion
        #endregion
        /// <summary>
        /// ４点ピンチが実行された時に通知をするイベントです。
        /// </summary>
        public event EventHandler<ManipulationDeltaEventArgs> OnFourPointPinchIn = delegate{};
        /// <summary>
        /// Raised from ManipulationDelta in place of any scale, move or rotate when four or more
        /// contacts spread apart.
        /// </summary>
        public event EventHandler<ManipulationDeltaEventArgs> OnFourPointPinchOut = delegate { };

        /// <summary>
        /// Raised when a mouse drag, a pen release or a touch manipulation ends outside every
        /// visible InvalidArea element.
        /// </summary>
        public event EventHandler<DragDropedEventArgs> OnDragDroped = delegate { };

        /// <summary>
        /// Raised on each drag or touch move step, with the pointer position in screen coordinates.
        /// </summary>
        public event EventHandler<DragDropedEventArgs> OnMoved = delegate { };

        /// <summary>
        /// 畳み込みイベントを通知します。
        /// </summary>
        public event EventHandler<System.EventArgs> OnWorkAreaItemMaximized = delegate { };

        /// <summary>
        /// Handlers report through IsStacked on the args whether they stacked the item;
        /// OnStackCkeck reads that value after raising the event.
        /// </summary>
        public event EventHandler<OnStackedEventArgs> OnStacked = delegate { };

        /// <summary>
        /// Raised from both the mouse double-click route and the touch/pen double-tap route, each
        /// gated by CurCanDoubleTap.
        /// </summary>
        public event EventHandler OnDoubleTapped = delegate { };

        /// <summary>
        /// Raised only in full-screen mode, when inertia starts with a horizontal velocity beyond
        /// one unit.
        /// </summary>
        public event EventHandler<OnFlickedEventArgs> OnFlicked = delegate { };

        /// <summary>
        /// ダブルタップを通知するRoutedEventです。
        /// </summary>
        private event RoutedEventHandler DoubleTouchDown
        {
            // Adds and removes handlers on the routed event rather than on a delegate field, so
            // subscription goes through WPF's handler store.
            add
            {
                AddHandler(DoubleTouchDownEvent, value);
            }
            remove
            {
                RemoveHandler(DoubleTouchDownEvent, value);
            }
        }

        /// <summary>
        /// 拡大率の変更を通知します。
        /// </summary>
        public event EventHandler<OnScaleChangeEventArgs> OnScaleChange = delegate { };

        /// <summary>
        /// タッチ操作の開始を通知します。
        /// </summary>
        public event EventHandler<OnTouchOperationEventArgs> OnTouchOperationStart = delegate { };

        /// <summary>
        /// タッチ操作の終了を通知します。
        /// </summary>
        public event EventHandler<OnTouchOperationEventArgs> OnTouchOperationEnd = delegate { };

        /// <summary>
        /// 配置情報を取得・設定します。
        /// </summary>
        internal ItemLayoutInfo LayoutInfo { get; set; }

        /// <summary>
        /// 操作不可エリアを取得・設定します。
        /// </summary>
        internal List<FrameworkElement> InvalidArea { get; set; }

        /// <summary>
        /// 個別シート配置でサイズが指定されているかどうかを取得・設定します。
        /// </summary>
        internal bool IsScaleResize { get; set; }

        /// <summary>
        /// Scale拡大可能な最大の比率を取得・設定します。
        /// </summary>
        public static double ScaleMax
        {
            // Static and shared by all items; it is read only in OnContentChanged, so a change
            // affects only content set afterwards.
            get { return _scaleMax; }
            set { _scaleMax = value; }
        }


         /// <summary>
        /// シートの最大サイズ横,縦,リミットを取得します。
        /// </summary>
        public static Size MaxSize { get; set; }

        /// <summary>
        /// 面出しサイズを取得設定します。
        /// </summary>
        public static double ProtrudeSize { get; set; }
		
        /// <summary>
        /// Zオーダー固定状態
        /// </summary>
        public bool IsZorderFix { get; set; }

        /// <summary>
        /// 描画されているエリアのSizeを取得します。
        /// </summary>
        public Size DrawingSize
        {
            // Built from the render size fields, which every resize path updates directly, rather
            // than from ActualWidth and ActualHeight.
            get 
            {
                return new Size(renderWidth, renderHeight);
            }
        }

        /// <summary>
        /// フレームワーク要素の中央にあるアイテムの左上の位置を取得します。
        /// </summary>
        public Point TopLeft
        {
            // Reads the attached Canvas position, which the Center callback keeps at centre minus
            // half the size; unset values come back as NaN.
            get
            {
                return new Point(Canvas.GetLeft(this), Canvas.GetTop(this));
            }
        }

        /// <summary>
        /// Layout size after measure and arrange; unlike DrawingSize, it reflects Width and Height
        /// only once layout has run.
        /// </summary>
        public Size Size
        {
            get
            {
                return new Size(ActualWidth, ActualHeight);
            }
        }

        private bool canRotate = true;
        /// <summary>
        /// Each Can* setter also writes the matching Cur* flag, so setting a permission discards
        /// any temporary Pause state for it; Resume copies all Can* values back.
        /// </summary>
        public bool CanRotate
        {
            get
            {
                return canRotate;
            }
            set
            {
                canRotate = value;
                CurCanRotate = value;
            }
        }
        /// <summary>
        /// Effective permission checked by the rotate branch of ManipulationDelta; Pause clears it
        /// and Resume restores it from CanRotate.
        /// </summary>
        internal bool CurCanRotate { get; set; }

        private bool canScale = true;
        public bool CanScale
        {
            get
            {
                return canScale;
            }
            set
            {
                canScale = value;
                CurCanScale = value;
            }
        }
        /// <summary>
        /// Effective permission checked by the scale branch of ManipulationDelta; Pause clears it
        /// and Resume restores it from CanScale.
        /// </summary>
        internal bool CurCanScale { get; set; }

        private bool canMove = true;
        public bool CanMove
        {
            get
            {
                return canMove;
            }
            set
            {
                canMove = value;
                CurCanMove = value;
            }
        }
        /// <summary>
        /// Effective permission checked by the move branch of ManipulationDelta; Pause clears it
        /// and Resume restores it from CanMove.
        /// </summary>
        internal bool CurCanMove { get; set; }

        private bool canDragDrop = true;
        public bool CanDragDrop
        {
            get
            {
                return canDragDrop;
            }
            set
            {
                canDragDrop = value;
                CurCanDragDrop = value;
            }
        }
        /// <summary>
        /// Gates arming a mouse or pen drag, firing the drop on mouse up, and the work done in
        /// StylusUp; the Emulate wrappers force it on for the duration of a synthetic sequence.
        /// </summary>
        internal bool CurCanDragDrop { get; set; }

        private bool canDoubleTap = true;
        public bool CanDoubleTap
        {
            get
            {
                return canDoubleTap;
            }
            set
            {
                canDoubleTap = value;
                CurCanDoubleTap = value;
            }
        }
        /// <summary>
        /// Gates both double-tap routes before OnDoubleTapped is raised.
        /// </summary>
        internal bool CurCanDoubleTap { get; set; }

        private bool canStack = true;
        public bool CanStack
        {
            get
            {
                return canStack;
            }
            set
            {
                canStack = value;
                CurCanStack = value;
            }
        }
        /// <summary>
        /// Starts false, because the constructor does not set CanStack and only its setter writes
        /// this flag; Pause and Resume leave it alone.
        /// </summary>
        internal bool CurCanStack { get; set; }

        private bool canAlignment = true;
        public bool CanAlignment
        {
            get
            {
                return canAlignment;
            }
            set
            {
                canAlignment = value;
                CurCanAlignment = value;
            }
        }
        /// <summary>
        /// Starts false for the same reason as CurCanStack, since only the CanAlignment setter
        /// writes it.
        /// </summary>
        internal bool CurCanAlignment { get; set; }

        //ドラッグ＆ドロップ移動状態変更
        static void OnCenterPropertyChanged(
            DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Converts the new centre into a top-left Canvas position by subtracting half the
            // size; for example, a 200 by 100 item centred at (500, 300) gets Left 400 and Top
            // 250.
            Point newValue = (Point)e.NewValue;
            var center = d as WorkAreaViewItem;
            if (center == null)
            {
                return;
            }
            // Without content, the value is stored but the item is not moved, so a Center set
            // before content is applied only on the next change.
            if (center.Content == null)
            {
                return;
            }
            
            // When no explicit Width is set, the laid-out ActualWidth and ActualHeight are used
            // instead; OnContentChanged copies the content's size into Width and Height, so this
            // path applies when that size is NaN.
            if (double.IsNaN(center.Width))
            {
                Canvas.SetLeft(center, newValue.X - center.ActualWidth / 2);
                Canvas.SetTop(center, newValue.Y - center.ActualHeight / 2);
            }
            else
            {
                Canvas.SetLeft(center, newValue.X - center.Width / 2);
                Canvas.SetTop(center, newValue.Y - center.Height / 2);
            }
        }

        /// <summary>
        /// アイテムの座標を取得・設定します。
        /// X座標とY座標にはレンダリングサイズの半分の値が加減算した座標が取得されます。
        /// </summary>
        public Point Center
        {
            get
            {
                return (Point)GetValue(CenterProperty);
            }

            set
            {
                SetValue(CenterProperty, value);
            }
        }
        
        /// <summary>
        /// 現在適用されている拡大率を取得します。
        /// </summary>
        public Point Scale
        {
            get 
            {
                return new Point(currentScaleX, currentScaleY);
            }
        }

        //オリエンテーションパラメタの変更Proeprty
        static void OnOrientationPropertyChanged(
            DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            double newValue = (double)e.NewValue;
            double oldValue = (double)e.OldValue;

            // Requires RenderTransform to be a RotateTransform, as set by the constructor and
            // SetLayout; the angle is passed through unchanged, so -90 and 270 render alike.
            var center = d as WorkAreaViewItem;

            if (center == null)
            {
                return;
            }

            (center.RenderTransform as RotateTransform).Angle = (double)e.NewValue;
        }

        /// <summary>
        /// アイテムの角度を取得・設定します。
        /// </summary>
        public double Orientation
        {
            get
            {
                return (double)GetValue(OrientationProperty);
            }

            set
            {
                SetValue(OrientationProperty, value);
            }
        }

        /// <summary>
        /// レンダリングサイズの横幅を取得・設定します。
        /// </summary>
        private double DefaultRenderWidth
        {
            get
            {
                return defaultRenderWidth;
            }

            set
            {
                defaultRenderWidth = value;
            }
        }

        /// <summary>
        /// レンダリングサイズの縦幅を取得・設定します。
        /// </summary>
        private double DefaultRenderHeight
        {
            get
            {
                return defaultRenderHeight;
            }

            set
            {
                defaultRenderHeight = value;
            }
        }

        /// <summary>
        /// 横幅を取得・設定します。
        /// </summary>
        internal double RenderWidth
        {
            // Setting this neither touches Width nor moves the item; the callers pair it with a
            // Width assignment and a Center update.
            get
            {
                return renderWidth;
            }

            set
            {
                renderWidth = value;
            }
        }
        
        /// <summary>
        /// 縦幅を取得・設定します。
        /// </summary>
        internal double RenderHeight
        {
            get
            {
                return renderHeight;
            }

            set
            {
                renderHeight = value;
            }
        }
        double currentScaleX = 1;
        
        /// <summary>
        /// 拡大率の横幅を取得・設定します。
        /// </summary>
        private double CurrentScaleX
        {
            get
            {
                return currentScaleX;
            }

            set
            {
                currentScaleX = value;
            }
        }
        double currentScaleY = 1;

        /// <summary>
        /// 拡大率の縦幅を取得・設定します。
        /// </summary>
        private double CurrentScaleY
        {
            get
            {
                return currentScaleY;
            }

            set
            {
                currentScaleY = value;
            }
        }
        
        /// <summary>
        /// ZIndexを取得します。
        /// </summary>
        public int ZIndex
        {
            get
            {
                return zindex;
            }
        }

        // フルスクリーンモードの状態
        internal bool IsFullScreenMode { get; set; }

        /// <summary>
        /// ManipulationDeltaでの動作可能オブジェクトを制御
        /// </summary>
        internal static WorkAreaViewItem CurrentOperationItem
        {
            // The lock covers each get and each set separately, with the claim itself held in the
            // static field.
            get
            {
                lock (_currentOperationItemLock)
                {
                    return _currentOperationItem;
                }
            }
            set
            {
                lock (_currentOperationItemLock)
                {
                    _currentOperationItem = value;
                }
            }
        }

        /// <summary>
        /// Releases the static claim whichever item holds it, so any item can start a manipulation
        /// again.
        /// </summary>
        public static void OperationCurrentItemReset()
        {
            CurrentOperationItem = null;
        }

        /// <summary>
        /// Measures the gap between consecutive releases; it has not run before the first release,
        /// so Elapsed is zero then and the first tap cannot be the second of a pair.
        /// </summary>
        private readonly Stopwatch _doubleTapStopwatch = new Stopwatch();
        /// <summary>
        /// ダブルタップできる最小間隔（ミリ秒）を取得・設定します。
        /// </summary>
        private double DoubleTapTimeFrom = 150;
        /// <summary>
        /// ダブルタップできる最大間隔（ミリ秒）を取得・設定します。
        /// </summary>
        private double DoubleTapTimeTo = System.Windows.Forms.SystemInformation.DoubleClickTime;
        /// <summary>
        /// ダブルタップできる範囲（ピクセル）を取得・設定します。
        /// </summary>
        private double DoubleTapDistance = 40;
        Point moveStartPos = new Point();

        /// <summary>
        /// シートバー以外のドラッグスケール操作中かどうか
        /// </summary>
        public bool IsDragScaleOperating
        {
            // Set true by SetScaleStart and DragResizeStart, and false by SetScaleEnd and
            // SetMaxSize.
            get;
            private set;
        }

        /// <summary>
        /// ボーダー（クリックエリア）のアニメーション中
        /// </summary>
        public bool IsBorderAnimating
        {
            // True only while a storyboard from AnimationStepOverDisplay runs;
            // StartBoundsCheckAnimation does not set it, but its completion handler clears it.
            get;
            private set;
        }

        /// <summary>
        /// sheetの最小サイズを取得設定します。
        /// </summary>
        internal Size ItemMinSize { get; set; }

        /// <summary>
        /// タッチイベント補助クラス。
        /// 冗長タッチなどの判定を行います
        /// </summary>
        private MutliTouchJudgement mutliTouchJudge = new MutliTouchJudgement();

        /// <summary>
        /// 操作モードを示す列挙型
        /// </summary>
        public enum TouchOperation
        {
            None,       // 関係なし
            Scale,      // 拡大縮小
            Move,       // 移動
            Rotate,     // 回転
            PrevPage,   // 前のページをめくる
            NextPage    // 次のページをめくる
        }

        /// <summary>
        /// Topmost,Bottommost
        /// </summary>
        public enum ZIndexStatus
        {
            None,       // 指定なし
            Topmost,    // 最前面に移動
            Bottommost, // 最背面に移動
        }

        /// <summary>
        /// Corner that DragResizeCore keeps in place while resizing; with Center, neither position
        /// switch there matches, so no corner compensation is applied.
        /// </summary>
        public enum BasePos
        {
            TopLeft,
            TopRight,
            BottomLeft,
            BottomRight,
            Center
        }

        /// <summary>
        /// スタック判定の結果を通知するイベント引数です。
        /// </summary>
        public class OnStackedEventArgs
        {
            /// <summary>
            /// Defaults to false; an OnStacked handler sets it to true to stop OnStackCkeck from
            /// restoring the minimum size.
            /// </summary>
            public bool IsStacked { get; set; }
        }

        /// <summary>
        /// フリック動作を通知するイベント引数です。
        /// </summary>
        public class OnFlickedEventArgs : EventArgs
        {
            /// <summary>
            /// Only ApplicationGesture.Left and Right are raised, Left for a negative horizontal
            /// velocity and Right for a positive one.
            /// </summary>
            public ApplicationGesture Gesture { get; set; }
        }

        /// <summary>
        /// 拡大率の変更を通知するイベント引数です。
        /// </summary>
        public class OnScaleChangeEventArgs : EventArgs
        {
            public Point ScaleInfo { get; set; }
        }

        /// <summary>
        /// タッチ操作の開始・終了を通知するイベント引数です。
        /// </summary>
        public class OnTouchOperationEventArgs : EventArgs
        {
            public TouchOperation Operation { get; set; }

            /// <summary>
            /// Copied from isEmulateMode at the moment the event is raised.
            /// </summary>
            public bool IsEmulateMode { get; set; }
        }

        /// <summary>
        /// Zorder順位
        /// </summary>
        public ZIndexStatus CurrentZIndexStatus
        {
            // Written by SetZIndex just before the parent's ZIndexChange is called with this item.
            get;
            set;
        }

        /// <summary>
        /// 慣性の有効・無効
        /// </summary>
        public static bool InertiaEnable
        {
            // Static. When false, an inertial delta after the item has hit a bound completes the
            // manipulation; when true, hitting the edge flips the translation multiplier so the
            // item bounces back.
            get;
            set;
        }

        /// <summary>
        /// 慣性力調整係数
        /// </summary>
        public static double InertiaCoefficient = 1;

        /// <summary>
        /// Defaults for StackableWidth and StackableHeight.
        /// </summary>
        double stackableWidth = 110;
        double stackableHeight = 102;

        /// <summary>
        /// 個別シート配置管理クラス
        /// </summary>
        public ItemLayoutManager CurrentItemLayoutManager
        {
            // Created on first access, so this never returns null and every read returns the same
            // instance.
            get
            {
                if (currentItemLayoutManager == null)
                {
                    currentItemLayoutManager = new ItemLayoutManager();
                }
                return currentItemLayoutManager;
            }
        }

        /// <summary>
        /// WorkAreaViewItemクラスの新しいインスタンスを初期化する。
        /// </summary>
        public WorkAreaViewItem()
        {
            // The centre origin makes rotation turn the item about its middle; the RotateTransform
            // must stay in place because the Orientation callback and DragResizeCore cast
            // RenderTransform to it.
            this.RenderTransformOrigin = new Point(0.5, 0.5);
            this.RenderTransform = new RotateTransform();

            SizeChanged += WorkAreaViewItem_SizeChanged;
            // Mouse and pen each get their own drag path; touch is filtered out of the stylus
            // handlers and handled by the manipulation events below.
            MouseLeftButtonDown += WorkAreaViewItem_MouseDown;
            MouseMove += WorkAreaViewItem_MouseMove;
            MouseLeftButtonUp += WorkAreaViewItem_MouseUp;

            StylusDown += WorkAreaViewItem_StylusDown;
            StylusMove += WorkAreaViewItem_StylusMove;
            StylusUp += WorkAreaViewItem_StylusUp;
            DoubleTouchDown += WorkAreaViewItem_DoubleTouchDown;
            MouseDoubleClick += WorkAreaViewItem_MouseDoubleClick;

            // Required for WPF to raise the manipulation events subscribed below.
            IsManipulationEnabled = true;

            ManipulationStarting += WorkAreaViewItem_ManipulationStarting;
            ManipulationDelta += WorkAreaViewItem_ManipulationDelta;
            ManipulationCompleted += WorkAreaViewItem_ManipulationCompleted;
            ManipulationInertiaStarting += WorkAreaViewItem_ManipulationInertiaStarting;

            // Losing either mouse or pen capture cancels a pending or active drag through
            // WorkAreaViewItem_CapturedChanged.
            IsMouseCapturedChanged += WorkAreaViewItem_CapturedChanged;
            IsStylusCapturedChanged += WorkAreaViewItem_CapturedChanged;

            // Setting the permissions through the properties also initialises their Cur* flags,
            // which would otherwise start false; CanStack and CanAlignment are not set here.
            CanRotate = true;
            CanMove = true;
            CanScale = true;
            CanDragDrop = true;
            CanDoubleTap = true;
            LayoutInfo = new ItemLayoutInfo();
            // The judge decides which operation a touch gesture is, and its decision event becomes
            // OnTouchOperationStart.
            mutliTouchJudge.OnMultitouchActionDecided += MutliTouchJudge_OnMultitouchActionDecided;
            InvalidArea = new List<FrameworkElement>();

            // ローダー、サブツールバー、スクロールビューワーに
            // フォーカスが移ったときに、黄枠が表示されてしまうのを防ぐ
            FocusVisualStyle = null;
            Focusable = false;
        }

        internal void RiseSheetActive()
        {
            OnSheetActive(this, EventArgs.Empty);
        }

        internal void RiseOnSheetDeactive()
        {
            // Releases the manipulation claim only if this item holds it, so deactivating one
            // sheet does not cancel another sheet's operation in progress.
            if (Equals(CurrentOperationItem))
            {
                CurrentOperationItem = null;
            }
            OnSheetDeactive(this, EventArgs.Empty);
        }

        void MutliTouchJudge_OnMultitouchActionDecided(object sender, MutliTouchJudgement.MultitouchActionDecidedEventArgs e)
        {
            // Start is raised when the judge decides the operation, not at ManipulationStarting,
            // so listeners learn which kind of operation began; the matching end is raised in
            // ManipulationCompleted.
            OnTouchOperationEventArgs eventArgs = new OnTouchOperationEventArgs()
            {
                Operation = mutliTouchJudge.CurrentOperation,
                IsEmulateMode = this.isEmulateMode
            };
            OnTouchOperationStart(this, eventArgs);
        }

        /// <summary>
        /// アイテムの回転・移動・拡大縮小を一時的に停止します
        /// </summary>
        public void Pause()
        {
            // Clears every effective permission except stacking and alignment.
            // isEmulate_CurCanDragDrop is set too, so an emulated up arriving during the pause
            // restores false rather than re-enabling drag-drop.
            CurCanRotate = false;
            CurCanMove = false;
            CurCanScale = false;
            CurCanDragDrop = false;
            CurCanDoubleTap = false;
            isEmulate_CurCanDragDrop = CurCanDragDrop;
        }

        /// <summary>
        /// アイテムの回転・移動・拡大縮小を一時停止から復帰します
        /// </summary>
        public void Resume()
        {
            // Restores from the permanent Can* values, so any Cur* change made since Pause, for
            // example by SetStatus, is overwritten.
            CurCanRotate = CanRotate;
            CurCanMove = CanMove;
            CurCanScale = CanScale;
            CurCanDragDrop = CanDragDrop;
            CurCanDoubleTap = CanDoubleTap;
            isEmulate_CurCanDragDrop = CurCanDragDrop;
        }

        /// <summary>
        /// Captures Width and Height rather than the render size, together with Orientation and
        /// Center; the result is stored in LayoutInfo after drags, at manipulation start, by stack
        /// checks and by SetLayout.
        /// </summary>
        internal ItemLayoutInfo GetLayout()
        {
            ItemLayoutInfo li = new ItemLayoutInfo();
            li.Size = new Size(this.Width, this.Height);
            li.Orientation = Orientation;
            li.Center = Center;
            Logger.Debug(li.Size.ToString(), Logger.ClientMethodType.Controls);
            return li;
        }
        internal void SetLayout(ItemLayoutInfo info)
        {
            // Data marked version 1.1 carries a size used as is. Any other version, null included,
            // has its size multiplied by the scale taken from info.Matrix; for example, 300 by 200
            // with a matrix scale of 2 becomes 600 by 400.
            if (info.Verion == "1.1")
            {
                // 後方互換用。右下ClipのMatrixをScale情報なしに読み込んでしまっているため。
                this.Width = info.Size.Width;
                this.Height = info.Size.Height;
            }
            else
            {
                // 動作不良を起こしたバージョンからの対応。ClipのMatrixをScaleデータで読み込みなおしてやる・・・
                Point scale = this.GetMatrixScale(info.Matrix);
                this.Width = info.Size.Width * scale.X;
                this.Height = info.Size.Height * scale.Y;
            }
            
            Orientation = info.Orientation;
            // A fresh RotateTransform replaces the existing one, so the transform matches the
            // restored angle even when Orientation did not change and its callback therefore did
            // not run.
            this.RenderTransform = new RotateTransform(info.Orientation);

            double oldRenderWidth = this.RenderWidth;
            double oldRenderHeight = this.RenderHeight;

            // The render size follows the restored Width and Height times the scale factors,
            // keeping the render fields in step with the layout size.
            RenderWidth = this.Width * currentScaleX;
            RenderHeight = this.Height * currentScaleY;

            if (this.Content != null)
            {
                var workareaCtr = Center;
                Center = new Point(workareaCtr.X + (RenderWidth - oldRenderWidth) * 0.5, workareaCtr.Y + (RenderHeight - oldRenderHeight) * 0.5);
                Center = info.Center;

                OnScaleChangeEventArgs eventarg;
                eventarg = new OnScaleChangeEventArgs() {
                    ScaleInfo = new Point(
                    currentScaleX,
                    currentScaleY)
                };

                // OnScaleChange is raised only when content is present.
                OnScaleChange(this, eventarg);
            }
            
            this.LayoutInfo = GetLayout();
        }

        /// <summary>
        /// Maps the unit x axis through the matrix and measures the signed angle in degrees; a
        /// matrix rotating by 90 maps (1,0) to (0,1) and returns 90. Vector multiplication ignores
        /// the matrix offsets, so translation does not affect the result.
        /// </summary>
        private double GetMatrixRotate(Matrix matrix)
        {
            Vector beforeVector = new Vector(1,0);
            Vector afterVector = Vector.Multiply(beforeVector, matrix);
            return Vector.AngleBetween(beforeVector, afterVector);
        }

        /// <summary>
        /// Undoes the rotation so that the diagonal holds the pure scale: a matrix that scales by 2
        /// and rotates by 90 has M11 = 0, but after Rotate(-90) both M11 and M22 are 2. Matrix is a
        /// struct, so the caller's matrix is unchanged.
        /// </summary>
        private Point GetMatrixScale(Matrix matrix)
        {
            double userAngle = GetMatrixRotate(matrix);
            matrix.Rotate(-userAngle);
            return new Point(matrix.M11, matrix.M22);
        }

        /// <summary>
        /// Snapshot of the permanent and effective flags for double tap, drag-drop, move, rotate
        /// and scale; stack and alignment are not included.
        /// </summary>
        internal ItemStatus GetStatus()
        {
            return new ItemStatus()
            {
                CanDoubleTap = this.CanDoubleTap,
                CurCanDoubleTap = this.CurCanDoubleTap,
                CanDragDrop = this.CanDragDrop,
                CurCanDragDrop = this.CurCanDragDrop,
                CanMove = this.CanMove,
                CurCanMove = this.CurCanMove,
                CanRotate = this.CanRotate,
                CurCanRotate = this.CurCanRotate,
                CanScale = this.CanScale,
                CurCanScale = this.CurCanScale,
            };
        }
        /// <summary>
        /// Each Can* is assigned before its Cur* because the Can* setter overwrites the Cur* flag;
        /// reversing a pair would lose the saved effective value.
        /// </summary>
        internal void SetStatus(ItemStatus status)
        {
            this.CanDoubleTap = status.CanDoubleTap;
            this.CurCanDoubleTap = status.CurCanDoubleTap;
            this.CanDragDrop = status.CanDragDrop;
            this.CurCanDragDrop = status.CurCanDragDrop;
            this.CanMove = status.CanMove;
            this.CurCanMove = status.CurCanMove;
            this.CanRotate = status.CanRotate;
            this.CurCanRotate = status.CurCanRotate;
            this.CanScale = status.CanScale;
            this.CurCanScale = status.CurCanScale;
        }

        /// <summary>
        /// ファイル転送時、回転角度を上下左右に補正します。
        /// </summary>
        internal void FixedAngle()
        {
            // Folds the angle into 0..360 and snaps it to a quarter turn when it lies strictly
            // within 15 degrees of one. For example, -80 becomes 280 and snaps to 270, 370 becomes
            // 10 and snaps to 0, and 40 matches no band and stays 40.
            double angle = Orientation;
            // The C# remainder keeps the sign of the dividend, hence the +360 step for negative
            // results.
            angle %= 360;
            if (angle < 0)
            {
                angle = angle + 360;
            }
            if (angle > 75 && angle < 105)
            {
                angle = 90;
                OutLogWorkareaSheetAutoRotate(angle);
            }
            else if (angle > 165 && angle < 195)
            {
                angle = 180;
                OutLogWorkareaSheetAutoRotate(angle);
            }
            else if (angle > 255 && angle < 285)
            {
                angle = 270;
                OutLogWorkareaSheetAutoRotate(angle);
            }
            else if (angle > 345 && angle < 375)
            {
                angle = 0;
                OutLogWorkareaSheetAutoRotate(angle);
            }
            else if (angle > -15 && angle < 15)
            {
                angle = 0;
                OutLogWorkareaSheetAutoRotate(angle);
            }
            // Orientation is written even when no band matched, so an angle of 400 is still stored
            // as 40.
            Orientation = angle;
        }

        protected override void OnContentChanged(object oldContent, object newContent)
        {
            // Adopts the content's explicit size and resets the size limits whenever the new
            // content is a FrameworkElement; null or other content keeps the old values.
            base.OnContentChanged(oldContent, newContent);
            if (newContent == null)
            {
                return;
            }
            var content = newContent as FrameworkElement;
            if (content == null)
            {
                return;
            }
            this.Width = content.Width;
            this.Height = content.Height;
            // defaultRender* keep the original content size, while the render fields apply the
            // current scale factors.
            defaultRenderWidth = this.Width;
            defaultRenderHeight = this.Height;
            renderWidth = this.Width * currentScaleX;
            renderHeight = this.Height * currentScaleY;
            renderMinWidth = RenderingMinSize.Width;
            renderMinHeight = RenderingMinSize.Height;

            //画面端のサイズを取得
            System.Windows.Size primaryScreenSize = ImageUtility.GetPrimaryScreenSize();

            // With no explicit size, the limit comes from the primary screen: a 1920 by 1080
            // screen with ScaleMax 1.5 gives 2880 by 1620. With explicit 800 by 600 content, the
            // limit is 1200 by 900. A ScaleMax of zero or less switches both cases to the fixed
            // MaxSize.
            if (double.IsNaN(Width))
            {
                if (ScaleMax > 0)
                {
                    renderMaxWidth = primaryScreenSize.Width * ScaleMax;
                    renderMaxHeight = primaryScreenSize.Height * ScaleMax;

                }
                else
                {
                    renderMaxWidth = MaxSize.Width;
                    renderMaxHeight = MaxSize.Height;
                }
            }
            else
            {
                if (ScaleMax > 0)
                {
                    renderMaxWidth = Width * ScaleMax;
                    renderMaxHeight = Height * ScaleMax;
                }
                else
                {
                    renderMaxWidth = MaxSize.Width;
                    renderMaxHeight = MaxSize.Height;
                }
            }

            var eventarg = new OnScaleChangeEventArgs()
            {
                ScaleInfo = new Point(
                currentScaleX,
                currentScaleY)
            };

            OnScaleChange(this, eventarg);
        }

        /// <summary>
        /// Pushes the item's new size down to the content so the content follows every resize made
        /// here, then raises OnWorkAreaItemMaximized with the content, not this item, as sender.
        /// </summary>
        private void WorkAreaViewItem_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var content = Content as FrameworkElement;
            if (content == null)
            {
                return;
            }

            if (e.WidthChanged && content != null)
            {
                content.Width = e.NewSize.Width;
            }
            if (e.HeightChanged && content != null)
            {
                content.Height = e.NewSize.Height;
            }

            OnWorkAreaItemMaximized(Content, EventArgs.Empty);
        }

        private void WorkAreaViewItem_ManipulationInertiaStarting(object sender, ManipulationInertiaStartingEventArgs e)
        {
            // Only the item holding the claim adjusts inertia; any other item returns before
            // changing the behaviours.
            if (!Equals(CurrentOperationItem))
            {
                return;
            }
            // 慣性時に移動方向を固定する
            // ここに移動距離を設定すると性能が悪くなるため
            // ManipulationDeltaに移動量を設定する


            //ファイルをめくる動作
            //めくる動作はタップ処理時に取得できる動作を追う
            if (IsFullScreenMode)
            {
                // WPF reports this velocity in device-independent pixels per millisecond; anything
                // beyond 1 either way counts as a flick, and tapCount is reset so a double tap
                // needs two fresh releases afterwards.
                var vel = e.TranslationBehavior.InitialVelocity; 
                if (vel.X < -1)
                {
                    var eventArgs = new OnFlickedEventArgs()
                    {
                        Gesture = ApplicationGesture.Left
                    };
                    OnFlicked(this, eventArgs);
                    // Gesture Left時　ファイルのめくる動作を行う
                    tapCount = 0;
                }
                else if (e.TranslationBehavior.InitialVelocity.X > 1)
                {
                    var eventArgs = new OnFlickedEventArgs()
                    {
                        Gesture = ApplicationGesture.Right
                    };
                    OnFlicked(this, eventArgs);
                    // Gesture Right時　ファイルのめくる動作を行う
                    tapCount = 0;
                }
            }

            // Inertia is rebuilt from the release velocities, so these decelerations, multiplied
            // by the static InertiaCoefficient, set how far every item coasts; a coefficient of 2
            // doubles both decelerations.
            e.TranslationBehavior = new InertiaTranslationBehavior()
            {
                InitialVelocity = e.InitialVelocities.LinearVelocity,
                DesiredDeceleration = 6.72e-3 / 1  * InertiaCoefficient,
            };

            e.RotationBehavior = new InertiaRotationBehavior()
            {
                InitialVelocity = e.InitialVelocities.AngularVelocity,
                DesiredDeceleration = 0.036 / 1 * InertiaCoefficient,
            };

            e.Handled = true;
        }
        #region エミュレート系関数
        /// <summary>
        /// Saves the current drag-drop permission and forces it on for the synthetic sequence; the
        /// mouse-up handler and EmulateMouseUp both restore the saved value.
        /// </summary>
        public void EmulateMouseDown(MouseButtonEventArgs e)
        {
            isEmulateMode = true;
            isEmulate_CurCanDragDrop = CurCanDragDrop;
            CurCanDragDrop = true;
            WorkAreaViewItem_MouseDown(this, e);
        }
        public void EmulateMouseMove(MouseEventArgs e)
        {
            WorkAreaViewItem_MouseMove(this, e);
        }
        public void EmulateMouseUp(MouseEventArgs e)
        {
            WorkAreaViewItem_MouseUp(this, e);
            CurCanDragDrop = isEmulate_CurCanDragDrop;
            isEmulateMode = false;
        }
        /// <summary>
        /// Same pattern as EmulateMouseDown for pen input; touch devices in the args are still
        /// ignored by the stylus handler.
        /// </summary>
        public void EmulateStylusDown(StylusDownEventArgs e)
        {

            isEmulateMode = true;
            isEmulate_CurCanDragDrop = CurCanDragDrop;
            CurCanDragDrop = true;
            WorkAreaViewItem_StylusDown(this, e);
        }
        public void EmulateStylusMove(StylusEventArgs e)
        {
            WorkAreaViewItem_StylusMove(this, e);
        }
        /// <summary>
        /// StylusUp resets the drag state first, and only then is the saved drag-drop permission
        /// restored.
        /// </summary>
        public void EmulateStylusUp(StylusEventArgs e)
        {
            WorkAreaViewItem_StylusUp(this, e);
            CurCanDragDrop = isEmulate_CurCanDragDrop;
            isEmulateMode = false;
        }
        public void EmulateManipulationInertiaStarting(ManipulationInertiaStartingEventArgs e)
        {
           
            // Calls with several manipulators are dropped entirely. For a single contact, CanMove
            // is forced on and restored afterwards; because the CanMove setter also writes
            // CurCanMove, CurCanMove ends equal to CanMove even if it was cleared before the call.
            if (e.Manipulators.Count() <= 1)
            {
                isEmulateMode = true;
                bool bkCanMove = this.CanMove;
                //一本指のときは強制的にCanMoveしにして処理を通す
                this.CanMove = true;
                WorkAreaViewItem_ManipulationInertiaStarting(this, e);
                this.CanMove = bkCanMove;
                isEmulateMode = false;
            }
        }
        public void EmulateManipulationStarting(ManipulationStartingEventArgs e)
        {
            // Same single-contact wrapper as EmulateManipulationInertiaStarting, applied to
            // manipulation start.
            if (e.Manipulators.Count() <= 1)
            {
                isEmulateMode = true;
                bool bkCanMove = this.CanMove;
                //一本指のときは強制的にCanMoveしにして処理を通す
                this.CanMove = true;
                WorkAreaViewItem_ManipulationStarting(this, e);
                this.CanMove = bkCanMove;
                isEmulateMode = false;
            }
        }
        public void EmulateManipulationDelta(ManipulationDeltaEventArgs e)
        {
            // With two or more manipulators nothing happens, so an emulated pinch can neither
            // scale nor rotate the item.
            if (e.Manipulators.Count() <= 1)
            {
                isEmulateMode = true;
                bool bkCanMove = this.CanMove;
                //一本指のときは強制的にCanMoveしにして処理を通す
                this.CanMove = true;
                WorkAreaViewItem_ManipulationDelta(this, e);
                this.CanMove = bkCanMove;
                isEmulateMode = false;
            }
        }
        public void EmulateManipulationCompleted(ManipulationCompletedEventArgs e)
        {
            // Wrapping the completion makes the drop and end events it raises report IsEmulateMode
            // as true.
            if (e.Manipulators.Count() <= 1)
            {
                isEmulateMode = true;
                bool bkCanMove = this.CanMove;
                //一本指のときは強制的にCanMoveしにして処理を通す
                this.CanMove = true;

                WorkAreaViewItem_ManipulationCompleted(this, e);
                this.CanMove = bkCanMove;
                isEmulateMode = false;
            }
        }
        #endregion

        /// <summary>
        /// Static, so shared by every item: while any item's SetScaleEnd is running, a nested
        /// SetScaleEnd on any item, for example one made from an OnStacked handler, is skipped.
        /// </summary>
        static volatile bool isSetScaleEndCalled = false;
        /// <summary>
        /// シートバー以外の、ドラッグスケールを終了します
        /// </summary>
        public void SetScaleEnd(bool isStackCheck = false)
        {
            // シートバーからコールされたSetScaleEndで
            // ダグスケールの終了が行われ、さらに、
            // 同時にユーザー操作でスケールした場合に、
            // SetScaleEnd(false)のMouseUp、
            // SetScaleEnd(true)ManipulationCompleted（スタック操作判定のため）
            // と同時にコールされると
            // DragResizeEnd関数が重複して呼ばれることになり
            // おかしな挙動となるため、
            // 条件分岐を行う。
            if (!isSetScaleEndCalled)
            {
                isSetScaleEndCalled = true;
                // The stack check runs only when requested, as on the manipulation path; a plain
                // end just clears IsDragScaleOperating.
                if (isStackCheck)
                {
                    OnStackCkeck();
                }
                IsDragScaleOperating = false;
                isSetScaleEndCalled = false;
            }
        }

        /// <summary>
        /// シートバー以外の、ドラッグスケールを開始します
        /// </summary>
        public void SetScaleStart(double paramScale, BasePos basePos = BasePos.TopLeft)
        {
            // Scales both axes by the same factor around the current centre through DoResize; a
            // factor of 1.2 on a 500 by 400 item asks for 600 by 480 before clamping.
            IsDragScaleOperating = true;
            DoResize(paramScale, paramScale, this.Center);
            var eventarg = new OnScaleChangeEventArgs()
            {
                ScaleInfo = new Point(
                currentScaleX,
                currentScaleY)
            };

            OnScaleChange(this, eventarg);
        }

        /// <summary>
        /// シートバー以外でオフセットを指定しドラッグスケールを行います
        /// </summary>
        public void DragResizeStart(double offsetX, double offsetY, BasePos basePos = BasePos.TopLeft, bool isAcpectKeep = false)
        {
            // The offsets are added to the render size; DragResizeCore clamps the result and
            // anchors the chosen corner, and OnScaleChange follows.
            IsDragScaleOperating = true;
            DragResizeCore(offsetX, offsetY, basePos, isAcpectKeep);
            var eventarg = new OnScaleChangeEventArgs()
            {
                ScaleInfo = new Point(
                currentScaleX,
                currentScaleY)
            };

            OnScaleChange(this, eventarg);
        }

        /// <summary>
        /// シートバー以外の、ドラッグスケールを終了します
        /// </summary>
        public void DragResizeEnd(bool isStackCheck = false)
        {
            // Delegates to SetScaleEnd, so it shares the same re-entry guard.
            SetScaleEnd(isStackCheck);
        }

        /// <summary>
        /// 現在のレンダリングサイズの取得処理を行います。
        /// </summary>
        /// <returns></returns>
        public Size GetSizeAfterRotatetransform()
        {
            // Swaps width and height when Orientation lies in the bands around 90 or 270 degrees;
            // values outside 46..315, including negative angles and angles beyond 360, return the
            // unswapped render size.
            if (Orientation > 225 && Orientation <= 315)
            {
                return new Size(DrawingSize.Height ,DrawingSize.Width);
            }

            if (Orientation > 135 && Orientation <= 225)
            {
                return new Size(DrawingSize.Width,DrawingSize.Height);
            }
            if (Orientation > 46 && Orientation <= 135)
            {
                return new Size(DrawingSize.Height, DrawingSize.Width);
            }

            return new Size(DrawingSize.Width, DrawingSize.Height);

        }

        /// <summary>
        /// 角度による変形時のサイズを計算します
        /// </summary>
        /// <returns></returns>
        private Size GetAngleChangeMaxSize()
        {
            // Applies the same bands as GetSizeAfterRotatetransform to the maximum render size, so
            // for a sheet turned to 90 degrees the horizontal limit is the original vertical one.
            Size retSize = new Size();

            double orientation = Orientation;
            if (orientation > 225 && orientation <= 315)
            {
                retSize.Width = renderMaxHeight;
                retSize.Height = renderMaxWidth;
                return retSize;
            }


            if (orientation > 135 && orientation <= 225)
            {
                retSize.Width = renderMaxWidth;
                retSize.Height = renderMaxHeight;
                return retSize;
            }

            if (orientation > 46 && orientation <= 135)
            {
                retSize.Width = renderMaxHeight;
                retSize.Height = renderMaxWidth;
                return retSize;

            }

            retSize.Width = renderMaxWidth;
            retSize.Height = renderMaxHeight;
            return retSize;
        }

        /// <summary>
        /// シートバー以外のドラッグリサイズを直接指定で行います。
        /// 左上・右下起点で拡大縮小します。
        /// </summary>
        internal void DragResizeCore(double aw, double ah, BasePos basePos = BasePos.TopLeft, bool isAcpectKeep = false)
        {
            // Works in render pixels: aw and ah are growth amounts, clamped against the rotated
            // maximum and the minimum, then added to the render size and, multiplied by the
            // render-to-layout ratio, to Width and Height.
            var tg = this;
            var width = tg.Width;
            var height = tg.Height;
            var previousRW = tg.RenderWidth;
            var previousRH = tg.RenderHeight;

            // Ratio of render width to layout width; with a render width of 300 and a Width of
            // 200, 30 pixels of render growth add 45 to Width. After DoResize or SetMaxSize the
            // ratio is 1.
            var scaleAspectRatio = previousRW / width;

            var angle = (tg.RenderTransform as RotateTransform).Angle;
            var radian = angle / 180 * Math.PI;

            //最大変形サイズ
            Size maxSz = GetAngleChangeMaxSize();

            // With aspect keeping, each clamp derives the other offset from the same factor.
            // Render 200 by 100 with aw 400 and a 500 maximum gives aw 300, factor 200/500 = 0.4
            // and ah 100/0.4 - 100 = 150, so the result is 500 by 250 and stays 2:1.
            if (isAcpectKeep)
            {
                #region  逸脱する動作をしたら補正する

                #region 縦横に関わらず最大を超えたら補正する            
                if (tg.RenderWidth + aw > maxSz.Width)
                {
                    aw = maxSz.Width - tg.RenderWidth;
                    var scale = tg.RenderWidth / (tg.RenderWidth + aw);
                    ah = tg.RenderHeight / scale - tg.RenderHeight;
                }
                else if (tg.RenderHeight + ah > maxSz.Height)
                {
                    ah = maxSz.Height - tg.RenderHeight;
                    var scale = tg.RenderHeight / (tg.RenderHeight + ah);
                    aw = tg.RenderWidth / scale - tg.RenderWidth;
                }
                else if (tg.RenderWidth + aw < tg.renderMinWidth && tg.RenderHeight + ah < tg.renderMinHeight)
                {
                    // When both sides would fall below the minimum, the larger layout side is
                    // pinned to its minimum and the other follows proportionally.
                    if (tg.Height > tg.Width)
                    {
                        ah = tg.renderMinHeight - tg.RenderHeight;
                        var scale = tg.RenderHeight / (tg.RenderHeight + ah);
                        aw = tg.RenderWidth / scale - tg.RenderWidth;
                    }
                    else
                    {
                        aw = tg.renderMinWidth - tg.RenderWidth;
                        var scale = tg.RenderWidth / (tg.RenderWidth + aw);
                        ah = tg.RenderHeight / scale - tg.RenderHeight;
                    }
                }
                #endregion

                #region 縦横に関わらず最小未満になったら補正する
                // This second pass re-checks the minimum per side, so a result from the maximum
                // correction that sits under a minimum is raised again, keeping the proportion.
                if (tg.RenderWidth + aw < tg.renderMinWidth)
                {
                    aw = tg.renderMinWidth - tg.RenderWidth;

                    var scale = tg.RenderWidth / (tg.RenderWidth + aw);
                    ah = tg.RenderHeight / scale - tg.RenderHeight;
                }
                else if (tg.RenderHeight + ah < tg.renderMinHeight)
                {
                    ah = tg.renderMinHeight - tg.RenderHeight;
                    var scale = tg.RenderHeight / (tg.RenderHeight + ah);
                    aw = tg.RenderWidth / scale - tg.RenderWidth;
                }

                #endregion
                #endregion
            }
            else
            {
                #region  逸脱する動作をしたら補正する

                #region 最大を超えたら補正する
                // Without aspect keeping, each side is clamped on its own against the rotated
                // maximum and then the minimum, so the minimum wins if the two conflict.
                if (tg.RenderWidth + aw > maxSz.Width)
                {
                    aw = maxSz.Width - tg.RenderWidth;
                }
                #endregion

                #region 最小未満になったら補正する
                if (tg.RenderWidth + aw < tg.renderMinWidth)
                {
                    aw = tg.renderMinWidth - tg.RenderWidth;
                }
                #endregion

                #region 最大を超えたら補正する
                if (tg.RenderHeight + ah > maxSz.Height)
                {
                    ah = maxSz.Height - tg.RenderHeight;
                }
                #endregion

                #region 最小未満になったら補正する
                if (tg.RenderHeight + ah < tg.renderMinHeight)
                {
                    ah = tg.renderMinHeight - tg.RenderHeight;
                }
                #endregion
                #endregion
            }
            // The render size is updated first; Width and Height follow by the same offsets times
            // the ratio.
            tg.RenderHeight += ah;
            tg.Height += (ah * scaleAspectRatio);
            tg.RenderWidth += aw;
            tg.Width += (aw * scaleAspectRatio);

            #region setTopPos

            // The two switches shift Canvas.Top and Canvas.Left so that the chosen corner stays
            // put under the current rotation. At 0 degrees TopLeft moves nothing, so growth goes
            // right and down, while BottomRight subtracts ah from Top and aw from Left to keep the
            // bottom-right corner fixed.
            switch (basePos)
            {
                case BasePos.TopLeft:
                case BasePos.TopRight:

                    // Because the item rotates about its centre, a height change moves the rotated
                    // top edge; the sine and cosine terms cancel that shift for the top corners.
                    Canvas.SetTop(tg, Canvas.GetTop(tg) - 0.5 * ah * (1 - Math.Cos(-radian)));
                    Canvas.SetLeft(tg, Canvas.GetLeft(tg) + ah * 0.5 * Math.Sin(-radian));
                    break;
                case BasePos.BottomLeft:
                case BasePos.BottomRight:

                    Canvas.SetTop(tg, Canvas.GetTop(tg) + -ah * Math.Cos(-radian) + 0.5 * -ah * (1 - Math.Cos(-radian)));
                    Canvas.SetLeft(tg, Canvas.GetLeft(tg) + -ah * Math.Sin(-radian) - 0.5 * -ah * Math.Sin(-radian));
                    break;
                default:
                    break;
            }

            #endregion

            #region setLeftPos
            switch (basePos)
            {
                case BasePos.TopLeft:
                case BasePos.BottomLeft:

                    Canvas.SetTop(tg, Canvas.GetTop(tg) + 0.5 * aw * Math.Sin(radian));
                    Canvas.SetLeft(tg, Canvas.GetLeft(tg) - aw * 0.5 * (1 - Math.Cos(radian)));
                    break;
                case BasePos.TopRight:
                case BasePos.BottomRight:

                    Canvas.SetTop(tg, Canvas.GetTop(tg) + -aw * Math.Sin(radian) - 0.5 * -aw * Math.Sin(radian));
                    Canvas.SetLeft(tg, Canvas.GetLeft(tg) + -aw * Math.Cos(radian) + 0.5 * -aw * (1 - Math.Cos(radian)));
                    break;
                default:
                    break;
            }
            #endregion
            // Center is rebuilt from the new Canvas position and Width/Height, which runs the
            // Center callback and makes position and centre agree; IntoView then keeps part of the
            // item on screen, and the stack preview border is refreshed.
            tg.Center = new Point(Canvas.GetLeft(tg) + Width / 2d, Canvas.GetTop(tg) + Height / 2d);
            tg.IntoView();
            StackingBorderHilight();
        }


        /// <summary>
        /// 最大・最小シートサイズを取得し、設定します。
        /// ExpandOrContractの押下で使用されます
        /// </summary>
        private void SetMinSize()
        {
            // 個別シート配置で、サイズが指定されている場合は
            // そのサイズを使用する
            if (IsScaleResize)
            {
                // Each side is raised to ItemMinSize on its own, and the centre moves by half the
                // growth: render 100 by 200 with a 150 by 150 minimum becomes 150 by 200, with the
                // centre shifted 25 to the right.
                double oldRenderWidth = this.RenderWidth;
                double oldRenderHeight = this.RenderHeight;
                if (RenderWidth < ItemMinSize.Width)
                {
                    RenderWidth = ItemMinSize.Width;
                    Width = ItemMinSize.Width;
                }
                if (RenderHeight < ItemMinSize.Height)
                {
                    RenderHeight = ItemMinSize.Height;
                    Height = ItemMinSize.Height;
                }
                Point localCtr = this.Center;
                Center = new Point(localCtr.X + (RenderWidth - oldRenderWidth) * 0.5, localCtr.Y + (RenderHeight - oldRenderHeight) * 0.5);
                return;
            }
            // Otherwise the sheet is scaled uniformly so its shorter render side reaches the
            // minimum: render 300 by 100 with a minimum height of 150 gives factor 1.5 and 450 by
            // 150, before DoResize clamps.
            if (renderWidth > renderHeight)
            {
                SetScaleStart(ItemMinSize.Height / renderHeight, BasePos.Center);
                // SetScaleEnd without a stack check only clears IsDragScaleOperating, so this does
                // not recurse into OnStackCkeck.
                SetScaleEnd();
            }
            else
            {
                SetScaleStart(ItemMinSize.Width / renderWidth, BasePos.Center);
                SetScaleEnd();
            }
        }

        /// <summary>
        /// シートの最大コンテンツサイズをセットします
        /// </summary>
        /// <param name="maxSheetSize">最大のシートサイズ(viewboxのサイズを入れなければ駄目)</param>
        /// <param name="currentMonitorInfo">シートアクテャブル先の画面の領域</param>
        public void SetMaxSize(Size maxSheetSize, Rect currentMonitorInfo, bool isKeepAspectRatio = false, bool isRotated = false)
        {
            // Sets the render size and the layout size together, so the ratio DragResizeCore later
            // uses becomes 1.
            var newItem = this;
            newItem.IsDragScaleOperating = false;
            // Keeps the Width/Height ratio and fits the item inside the box: 400 by 300 (ratio
            // about 1.33) in 1920 by 1000 becomes about 1333 by 1000, because 1000 times 1.33
            // still fits within the width.
            if (isKeepAspectRatio)
            {
                double aspect = newItem.Width / newItem.Height;

                if ((maxSheetSize.Height * aspect) <= maxSheetSize.Width)
                {
                    newItem.Width = newItem.renderWidth = maxSheetSize.Height * aspect;
                    newItem.Height = newItem.renderHeight = maxSheetSize.Height;
                }
                else
                {
                    newItem.Width = newItem.renderWidth = maxSheetSize.Width;
                    newItem.Height = newItem.renderHeight = maxSheetSize.Width / aspect;
                }
            }
            else
            {
                // Without aspect keeping, the item takes the box size exactly; the content must
                // then be a SheetBase, whose viewbox is switched to Fill so the content stretches
                // to the new ratio.
                newItem.Width = newItem.renderWidth = maxSheetSize.Width;
                newItem.Height = newItem.renderHeight = maxSheetSize.Height;
                SheetBase sheetBase = newItem.Content as SheetBase;
                Viewbox viewbox = sheetBase.GetViewBoxParts();
                viewbox.Stretch = Stretch.Fill;
            }

            // When rotated, the half-dimensions are swapped because the box is given in unrotated
            // terms; in both cases the centre is offset by the monitor rectangle's origin, so the
            // item's extent starts at that origin.
            if (isRotated)
            {
                newItem.Center = new Point(maxSheetSize.Height * 0.5 + currentMonitorInfo.X, (maxSheetSize.Width * 0.5) + currentMonitorInfo.Y);
            }
            else
            {
                newItem.Center = new Point(maxSheetSize.Width * 0.5 + currentMonitorInfo.X, maxSheetSize.Height * 0.5 + currentMonitorInfo.Y);
            }
        }

        internal void OnStackCkeck()
        {
            // When stacking is disabled, the only effect is clearing the border at the end.
            if (this.EnabledStackView)
            {
                // Stack candidates are items within the stackable size, or with either side within
                // SheetToStackSize. With the defaults, 160 by 300 qualifies because 160 <= 165,
                // while 200 by 300 does not.
                if ((renderWidth <= StackableWidth && renderHeight < StackableHeight) || 
                    (renderWidth <= SheetToStackSize.Width || renderHeight < SheetToStackSize.Height))
                {
                    var eventArgs = new OnStackedEventArgs();
                    OnStacked(this, eventArgs);

                    // If no handler stacked the item, it is restored to the minimum size only when
                    // both render sides are below a positive ItemMinSize; a single small side
                    // leaves it as it is.
                    if (!eventArgs.IsStacked)
                    {
                        if (ItemMinSize.Height > 0 && ItemMinSize.Width > 0)
                        {
                            // スタックビューの幅か高さが狭いとき、
                            // かつ、サイズが最低規定サイズより小さいときだけ
                            // シートを最小サイズに戻す
                            if (this.renderWidth < ItemMinSize.Width)
                            {
                                if (this.renderHeight < ItemMinSize.Height)
                                {
                                    SetMinSize();
                                    this.LayoutInfo = GetLayout();
                                }
                            }
                        }
                    }
                }
                else
                {
                    // For items too large to stack, the same restore applies, followed here by
                    // clearing the border and returning early; otherwise LayoutInfo is refreshed.
                    if (ItemMinSize.Height > 0 && ItemMinSize.Width > 0)
                    {
                        // スタックビューの幅か高さが狭いとき、
                        // かつ、サイズが最低規定サイズより小さいときだけ
                        // シートを最小サイズに戻す
                        if (this.renderWidth < ItemMinSize.Width)
                        {
                            if (this.renderHeight < ItemMinSize.Height)
                            {
                                SetMinSize();
                                this.LayoutInfo = GetLayout();
                                ClearContentBorder();
                                return;
                            }
                        }
                    }
                    this.LayoutInfo = GetLayout();
                }
            }
            // Clears the stack preview border drawn during resizing.
            ClearContentBorder();
        }
        /// <summary>
        /// 中央を基点に拡大率を指定して拡縮します
        /// </summary>
        public void SetScale(double paramScaleX, double paramScaleY)
        {
            // 中央ベースで拡縮
            DoResize(paramScaleX, paramScaleY, this.Center);
        }

        public void SetScale(Point paramScale)
        {
            // 中央ベースで拡縮
            DoResize(paramScale.X, paramScale.Y, this.Center);
        }

        /// <summary>
        /// 拡大率を反映します
        /// </summary>
        /// <param name="ctr">適応されたあとのアイテムの座標</param>
        private void DoResize(double scaleX, double scaleY, Point ctr)
        {
            // Multiplies the render size by the factors, then clamps while keeping the aspect:
            // render 1000 by 500 times 2 against a 1500 maximum width gives 1500 by 750, because
            // the factor 1500/1000 is applied to both sides.
            double aspect;
            double oldRenderWidth = RenderWidth;
            double oldRenderHeight = RenderHeight;
            double newRenderWidth = RenderWidth * scaleX;
            double newRenderHeight = RenderHeight * scaleY;

            //最大変形サイズ
            Size maxSz = GetAngleChangeMaxSize();

            // ペンツールなどで指定した最大・最小サイズに制限
            if (newRenderWidth > maxSz.Width)
            {
                newRenderWidth = maxSz.Width;
                aspect = maxSz.Width / RenderWidth;
                newRenderHeight = RenderHeight * aspect;
            }
            else if (newRenderHeight > maxSz.Height)
            {
                newRenderHeight = maxSz.Height;
                aspect = maxSz.Height / RenderHeight;
                newRenderWidth = RenderWidth * aspect;
            }
            else if (newRenderWidth < renderMinWidth && newRenderHeight < renderMinHeight)
            {
                // The minimum correction applies only when both new sides are below the minimum,
                // so with a 150 by 150 minimum a 400 by 100 result is accepted unchanged.
                if (Height > Width)
                {
                    newRenderHeight = renderMinHeight;
                    aspect = renderMinHeight / RenderHeight;
                    newRenderWidth = RenderWidth * aspect;
                }
                else
                {
                    newRenderWidth = renderMinWidth;
                    aspect = renderMinWidth / RenderWidth;
                    newRenderHeight = RenderHeight * aspect;
                }
            }
            RenderWidth = newRenderWidth;
            RenderHeight = newRenderHeight;
            // Width and Height are set equal to the render size, which resets the render-to-layout
            // ratio to 1.
            Width = newRenderWidth;
            Height = newRenderHeight;
            Point localCtr = ctr;
            Center = new Point(localCtr.X + (newRenderWidth - oldRenderWidth) * 0.5, localCtr.Y + (newRenderHeight - oldRenderHeight) * 0.5);
            
            Center = localCtr;
            StackingBorderHilight();
        }

        /// <summary>
        /// z-orderを設定します。
        /// </summary>
        /// <param name="currZIndexStatus"></param>
        public void SetZIndex(ZIndexStatus currZIndexStatus)
        {
            // The status is stored first and ZIndexChange is then called with this item; with any
            // other parent nothing changes, not even CurrentZIndexStatus.
            var scatterView = this.Parent as ScatterView;
            if(scatterView != null)
            {
                CurrentZIndexStatus = currZIndexStatus;
                scatterView.ZIndexChange(this);
            }
        }
        

        /// <summary>
        /// Per-axis multiplier applied to manipulation translation; a component flips to -1 when an
        /// inertial move hits a bound with InertiaEnable set, and it is reset to (1,1) on each
        /// mouse, touch or pen down.
        /// </summary>
        private Vector m = new Vector(1, 1);

        private void WorkAreaViewItem_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            // While SheetBase reports a sheet manipulation in progress, items ignore deltas.
            if (IsSheetManipulation())
            {
                return;
            }
            // Any item other than the claim holder ends its manipulation at once, so only one item
            // moves at a time.
            if (!Equals(CurrentOperationItem))
            {
                e.Complete();
                return;
            }

            var tg = sender as WorkAreaViewItem;
            if (tg == null || tg.Parent == null)
            {
                return;
            }

            // Deltas are applied to the centre read at the start of this delta, since the
            // manipulation container is the parent and each translation is a per-delta amount.
            Point manipulationOcurCenter = Center;

            // With four or more contacts, the gesture is reported as a pinch and nothing else
            // happens: a delta scale of 1 or less counts as pinch-in, above 1 as pinch-out.
            if (e.DeltaManipulation.Scale.X <= 1 && e.Manipulators.Count() >= 4)
            {
                OnFourPointPinchIn(sender as WorkAreaViewItem, e);
                return;
            }
            if (e.DeltaManipulation.Scale.X >= 1 && e.Manipulators.Count() >= 4)
            {
                OnFourPointPinchOut(sender as WorkAreaViewItem, e);
                return;
            }
            // Only the branch matching the judge's verdict runs below, so a gesture judged as a
            // move neither scales nor rotates.
            var cupOpe = mutliTouchJudge.Judges(e);

            //フリックしたらまずe.complete()して余計なフリックの動作を塞ぐ
            if (cupOpe == WorkAreaViewItem.TouchOperation.PrevPage ||
                cupOpe == WorkAreaViewItem.TouchOperation.NextPage)
            {
                // Flick verdicts end the manipulation at once, so no further movement follows.
                e.Complete();
            }

            // スケール（縮小はSmal->Big）
            if (tg.CurCanScale && cupOpe == TouchOperation.Scale && !IsFullScreenMode)
            {
                // The larger of the two scale factors drives a uniform resize about the centre
                // from before the delta; the translation is applied only if it crosses a bound,
                // because IsAlwaysMove is false.
                double scale = Math.Max(e.DeltaManipulation.Scale.X, e.DeltaManipulation.Scale.Y);
                DoResize(scale, scale, manipulationOcurCenter);
                Point setNCtr = new Point(manipulationOcurCenter.X + e.DeltaManipulation.Translation.X * m.X,
                            manipulationOcurCenter.Y + e.DeltaManipulation.Translation.Y * m.Y);
                var scatterView = tg.Parent as ScatterView;
                WorkAreaViewItem_ProtrudeControl(e, tg, setNCtr, scatterView, false);
            }

            // 移動
            if (tg.CurCanMove &&
                 cupOpe == TouchOperation.Move &&
                 !IsFullScreenMode)
            {
                // Translation is multiplied by m, whose components turn negative after an inertial
                // bounce, which reverses the remaining inertial travel on that axis.
                Point setNCtr = new Point(manipulationOcurCenter.X + e.DeltaManipulation.Translation.X * m.X,
                    manipulationOcurCenter.Y + e.DeltaManipulation.Translation.Y * m.Y);

                var scatterView = tg.Parent as ScatterView;
                WorkAreaViewItem_ProtrudeControl(e, tg, setNCtr, scatterView, true);
                if (scatterView != null)
                {
                    // The manipulation origin is in parent coordinates, so it is mapped to screen
                    // coordinates through the ScatterView.
                    DragDropedEventArgs eventarg = new DragDropedEventArgs(scatterView.PointToScreen(e.ManipulationOrigin));
                    eventarg.IsMoveOperation = mutliTouchJudge.CurrentOperation == TouchOperation.Move;
                    eventarg.IsInertial = e.IsInertial;
                    eventarg.IsEmulateMode = this.isEmulateMode;
                    OnMoved(this, eventarg);
                }

            }

            if (tg.CurCanRotate && cupOpe == TouchOperation.Rotate && !IsFullScreenMode)
            {
                // Rotation accumulates without wrapping; FixedAngle folds and snaps it when the
                // manipulation completes.
                tg.Orientation += e.DeltaManipulation.Rotation;
            }

            // With inertia disabled, an inertial delta after a bound hit ends the manipulation, so
            // the item stops at the edge.
            if (e.IsInertial && isComplete && !InertiaEnable)
            {
                e.Complete();
            }

            e.Handled = true;
        }

        /// <summary>
        /// 目標の座標位置との座標判定を行い、画面外に超過する場合は座標を補正します
        /// </summary>
        private void WorkAreaViewItem_ProtrudeControl(ManipulationDeltaEventArgs e, WorkAreaViewItem element, Point setNCtr, ScatterView sv, bool IsAlwaysMove)
        {
            // borderX is how far the centre may pass the left or right edge while ProtrudeSize
            // stays visible: half the drawn extent minus ProtrudeSize. For width 400 and
            // ProtrudeSize 100 it is 100, so the centre may reach -100. Only exact angles of 0,
            // 90, 180 and 270 get a margin; other angles keep the centre inside the parent.
            double borderX = 0;
            if (element.DrawingSize.Width > ProtrudeSize)
            {
                if (element.Orientation == 0 || element.Orientation == 180)
                {
                    borderX = element.DrawingSize.Width - ProtrudeSize - element.DrawingSize.Width / 2;
                }
            }
            if (element.DrawingSize.Height > ProtrudeSize)
            {
                if (element.Orientation == 90 || element.Orientation == 270)
                {
                    borderX = element.DrawingSize.Height - ProtrudeSize - element.DrawingSize.Height / 2;
                }
            }

            // A centre past the bound is pulled back to it; with inertia enabled the matching m
            // component flips so the coast bounces, and isComplete records the hit. The right and
            // bottom bounds are placed one pixel inside.
            if (setNCtr.X < -borderX)
            {
                setNCtr.X = -borderX;
                if (WorkAreaViewItem.InertiaEnable && e.IsInertial)
                {
                    m.X *= -1;
                }
                isComplete = true;
                if (!IsAlwaysMove)
                {
                    element.Center = setNCtr;
                }
            }
            else if (sv != null && setNCtr.X >= sv.ActualWidth + borderX)
            {
                setNCtr.X = sv.ActualWidth + borderX - 1.0;
                if (WorkAreaViewItem.InertiaEnable && e.IsInertial)
                {
                    m.X *= -1;
                }
                isComplete = true;
                if (!IsAlwaysMove)
                {
                    element.Center = setNCtr;
                }
            }
            // The vertical margin is computed the same way, using the height at 0 and 180 degrees
            // and the width at 90 and 270.
            double borderY = 0;
            if (element.DrawingSize.Height > ProtrudeSize)
            {
                if (element.Orientation == 0 || element.Orientation == 180)
                {
                    borderY = element.DrawingSize.Height - ProtrudeSize - element.DrawingSize.Height / 2;
                }
            }
            if (element.DrawingSize.Width > ProtrudeSize)
            {
                if (element.Orientation == 270 || element.Orientation == 90)
                {
                    borderY = element.DrawingSize.Width - ProtrudeSize - element.DrawingSize.Width / 2;
                }
            }

            if (setNCtr.Y < -borderY)
            {
                setNCtr.Y = -borderY;
                if (WorkAreaViewItem.InertiaEnable && e.IsInertial)
                {
                    m.Y *= -1;
                }
                isComplete = true;
                if (!IsAlwaysMove)
                {
                    element.Center = setNCtr;
                }
            }
            else if (sv != null && setNCtr.Y >= sv.ActualHeight + borderY)
            {
                setNCtr.Y = sv.ActualHeight + borderY - 1.0;
                if (WorkAreaViewItem.InertiaEnable && e.IsInertial)
                {
                    m.Y *= -1;
                }
                isComplete = true;
                if (!IsAlwaysMove)
                {
                    element.Center = setNCtr;
                }
            }

            // ドラッグで慣性が働いていても、中央値が常に取得できるようにするため
            if (IsAlwaysMove)
            {
                // In move mode the centre is always written, whether or not it was clamped.
                element.Center = setNCtr;
            }
        }

        /// <summary>
        /// マニピュレーション開始時の処理
        /// </summary>
        private void WorkAreaViewItem_ManipulationStarting(object sender, ManipulationStartingEventArgs e)
        {
            if (IsSheetManipulation())
            {
                return;
            }
            // A sheet-level manipulation, another item holding the claim, or this item being
            // hidden each prevents the claim from being taken.
            if (CurrentOperationItem != null && !CurrentOperationItem.Equals(this))
            {
                return;
            }
            if (this.IsVisible == false)
            {
                return;
            }
            CurrentOperationItem = this;

            manipulationStartingCenter = Center;
            var sv = this.Parent as ScatterView;
            if (sv != null)
            {
                // Making the parent the container puts manipulation coordinates in the
                // ScatterView's space, which the delta handler compares against its ActualWidth
                // and ActualHeight.
                e.ManipulationContainer = this.Parent as IInputElement;

                sv.ZIndexChange(sender);

                // LayoutInfo is captured before the operation changes the item.
                LayoutInfo = GetLayout();
            }

            // The bound-hit state and the gesture classification start fresh for every
            // manipulation.
            isComplete = false;
            mutliTouchJudge.Reset();
            e.Handled = true;
        }

        /// <summary>
        /// 終了時のイベント
        /// </summary>
        /// <param name="e"></param>
        private void WorkAreaViewItem_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            if (IsSheetManipulation())
            {
                return;
            }
            // Only the claim holder finishes the operation; other items, and any sheet-level
            // manipulation, return without side effects.
            if (!Equals(CurrentOperationItem))
            {
                return;
            }


            /*
                不整合な角度を整理する
                90,180,-90といった角度変化を起こした場合
                約８～１５度の不整合な角度が生まれることがある
                上記を補正する処理
            */
            FixedAngle();

            //最大変形サイズ
            Size maxSz = GetAngleChangeMaxSize();
            // After snapping, a quarter turn can swap which limit applies, so the size is scaled
            // back under the rotated maximum: a Width of 1600 against a 1200 limit gives factor
            // 0.75.
            double scale = 1.0;
            if (this.Width > maxSz.Width)
            {
                scale = maxSz.Width / this.Width;
            }
            else if (this.Height > maxSz.Height)
            {
                scale = maxSz.Height / this.Height;
            }
            if (scale != 1)
            {
                DoResize(scale, scale, Center);
            }
            bool sourceFromSheetBar = false;
            if (!(e.OriginalSource is Border) ||
                WorkAreaViewItem.IgnoreSheetBarCalls != System.Convert.ToInt32((e.OriginalSource as FrameworkElement).Tag))
            {
                sourceFromSheetBar = true;
            }
            // The stack check runs before the drop is reported and before the claim is released.
            OnStackCkeck();
            var scatterView = this.Parent as ScatterView;
            if (scatterView != null)
            {
                // Touch drops are reported with device id 1.
                SendOnDragDroped(scatterView.PointToScreen(e.ManipulationOrigin), 1, TabletDeviceType.Touch, sourceFromSheetBar);
            }
            // The operation is read before the judge is reset below, so the end event reports the
            // operation that just finished.
            OnTouchOperationEventArgs eventArgs = new OnTouchOperationEventArgs()
            {
                Operation = mutliTouchJudge.CurrentOperation,
                IsEmulateMode = this.isEmulateMode
            };
            OnTouchOperationEnd(this, eventArgs);
            //すべてのアイテムの操作中アイテム判定を解除する
            CurrentOperationItem = null;
            mutliTouchJudge.Reset();
        }

        /// <summary>
        /// ドロップ完了を通知します
        /// </summary>
        private void SendOnDragDroped(Point point, int id, TabletDeviceType type, bool sourceFromSheetBar = false)
        {
            // A parent other than ScatterView reports the point (-1, -1).
            DragDropedEventArgs eventArgs = null;
            if (this.Parent != null && this.Parent is ScatterView)
            {
                eventArgs = new DragDropedEventArgs(point, id);
            }
            else
            {
                eventArgs = new DragDropedEventArgs(new Point(-1, -1), id);
            }
            eventArgs.sourceFromSheetBar = sourceFromSheetBar;
            // Drops landing on a visible InvalidArea element are swallowed, and no event is
            // raised.
            if (!InvalidAreaCheck(this.PointFromScreen(point)))
            {
                // Pen drops always count as moves; touch drops count as moves only if the judge
                // classified the gesture as one.
                if (type == TabletDeviceType.Stylus)
                {
                    eventArgs.IsMoveOperation = true;
                }
                else
                {
                    eventArgs.IsMoveOperation = mutliTouchJudge.CurrentOperation == TouchOperation.Move;
                }
                eventArgs.Device = type == TabletDeviceType.Touch ? DragDropedEventArgs.DeviceType.Touch : DragDropedEventArgs.DeviceType.Stylus;
                eventArgs.IsEmulateMode = this.isEmulateMode;
                OnDragDroped(this, eventArgs);
            }
        }

        private void WorkAreaViewItem_MouseDown(object sender, MouseEventArgs e)
        {
            // Mouse events promoted from pen or touch carry a StylusDevice and are ignored,
            // leaving that input to the stylus and manipulation handlers; a fixed z-order disables
            // mouse dragging altogether.
            if (e.StylusDevice != null || this.IsZorderFix)
            {
                return;
            }

            // マウスキャプチャ
            CaptureMouse();

            OutLogWorkareaSheet(WorkAreaViewItem.TouchOperation.Move, "Start", "Mouse");
            // Resets the bounce multiplier for the new gesture.
            m = new Vector(1, 1);
            dragStartPos = e.GetPosition((IInputElement)this);
            // タッチドラッグと競合しないように
            if (!isDragDrop && CurCanDragDrop)
            {
                // A drag is armed only when none is running and drag-drop is currently allowed;
                // the move handler starts it once the pointer passes MouseDragDistance.
                prepareDragDrop = true;
            }
            else
            {
                prepareDragDrop = false;
            }

            // Clicking an item brings it forward through its parent's z-order handling.
            var sv = this.Parent as ScatterView;
            if (sv != null)
            {
                // アクティブなアイテムによって、Z Orderを変更
                sv.ZIndexChange(sender);
            }
        }

        private void WorkAreaViewItem_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.StylusDevice != null || this.IsZorderFix)
            {
                return;
            }
            var wai = sender as WorkAreaViewItem;
            if (wai == null)
            {
                return;
            }
            var scatterView = wai.Parent as ScatterView;

            Point pt = e.GetPosition((IInputElement)scatterView);

            if (isDragDrop)
            {
                // The margins mirror WorkAreaViewItem_ProtrudeControl, but here borderX is
                // computed from the height at 0 and 180 degrees and is passed to CheckBounds as
                // collisionHeight, so it widens the vertical bounds; borderY likewise widens the
                // horizontal ones.
                double borderX = 0;
                if (wai.DrawingSize.Height > ProtrudeSize)
                {
                    if (wai.Orientation == 0 || wai.Orientation == 180)
                    {
                        borderX = wai.DrawingSize.Height - ProtrudeSize - wai.DrawingSize.Height / 2;
                    }
                }
                if (wai.DrawingSize.Width > ProtrudeSize)
                {
                    if (wai.Orientation == 270 || wai.Orientation == 90)
                    {
                        borderX = wai.DrawingSize.Width - ProtrudeSize - wai.DrawingSize.Width / 2;
                    }
                }
                double borderY = 0;
                if (wai.DrawingSize.Width > ProtrudeSize)
                {
                    if (wai.Orientation == 0 || wai.Orientation == 180)
                    {
                        borderY = wai.DrawingSize.Width - ProtrudeSize - wai.DrawingSize.Width / 2;
                    }
                }
                if (wai.DrawingSize.Height > ProtrudeSize)
                {
                    if (wai.Orientation == 90 || wai.Orientation == 270)
                    {
                        borderY = wai.DrawingSize.Height - ProtrudeSize - wai.DrawingSize.Height / 2;
                    }
                }

                // CheckBounds returns a correction that is added to the target centre: with a
                // 1000-wide parent and a horizontal margin of 100, a target X of 1200 is corrected
                // by -100 to 1100.
                Point moveCtr = new Point(pt.X + pointDiff.X, pt.Y + pointDiff.Y);
                Point diffCtr = CheckBounds(moveCtr, borderX, borderY);
                moveCtr.Offset(diffCtr.X, diffCtr.Y);
                Center = moveCtr;
                if (this.Parent != null && this.Parent is ScatterView)
                {
                    DragDropedEventArgs eventarg = new DragDropedEventArgs(this.PointToScreen(e.GetPosition((IInputElement)this)));
                    eventarg.IsMoveOperation = true;
                    eventarg.IsEmulateMode = this.isEmulateMode;
                    OnMoved(this, eventarg);
                }
            }
            else
            {
                // マウスの移動距離によって、ドラッグかを判定
                Point now = e.GetPosition((IInputElement)this);
                // Movement past MouseDragDistance on either axis starts the drag, but only if it
                // was armed at mouse down.
                if (Math.Abs(now.X - dragStartPos.X) > MouseDragDistance ||
                    Math.Abs(now.Y - dragStartPos.Y) > MouseDragDistance)
                {
                    if (prepareDragDrop)
                    {
                        // Records the grab offset once, at drag start, in parent coordinates.
                        pointDiff = new Point(wai.Center.X - pt.X, wai.Center.Y - pt.Y);
                        moveStartPos = e.GetPosition(scatterView);
                        isDragDrop = true;
                        prepareDragDrop = false;
                    }
                }
            }
        }

        private void WorkAreaViewItem_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.StylusDevice != null || this.IsZorderFix)
            {
                return;
            }
            OutLogWorkareaSheet(WorkAreaViewItem.TouchOperation.Move, "End", "Mouse");
            // A drop is reported only for an active drag while drag-drop is still allowed, and the
            // release point is tested against InvalidArea first.
            if (isDragDrop && CurCanDragDrop)
            {
                if (!InvalidAreaCheck(e.GetPosition((IInputElement)this)))
                {

                    DragDropedEventArgs eventArgs = null;
                    if (this.Parent != null && this.Parent is ScatterView)
                    {
                        eventArgs = new DragDropedEventArgs(this.PointToScreen(e.GetPosition((IInputElement)this)), WorkAreaViewItem.DEVICE_ID_MOUSE);
                    }
                    else
                    {
                        eventArgs = new DragDropedEventArgs(new Point(-1, -1), WorkAreaViewItem.DEVICE_ID_MOUSE);
                    }
                    eventArgs.IsMoveOperation = true;
                    eventArgs.Device = DragDropedEventArgs.DeviceType.Mouse;
                    eventArgs.IsEmulateMode = this.isEmulateMode;
                    OnDragDroped(this, eventArgs);
                }
                // The layout is captured even when the drop was swallowed.
                LayoutInfo = GetLayout();
                isDragDrop = false;
            }
            prepareDragDrop = false;

            // During an emulated sequence the saved drag-drop permission is restored here, before
            // EmulateMouseUp restores it again.
            if (isEmulateMode)
            {
                CurCanDragDrop = isEmulate_CurCanDragDrop;
            }
            isEmulateMode = false;
            // Releasing capture fires CapturedChanged, which clears the drag flags once more.
            ReleaseMouseCapture();
        }

        private void WorkAreaViewItem_CapturedChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only a change from captured to not captured cancels; this also happens when another
            // element takes the capture, which stops the drag without a drop event.
            if ((bool)e.OldValue)
            {
                if (!(bool)e.NewValue)
                {
                    isDragDrop = false;
                    prepareDragDrop = false;
                }
            }
        }

        private void WorkAreaViewItem_StylusDown(object sender, StylusDownEventArgs e)
        {
            // Z-order changes for every contact, touch included, before the touch filter below.
            var sv = this.Parent as ScatterView;
            if (sv != null)
            {
                //z orderの操作はすべてタッチで行う
                sv.ZIndexChange(sender);
            }

            // Touch contacts only reset the bounce multiplier; their movement is left to the
            // manipulation handlers.
            if (e.StylusDevice.TabletDevice.Type == TabletDeviceType.Touch)
            {
                m = new Vector(1, 1);
            }

            // タッチは無視
            if (e.StylusDevice == null ||
                e.StylusDevice.TabletDevice.Type == TabletDeviceType.Touch || this.IsZorderFix)
            {
                return;
            }
            Logger.Debug("WorkAreaViewItem_StylusDown", Logger.ClientMethodType.Controls);
            // Capture is taken on the element the pen actually hit, which may be a child of this
            // item, and that element is kept for release.
            tap = e.Device.Target;
            tap.CaptureStylus();

            m = new Vector(1, 1);
            dragStartPos = e.GetPosition((IInputElement)this);

            // Counts the touches over the item plus the pen points in this event; a second contact
            // cancels an active drag, and a drag is armed only for a single contact.
            int countTouch = this.TouchesOver.Count() + e.GetStylusPoints(this).Count();

            // タッチやペン２本以上だったらキャンセル
            if (countTouch >= 2 && isDragDrop)
            {
                isDragDrop = false;
                prepareDragDrop = false;
            }
            if (!isDragDrop && countTouch == 1 && CurCanDragDrop)
            {
                prepareDragDrop = true;
            }
            else
            {
                prepareDragDrop = false;
            }
        }

        private void WorkAreaViewItem_StylusMove(object sender, StylusEventArgs e)
        {
            if (e.StylusDevice == null ||
                e.StylusDevice.TabletDevice.Type == TabletDeviceType.Touch || this.IsZorderFix)
            {
                return;
            }

            var wai = sender as WorkAreaViewItem;
            if (wai == null)
            {
                return;
            }
            var scatterView = wai.Parent as ScatterView;
            // Without a ScatterView parent, the pen capture is released and the move is ignored.
            if (scatterView == null)
            {
                if (tap != null)
                {
                    tap.ReleaseStylusCapture();
                }

                return;
            }

            int countTouch;
            if (e.StylusDevice.TabletDevice.Type == TabletDeviceType.Touch)
            {
                countTouch = this.TouchesOver.Count();
            }
            else
            {
                countTouch = e.GetStylusPoints(this).Count();
            }

            Point pt = e.GetPosition((IInputElement)scatterView);

            if (isDragDrop)
            {
                // Same margin calculation and CheckBounds correction as the mouse move path.
                double borderX = 0;
                if (wai.DrawingSize.Height > ProtrudeSize)
                {
                    if (wai.Orientation == 0 || wai.Orientation == 180)
                    {
                        borderX = wai.DrawingSize.Height - ProtrudeSize - wai.DrawingSize.Height / 2;
                    }
                }
                if (wai.DrawingSize.Width > ProtrudeSize)
                {
                    if (wai.Orientation == 270 || wai.Orientation == 90)
                    {
                        borderX = wai.DrawingSize.Width - ProtrudeSize - wai.DrawingSize.Width / 2;
                    }
                }
                double borderY = 0;
                if (wai.DrawingSize.Width > ProtrudeSize)
                {
                    if (wai.Orientation == 0 || wai.Orientation == 180)
                    {
                        borderY = wai.DrawingSize.Width - ProtrudeSize - wai.DrawingSize.Width / 2;
                    }
                }
                if (wai.DrawingSize.Height > ProtrudeSize)
                {
                    if (wai.Orientation == 90 || wai.Orientation == 270)
                    {
                        borderY = wai.DrawingSize.Height - ProtrudeSize - wai.DrawingSize.Height / 2;
                    }
                }

                Point moveCtr = new Point(pt.X + pointDiff.X, pt.Y + pointDiff.Y);
                Point diffCtr = CheckBounds(moveCtr, borderX, borderY);
                moveCtr.Offset(diffCtr.X, diffCtr.Y);
                Center = moveCtr;
                if (this.Parent != null && this.Parent is ScatterView)
                {
                    DragDropedEventArgs eventarg = new DragDropedEventArgs(this.PointToScreen(e.GetPosition((IInputElement)this)));
                    eventarg.IsMoveOperation = true;
                    eventarg.IsEmulateMode = this.isEmulateMode;
                    OnMoved(this, eventarg);
                }
            }
            else
            {
                // The pen uses the system's separate horizontal and vertical drag distances
                // instead of the static MouseDragDistance.
                Point p1 = e.GetPosition((IInputElement)this);

                // スタイラスの移動距離によってドラッグ動作中
                if (Math.Abs(p1.X - dragStartPos.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(p1.Y - dragStartPos.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    if (prepareDragDrop)
                    {
                        pointDiff = new Point(wai.Center.X - pt.X, wai.Center.Y - pt.Y);
                        moveStartPos = e.GetPosition(scatterView);
                        isDragDrop = true;
                        prepareDragDrop = false;
                    }
                }
            }
        }

        private void WorkAreaViewItem_StylusUp(object sender, StylusEventArgs e)
        {
            // Pen and touch releases both reach this point; only pen releases report a drop, but
            // both count toward double taps.
            if (e.StylusDevice != null && CurCanDragDrop && !this.IsZorderFix)
            {
                if (this.IsVisible)
                {
                    if (e.StylusDevice.TabletDevice.Type == TabletDeviceType.Stylus)
                    {
                        SendOnDragDroped(this.PointToScreen(e.GetPosition((IInputElement)this)), e.StylusDevice.Id, e.StylusDevice.TabletDevice.Type);
                    }
                    // tapCount counts releases; IsDoubleTap checks distance and timing against the
                    // previous release, and a hit resets the count and raises the routed event.
                    tapCount++;
                    if (IsDoubleTap(e.GetPosition((IInputElement)this)))
                    {
                        tapCount = 0;
                        OnDoubleTouchDown();
                    }
                }
                ClearContentBorder();
            }

            // Capture release and the drag reset run for every release, even when drag-drop is off
            // or the item is hidden.
            if (tap != null)
            {
                tap.ReleaseStylusCapture();
                tap = null;
            }
            prepareDragDrop = false;
            isDragDrop = false;
        }

        /// <summary>
        /// Returns the offset needed to bring pos inside the parent rectangle widened by the
        /// margins, or (0,0) when pos is already inside or there is no ScatterView parent. pos is a
        /// struct copy, so only the returned offset reaches the caller.
        /// </summary>
        private Point CheckBounds(
          Point pos, double collisionHeight = 0, double collisionWidth = 0)
        {
            var scatterView = this.Parent as ScatterView;

            if (scatterView == null)
            {
                return new Point(0, 0);
            }

            Rect parent = new Rect(-collisionWidth, -collisionHeight,
                scatterView.ActualWidth + collisionWidth * 2, scatterView.ActualHeight + collisionHeight * 2);

            if (parent.Contains(pos) == false)
            {
                // 補正値を求める。
                double x = 0;
                double y = 0;

                // X座標、左をはみ出してる
                if (pos.X < parent.Left)
                {
                    x = (pos.X - parent.Left) * -1;
                }
                // 右をはみ出してる
                else if (pos.X > parent.Right)
                {
                    x = parent.Right - pos.X;
                }

                // Y座標
                // 上をはみ出してる
                if (pos.Y < parent.Top)
                {
                    y = (pos.Y - parent.Top) * -1;
                }
                    // 下をはみ出してる
                else if (pos.Y > parent.Bottom)
                {
                    y = parent.Bottom - pos.Y;
                }

                pos.Offset(x, y);
                return new Point(x, y);
            }
            else
            {
                return new Point(0, 0);
            }
        }

        ArrayList hitResultsList = new ArrayList();

        /// <summary>
        /// Hit-test callback that records every visual hit and continues, so hits from all z-order
        /// levels collect in hitResultsList.
        /// </summary>
        private HitTestResultBehavior MyHitTestResult(HitTestResult result)
        {
            // Add the hit test result to the list that will be processed after the enumeration.
            hitResultsList.Add(result.VisualHit);

            // Set the behavior to return visuals at all z-order levels.
            return HitTestResultBehavior.Continue;
        }

        private void WorkAreaViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Logger.Debug("WorkAreaViewItem_MouseDoubleClick", Logger.ClientMethodType.Controls);
            // The mouse route relies on WPF's own double-click detection, with no distance or
            // timing checks here.
            if (!CurCanDoubleTap)
            {
                Logger.Debug("CanDoubleTap == false!", Logger.ClientMethodType.Controls);
                return;
            }
            OnDoubleTapped(this, EventArgs.Empty);
        }


        private void WorkAreaViewItem_DoubleTouchDown(object sender, RoutedEventArgs e)
        {
            Logger.Debug("WorkAreaViewItem_DoubleTouchDown", Logger.ClientMethodType.Controls);
            // The touch and pen route reaches OnDoubleTapped through the routed event and is gated
            // by CurCanDoubleTap, just like the mouse route.
            if (!CurCanDoubleTap)
            {
                Logger.Debug("CanDoubleTap == false!", Logger.ClientMethodType.Controls);
                return;
            }
            OnDoubleTapped(this, EventArgs.Empty);
        }

        /// <summary>
        /// ダブルタップ通知イベントを発火させます。
        /// </summary>
        private void OnDoubleTouchDown()
        {
            Logger.Debug("OnDoubleTouchDown", Logger.ClientMethodType.Controls);
            // Raises the bubbling event on this item, so the DoubleTouchDown handler attached in
            // the constructor receives it.
            RoutedEventArgs newEventArgs = new RoutedEventArgs(WorkAreaViewItem.DoubleTouchDownEvent, this);
            RaiseEvent(newEventArgs);
        }

        /// <summary>
        /// ダブルタップであるかどうかを判定します。
        /// ダブルタップ可能スピードは、最後のタップと現在のタップとの間の時間間隔で判断し、
        /// ダブルタップで上限にできる距離はDoubleTapDistanceで判断します。
        /// </summary>
        private bool IsDoubleTap(Point point)
        {
            // A release counts as a double tap when it lies within 40 pixels of the previous
            // release (squared distances are compared, so no square root is needed), the gap is
            // between 150 ms and the system double-click time, at least two releases were counted,
            // and the previous call did not already report one.
            Logger.Debug("IsDoubleTap", Logger.ClientMethodType.Controls);
            var parent = this.Parent as ScatterView;

            if (parent != null)
            {
                Point last = _lastTapLocation;
                double newTouchPointX = point.X;
                double newTouchPointY = point.Y;

                double distanceX = last.X;
                double distanceY = last.Y;
                // ダブルタップの許容距離を超えていないか？
                bool doubleTapLimitInLength =
                    ((newTouchPointX - distanceX) * (newTouchPointX - distanceX)) + 
                    ((newTouchPointY - distanceY) * (newTouchPointY - distanceY)) <
                    DoubleTapDistance * DoubleTapDistance;
                _lastTapLocation = point;

                // The location and stopwatch are updated on every call that has a ScatterView
                // parent, hit or not; span != Zero excludes the very first release.
                TimeSpan span = _doubleTapStopwatch.Elapsed;
                _doubleTapStopwatch.Restart();
                // ダブルタップの許容時間内かどうか判定
                bool doubleTapLimitInTime =
                    span != TimeSpan.Zero &&
                    span <= TimeSpan.FromMilliseconds(DoubleTapTimeTo) && 
                    span >= TimeSpan.FromMilliseconds(DoubleTapTimeFrom);

                // Example: two releases 30 pixels apart, 300 ms apart within the double-click
                // time, with tapCount 2, give true; a quick third release then gets false because
                // isDoubleTapped is still set.
                if (doubleTapLimitInLength && doubleTapLimitInTime && !isDoubleTapped && tapCount >= 2)
                {
                    isDoubleTapped = true;
                }
                else
                {
                    isDoubleTapped = false;
                }
            }
            else
            {
                // Without a ScatterView parent, nothing is tracked and the result is false.
                isDoubleTapped = false;
            }
            return isDoubleTapped;
        }

        /// <summary>
        /// 操作不可エリアをタップしていないか判定します。
        /// </summary>
        /// <param name="point"></param>
        /// <returns></returns>
        private bool InvalidAreaCheck(Point point)
        {
            // A hidden item never reports an invalid area, and neither does an empty InvalidArea
            // list; each visible element is tested as a screen-space box from its origin with its
            // ActualWidth and ActualHeight.
            if (!this.IsVisible)
            {
                return false;
            }
            bool isInArea = false;
            foreach (FrameworkElement parent in InvalidArea)
            {
                if (parent.IsVisible)
                {
                    Point tapPoint = this.PointToScreen(point);
                    Point uielementPos = parent.PointToScreen(new Point());
                    Rect uiSize = new Rect(uielementPos.X, uielementPos.Y, parent.ActualWidth, parent.ActualHeight);
                    if (uiSize.Contains(tapPoint))
                    {
                        isInArea = true;
                        break;
                    }
                }
            }
            return isInArea;
        }

        /// <summary>
        /// シートに対するタッチ系の操作がシートマニピュレーション中か判定します。
        /// </summary>
        /// <returns></returns>
        private bool IsSheetManipulation()
        {
            // Reads a static flag on SheetBase, so it reports a manipulation on any sheet, not
            // only on this item's content.
            return SheetBase.DuringManipulation;
        }

        private bool IsAnimating
        {
            get
            {
                // True while a storyboard from either animation method is held.
                return (stBoundAnim != null);
            }
        }

        /// <summary>
        /// 画面端のチェックアニメーションを開始する
        /// </summary>
        private void StartBoundsCheckAnimation()
        {
            // Does nothing while another animation runs or when there is no FrameworkElement
            // parent; otherwise the rendered rectangle around Center is tested against the parent.
            if (stBoundAnim != null)
            {
                return;
            }

            var scatterView = this.Parent as FrameworkElement;
            if (scatterView == null)
            {
                return;
            }

            Rect parent = new Rect(0, 0,
                scatterView.ActualWidth, scatterView.ActualHeight);
            Rect child = new Rect(0, 0,
                this.RenderWidth, this.RenderHeight);

            child.X = Center.X - RenderWidth * 0.5;
            child.Y = Center.Y - RenderHeight * 0.5;

            // 画面端にかかっていないかチェック
            if (!parent.Contains(child))
            {
                // FillBehavior.Stop hands Canvas.Left and Canvas.Top back to their base values
                // when the storyboard ends; stBoundAnim_Completed then moves Center by the same
                // offsets, so the item stays where the animation left it.
                stBoundAnim = new Storyboard();
                stBoundAnim.FillBehavior = FillBehavior.Stop;
                stBoundAnim.Completed += this.stBoundAnim_Completed;

                // The name includes the hash code and is registered on this item so the storyboard
                // begun on this item can resolve its target; it is unregistered in
                // stBoundAnim_Completed.
                translationName = "myTranslation" + this.GetHashCode().ToString();
                this.RegisterName(translationName, this);

                animOffsetX = 0;
                animOffsetY = 0;

                // Left and right overflow: a rectangle with X -50 moves 50 right, and one ending
                // at 1100 in a 1000-wide parent moves 100 left; when both sides overflow, the left
                // correction wins.
                if (child.X < 0)
                {
                    animOffsetX = child.X * -1;
                }
                else if (child.Right > parent.Width)
                {
                    animOffsetX = parent.Width - child.Right;
                }
                if (0 != animOffsetX)
                {
                    DoubleAnimation doubleAniX = new DoubleAnimation();
                    doubleAniX.Duration = new Duration(TimeSpan.FromSeconds(0.4));
                    // Each axis waits 0.5 s, then moves over 0.4 s, decelerating for the last 90
                    // percent of that time.
                    doubleAniX.BeginTime = TimeSpan.FromSeconds(0.5);
                    doubleAniX.DecelerationRatio = 0.9;
                    doubleAniX.From = Canvas.GetLeft(this);
                    doubleAniX.To = Canvas.GetLeft(this) + animOffsetX;

                    Storyboard.SetTargetName(doubleAniX, translationName);
                    Storyboard.SetTargetProperty(doubleAniX, new PropertyPath(Canvas.LeftProperty));
                    stBoundAnim.Children.Add(doubleAniX);
                }
                if (child.Y < 0)
                {
                    animOffsetY = child.Y * -1;
                }
                else if (child.Bottom > parent.Height)
                {
                    animOffsetY = parent.Height - child.Bottom;
                }
                if (0 != animOffsetY)
                {
                    DoubleAnimation doubleAniY = new DoubleAnimation();
                    doubleAniY.Duration = new Duration(TimeSpan.FromSeconds(0.4));
                    doubleAniY.BeginTime = TimeSpan.FromSeconds(0.5);
                    doubleAniY.DecelerationRatio = 0.9;
                    doubleAniY.From = Canvas.GetTop(this);
                    doubleAniY.To = Canvas.GetTop(this) + animOffsetY;

                    Storyboard.SetTargetName(doubleAniY, translationName);
                    Storyboard.SetTargetProperty(doubleAniY, new PropertyPath(Canvas.TopProperty));
                    stBoundAnim.Children.Add(doubleAniY);
                }

                if (stBoundAnim.Children.Count > 0)
                {
                    // Input permissions are paused for the animation and restored by Resume in the
                    // completion handler, which restores from Can* rather than from the state
                    // before the pause.
                    Pause();
                    stBoundAnim.Begin(this, true);
                }
                else
                {
                    // When neither axis overflows, no child animation exists, so the storyboard is
                    // dropped and Pause is not called.
                    stBoundAnim = null;
                }
            }

        }

        /// <summary>
        /// Step Over Displayによりアイテムを移動させます。
        /// パラメーターはadjust
        /// </summary>
        public void AnimationStepOverDisplay(Point adjust, EventHandler completed)
        {
            // Unlike StartBoundsCheckAnimation, this replaces any storyboard reference already
            // held and takes the offset from the caller.
            stBoundAnim = new Storyboard();
            stBoundAnim.FillBehavior = FillBehavior.Stop;
            stBoundAnim.Completed += this.stBoundAnim_Completed;
            // The caller's completed handler is subscribed after this class's own, so it runs
            // after Center has been moved.
            stBoundAnim.Completed += completed;

            translationName = "StepOverDisplay" + this.GetHashCode().ToString();
            this.RegisterName(translationName, this);

            animOffsetX = adjust.X;
            animOffsetY = adjust.Y;
            if (0 != animOffsetX)
            {
                DoubleAnimation doubleAniX = new DoubleAnimation();
                doubleAniX.Duration = new Duration(TimeSpan.FromSeconds(0.4));
                doubleAniX.BeginTime = TimeSpan.FromSeconds(0.5);
                doubleAniX.DecelerationRatio = 0.9;
                doubleAniX.From = Canvas.GetLeft(this);
                doubleAniX.To = Canvas.GetLeft(this) + animOffsetX;

                Storyboard.SetTargetName(doubleAniX, translationName);
                Storyboard.SetTargetProperty(doubleAniX, new PropertyPath(Canvas.LeftProperty));
                stBoundAnim.Children.Add(doubleAniX);
            }
            if (0 != animOffsetY)
            {
                DoubleAnimation doubleAniY = new DoubleAnimation();
                doubleAniY.Duration = new Duration(TimeSpan.FromSeconds(0.4));
                doubleAniY.BeginTime = TimeSpan.FromSeconds(0.5);
                doubleAniY.DecelerationRatio = 0.9;
                doubleAniY.From = Canvas.GetTop(this);
                doubleAniY.To = Canvas.GetTop(this) + animOffsetY;

                Storyboard.SetTargetName(doubleAniY, translationName);
                Storyboard.SetTargetProperty(doubleAniY, new PropertyPath(Canvas.TopProperty));
                stBoundAnim.Children.Add(doubleAniY);
            }
            if (stBoundAnim.Children.Count > 0)
            {
                IsBorderAnimating = true;
                Pause();
                stBoundAnim.Begin(this, true);
            }
            else
            {
                // A zero adjust starts nothing and leaves IsBorderAnimating unchanged, and the
                // completed callback never runs.
                stBoundAnim = null;
            }
            return;
        }

        private void stBoundAnim_Completed(object sender, EventArgs e)
        {
            // Commits the offsets to Center and then removes the storyboard; the name is
            // unregistered only if it is still found, since UnregisterName throws for an unknown
            // name. Resume and the IsBorderAnimating reset run on every call.
            if(stBoundAnim != null)
            {
                Center = new Point(Center.X + animOffsetX, Center.Y + animOffsetY);
                stBoundAnim.Remove();
                stBoundAnim = null;
            }

            if (this.FindName(translationName) != null)
            {
                this.UnregisterName(translationName);
            }

            Resume();
            IsBorderAnimating = false;
        }

        /// <summary>
        /// 画面内に最低面出しサイズ分が収まるように補正する
        /// </summary>
        internal void IntoView()
        {
            // Items larger than ProtrudeSize on both sides keep at least ProtrudeSize visible on
            // each axis; smaller items only keep their centre inside the parent.
            if (this.Width > WorkAreaViewItem.ProtrudeSize &&
                this.Height > WorkAreaViewItem.ProtrudeSize)
            {
                IntoViewByProtrudeSize();
                return;
            }
            IntoViewByCenter();
        }

        private void IntoViewByCenter()
        {
            var scatterView = this.Parent as ScatterView;
            if (scatterView != null)
            {
                // For example, a centre at (-30, 1200) in a 1000 by 800 parent moves to (0, 800).
                Rect parent = new Rect(0, 0, scatterView.ActualWidth, scatterView.ActualHeight);
                // 画面の範囲外に出ているか？
                if (!parent.Contains(this.Center))
                {
                    Point center = this.Center;
                    // 補正値を求める。
                    double x = 0;
                    double y = 0;
                    // X座標、左をはみ出してる
                    if (center.X < 0)
                    {
                        x = center.X * -1;
                    }
                    // 右をはみ出してる
                    else if (center.X > parent.Width)
                    {
                        x = parent.Width - center.X;
                    }
                    // Y座標
                    // 上をはみ出してる
                    if (center.Y < 0)
                    {
                        y = center.Y * -1;
                    }
                    // 下をはみ出してる
                    else if (center.Y > parent.Height)
                    {
                        y = parent.Height - center.Y;
                    }
                    center.Offset(x, y);
                    this.Center = center;
                }
            }
        }

        private void IntoViewByProtrudeSize()
        {
            var scatterView = this.Parent as ScatterView;
            if (scatterView != null)
            {
                Rect parent = new Rect(0, 0, scatterView.ActualWidth, scatterView.ActualHeight);
                // The rectangle uses the layout Width and Height without applying rotation.
                Rect thisRect = new Rect(Center.X - this.Width / 2, Center.Y - this.Height / 2, this.Width, this.Height);
                // 画面の範囲外に出ているか？
                if (!parent.Contains(thisRect))
                {
                    // An item entirely outside gives an empty intersection and is left where it
                    // is. Otherwise, a visible strip narrower than ProtrudeSize is widened: with
                    // parent width 1000, ProtrudeSize 100 and a 400-wide item centred at -150, the
                    // overlap is 0 to 50, so the item moves 50 right to a centre of -100.
                    Rect rectIntersect = Rect.Intersect(parent, thisRect);
                    if (!rectIntersect.IsEmpty)
                    {
                        if (rectIntersect.Width < WorkAreaViewItem.ProtrudeSize)
                        {
                            double diffWidth = WorkAreaViewItem.ProtrudeSize - rectIntersect.Width;
                            // An intersection starting at 0 means the item hangs off the left (or
                            // top) edge, so it moves right (or down); otherwise it hangs off the
                            // far edge and moves back toward it.
                            if (rectIntersect.X == 0)
                            {
                                this.Center = new Point(this.Center.X + diffWidth, this.Center.Y);
                            }
                            else
                            {
                                this.Center = new Point(this.Center.X - diffWidth, this.Center.Y);
                            }
                        }
                        if (rectIntersect.Height < WorkAreaViewItem.ProtrudeSize)
                        {
                            double diffHeight = WorkAreaViewItem.ProtrudeSize - rectIntersect.Height;
                            if (rectIntersect.Y == 0)
                            {
                                this.Center = new Point(this.Center.X, this.Center.Y + diffHeight);
                            }
                            else
                            {
                                this.Center = new Point(this.Center.X, this.Center.Y - diffHeight);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// ドラッグ終了時にボーダーの上にカーソルがなくなったときに、
        /// ボーダー内部をクリアします
        /// </summary>
        private void ClearContentBorder()
        {
            // Resets the content's border to transparent with zero thickness; content that is not
            // a SheetBase is left alone.
            var large = Content as SheetBase;
            if (large != null)
            {
                large.BorderBink(new SolidColorBrush(Colors.Transparent), 0, 1);
            }
        }

        /// <summary>
        /// ドラッグ終了時に閾値セット内だった時、青枠を
        /// </summary>
        private void StackingBorderHilight()
        {
            // Uses the same size test as OnStackCkeck, so the border seen while resizing shows
            // whether the end of the operation will offer stacking; the thickness is passed
            // together with CurrentScaleX.
            if (this.EnabledStackView)
            {
                if ((renderWidth <= StackableWidth && renderHeight < StackableHeight) ||
                    (renderWidth <= SheetToStackSize.Width || renderHeight < SheetToStackSize.Height))
                {
                    var large = Content as SheetBase;
                    if (large != null)
                    {
                        large.BorderBink(StackableBorderColor, StackableBorderSize, CurrentScaleX);
                    }
                }
                else
                {
                    var large = Content as SheetBase;
                    if (large != null)
                    {
                        large.BorderBink(new SolidColorBrush(Colors.Transparent), 0, 1);
                    }
                }
            }
        }

        /// <summary>
        /// シートの名前とページ番号を取得します
        /// </summary>
        internal static void GetSheetInfo(SheetBase sheet, out string sheetName, out int pageNum)
        {
            // The name comes from the file name of the sheet's path; a Document adds its current
            // page and a Browser replaces the name with its title, while any other sheet reports
            // page 0.
            sheetName = System.IO.Path.GetFileName(sheet.Path);

            pageNum = 0;
            var document = sheet as Document;
            if (document != null)
            {
                pageNum = document.CurrentPageNum;
            }

            var browser = sheet as Browser;
            if (browser != null)
            {
                sheetName = browser.Title;
            }
        }

        /// <summary>
        /// タッチ時に、シートのアクション、デバイスの種類、シートの名前などのログを取得します
        /// </summary>
        private void OutLogWorkareaSheet(WorkAreaViewItem.TouchOperation ope, string val, string device)
        {
            // Only sheet content is logged, and only Move, Rotate and Scale operations, with the
            // centre, the angle or the scale as the logged value.
            SheetBase sheetbase = Content as SheetBase;
            if (sheetbase != null)
            {
                string sheetName = "";
                int sheetPageNum = 0;

                WorkAreaViewItem.GetSheetInfo(sheetbase, out sheetName, out sheetPageNum);

                switch (ope)
                {
                    case WorkAreaViewItem.TouchOperation.Move:
                        OperationLogger.Out(OperationLogger.Category.Controls,
                            "Move " + val, device, sheetName, sheetPageNum.ToString(), Center.ToString());
                        break;
                    case WorkAreaViewItem.TouchOperation.Rotate:
                        OperationLogger.Out(OperationLogger.Category.Controls,
                            "Rotate " + val, device, sheetName, sheetPageNum.ToString(), Orientation.ToString());
                        break;
                    case WorkAreaViewItem.TouchOperation.Scale:
                        OperationLogger.Out(OperationLogger.Category.Controls,
                            "Scale " + val, device, sheetName, sheetPageNum.ToString(), Scale.ToString());
                        break;
                }
            }
        }

        private void OutLogWorkareaSheetAutoRotate(double angle)
        {
            // Called by FixedAngle only when an angle snapped, and the device is always logged as
            // Touch.
            SheetBase sheetbase = Content as SheetBase;
            if (sheetbase != null)
            {
                string sheetName = "";
                int sheetPageNum = 0;

                WorkAreaViewItem.GetSheetInfo(sheetbase, out sheetName, out sheetPageNum);

                OperationLogger.Out(OperationLogger.Category.Controls,
                    "AutoRotate", "Touch", sheetName, sheetPageNum.ToString(), angle.ToString());
            }
        }

        /// <summary>
        /// アイテム内の閉じる可能なメニューを閉じます
        /// </summary>
        internal void CloseMenus()
        {
            var sheetBase = Content;
        }
    }
}
