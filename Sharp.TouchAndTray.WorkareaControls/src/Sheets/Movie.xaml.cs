using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Sharp.TouchAndTray.ContentsControl;
using Sharp.TouchAndTray.General;

namespace Sharp.TouchAndTray.WorkareaControls.Sheets {
    public sealed partial class Movie : SheetBase,IDisposable {

        public static string kRepeat = "Repeat";

        public enum FileType {
            Movie,
            LayoutXml,
        }

        public enum PlayerState {
            Pause,
            Play,
        }
        public enum RepeatMode {
            Off,
            On
        }

        public class IntervalNotifyEventArgs : EventArgs {
            public double NowMilliseconds { get; set; }
            public double TotalMilliseconds { get; set; }
        }
        public class LoadCompleteEventArgs : EventArgs {
            /// <summary>
            /// システムの負荷で開けなかった場合はtrue
            /// </summary>
            public bool IsLowMemory { get; set; }
            public bool IsSuccess { get; set; }
            public Size MediaSize { get; set; }
        }
        public class StateChangedEventArgs : EventArgs {
            public PlayerState NewState { get; set; }
        }
        public class RepeateModeChangeEventArgs : EventArgs {
            public RepeatMode RepeatModeState { get; set; }
        }

        public event EventHandler<IntervalNotifyEventArgs> OnMediaOpened = new EventHandler<IntervalNotifyEventArgs>((param0, param1) => { });
        public event EventHandler<ExceptionRoutedEventArgs> OnMediaFailed = new EventHandler<ExceptionRoutedEventArgs>((param0, param1) => { });
        public event EventHandler<EventArgs> OnLowMemory = new EventHandler<EventArgs>((param0, param1) => { });
        public event EventHandler<IntervalNotifyEventArgs> IntervalNotify = new EventHandler<IntervalNotifyEventArgs>((param0, param1) => { });
        public event EventHandler<LoadCompleteEventArgs> LoadComplete = new EventHandler<LoadCompleteEventArgs>((param0, param1) => { });
        public event EventHandler<StateChangedEventArgs> StateChanged = new EventHandler<StateChangedEventArgs>((param0, param1) => { });
        public event EventHandler<RepeateModeChangeEventArgs> RepeatModeChanged = new EventHandler<RepeateModeChangeEventArgs>((param0, param1) => { });

        bool isRoadedXml = false;
        bool isStart = false;
        bool isPlayed = false;
        double pVolume = .5;
        double _currentPosition = 0;
        double _totalMilliseconds = 0;
        public bool DeleteIfError { get; set; }
        public double CurrentPosition {
            get {
                if(isStart != true) return _currentPosition;
                var ts = sliderStoryBoard2.GetCurrentTime(baseGrid);
                if(ts.HasValue) {
                    return ts.Value.TotalMilliseconds;
                } else {
                    return 0;
                }
            }
        }
        public double TotalMilliseconds {
            get {
                if(media != null) {
                    Duration d = media.NaturalDuration;
                    if(d.HasTimeSpan) {
                        _totalMilliseconds = media.NaturalDuration.TimeSpan.TotalMilliseconds;
                    }
                }
                return _totalMilliseconds;
            }
        }

        volatile bool StartPending = false;
        bool isMediaClosed = true;
        bool isMovieSizeUnkown = false;
        DispatcherTimer _openTimer = new DispatcherTimer();
        Microsoft.Win32.PowerModes _powerModes = Microsoft.Win32.PowerModes.Resume;
        CancellationTokenSource cancelTokenSource = new CancellationTokenSource();

        public Movie()
            : base(true) {
            InitializeComponent();
            paintCanvas.TargetCanvas = media;
            //初期化時に設定しないと実行時設定されたものが反映されない
            BorderBrush = TitleColor1;
            IsPrintable = false;
            Microsoft.Win32.SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
            SizeChanged += Movie_SizeChanged;
            Loaded += Movie_Loaded;
        }
        void Movie_Loaded(object sender, RoutedEventArgs e) {
            if(IsVisible && media.Source != null && IsMediaLoaded == false) {
#if DEBUG
                Trace.WriteLine("Movie_Loaded  StartTimer");
#endif
                _openTimer.Stop();
                _openTimer.Tick -= DispatcherTimer_Tick;
                _openTimer.Tick += DispatcherTimer_Tick;
                _openTimer.Interval = new TimeSpan(0, 0, 15);
                _openTimer.Start();
                IsRepeat = GetCustomAttribute<bool>(kRepeat, false);
                if(IsRepeat) {
                    RepeatModeOn();
                }
            }
        }
        void Movie_SizeChanged(object sender, SizeChangedEventArgs e) {
            if(double.IsNaN(Width) == false && double.IsNaN(Height) == false) {
                gridContents.Clip = new RectangleGeometry(new Rect(0, 0, Width, Height), 0, 0);
            }
        }
        void SystemEvents_PowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e) {
            _powerModes = e.Mode;
            if(e.Mode == Microsoft.Win32.PowerModes.Suspend) {
                StateToStop();
            } else if(e.Mode == Microsoft.Win32.PowerModes.Resume && StartPending && this.IsVisible) {
                StartPending = false;
                media.Play();
            }
        }
        void SetEventHandler(bool isSet) {
            media.MediaEnded -= media_MediaEnded;
            media.MediaOpened -= MediaElement_MediaOpened;
            media.MediaFailed -= MediaElement_MediaFailed;
            if(isSet) {
                media.MediaEnded += media_MediaEnded;
                media.MediaOpened += MediaElement_MediaOpened;
                media.MediaFailed += MediaElement_MediaFailed;
            }
        }

        #region "BIND"
        public override void Bind(WorkAreaViewItem wi, Point center = default(Point)) {
            wi.OnScaleChange += WorkAreaViewItem_OnScaleChange;
            base.Bind(wi, center);
        }
        public override void UnBind() {
            var item = Parent as WorkAreaViewItem;
            if(item != null) {
                item.OnScaleChange -= WorkAreaViewItem_OnScaleChange;
                item.InvalidArea.Clear();
            }
            base.UnBind();
        }
        void WorkAreaViewItem_OnScaleChange(object sender,WorkAreaViewItem.OnScaleChangeEventArgs e) {
            colorMaker.ChangeScale(e.ScaleInfo);
        }
        #endregion

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e) {
            base.OnPropertyChanged(e);
            if(e.Property.Name.Equals("IsVisible")) {
                if((bool)e.NewValue==true && StartPending) {
                    StartPending = false;
                    media.Volume = 0;
                    media.Play();
                }
                if((bool)e.NewValue == false) {
                    if(IsMediaLoaded == false && _openTimer.IsEnabled) {
#if DEBUG
                        Trace.WriteLine("Movie_Visble StopTimer");
#endif
                        _openTimer.Stop();
                        return;
                    }
                } else {
                    if(IsMediaLoaded == false && _openTimer.IsEnabled == false) {
#if DEBUG
                        Trace.WriteLine("Movie_Visble StartTimer");
#endif
                        _openTimer.Start();
                    }
                }
            }
        }

        void MovieSizeReadAsync(string filePath) {
            var token = cancelTokenSource.Token;
            System.Threading.Tasks.Task.Run(() => {
                Thread.Sleep(200);
                bool isSuccess = false;
                bool isCancel = false;
                bool isLowMemory = false;
                Size movieSize = new Size();
                try {
                    if(PlatformUtility.MemCheck(112) != null) {
                        throw new LowMemoryException();
                    }
                    movieSize = GetMovieSize(filePath);
                    isSuccess = true;
                } catch(OperationCanceledException) {
                    isCancel = true;
                } catch(LowMemoryException) {
                    isLowMemory = true;
                    isSuccess = false;
                } catch(OutOfMemoryException) {
                    isLowMemory = true;
                    isSuccess = false;
                } catch(Exception) {
                    isSuccess = false;
                } finally {
                    if(isCancel == false) {
                        if(isLowMemory == false && PlatformUtility.MemCheck(112) != null) {
                            isLowMemory = true;
                            isSuccess = false;
                        }
                        LoadCompleteEventArgs arg = new LoadCompleteEventArgs();
                        arg.IsSuccess = isSuccess;
                        arg.MediaSize = movieSize;
                        arg.IsLowMemory = isLowMemory;
                        PlatformUtility.CheckThread(Dispatcher, () => {
                            if(token.IsCancellationRequested) {
                                return;
                            }
                            if(isSuccess) {
                                SetSize(movieSize);
                                SetMediaParameter();
                            }
                            if((isSuccess == false) || (movieSize.Width != 0)) {
                                this.LoadComplete(this, arg);
                            }
                            if(isSuccess) {
                                //サイズ指定しない場合に枠線がメディア再生に合わせることができないので。
                                InvalidateVisual();
                                if(_powerModes != Microsoft.Win32.PowerModes.Suspend && this.IsVisible) {
                                    media.Volume = 0;
                                    media.Play();
                                }else {
                                    StartPending = true;
                                }
                            }
                        });
                    }
                }
            }, cancelTokenSource.Token);
        }
        public void SetSize(Size movieSize,bool isInitialSizeUpdate=true) {
            PlatformUtility.CheckThread(Dispatcher, () => {
                if(!(movieSize.Width > 0)) {
                    //不明な場合は次で再取得
                    isMovieSizeUnkown = true;
                    return;
                }
                Size fitSize;
                if(InitialSize.Width == 0) {
                    fitSize = ImageUtility.CalcFitSize(new Size(movieSize.Width, movieSize.Height), new Size(Width, Height));
                }else {
                    fitSize = ImageUtility.CalcFitSize(new Size(movieSize.Width, movieSize.Height), new Size(InitialSize.Width, InitialSize.Height));
                }
                paintCanvas.Width = gridInner.Width = media.Width = fitSize.Width;
                paintCanvas.Height = gridInner.Height = media.Height = fitSize.Height;

                if(InitialSize.Width == 0) {
                    Width = fitSize.Width;
                    Height = gridInner.Height;
                }

                if(isInitialSizeUpdate) {
                    InitialSize = new Size(gridInner.Width, gridInner.Height);
                }

                var wi = Parent as WorkAreaViewItem;
                if(wi != null) {
                    var diff = new Point(Width - wi.Width, Height - wi.Height);
                    wi.Center = new Point(wi.Center.X - diff.X / 2, wi.Center.Y - diff.Y / 2);
                    wi.DragResizeCore(diff.X, diff.Y, WorkAreaViewItem.BasePos.TopLeft, true);
                    wi.LayoutInfo = wi.GetLayout();
                }
            });
        }
        public override void Load() {
            MovieSizeReadAsync(Path);
            if(isRoadedXml == false) {
                SetSize(new Size(Width, Height), false);
                SetMediaParameter();
            }
        }

        public override void UnLoad() {
            base.UnLoad();
            if(File.Exists(Path)) {
                SaveIsf();
            }
            sliderStoryBoard2.Stop(baseGrid);
            SetEventHandler(false);
            media.Close();
            isMediaClosed = true;
            cancelTokenSource.Cancel();
            Microsoft.Win32.SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
            _openTimer.Stop();
        }
        public override ToPdfResult ToPdf(string pdfFile) {
            return ToPdfResult.Failed;
        }

        Size GetMovieSize(string source) {
            Size mediaSize = new Size();
            return mediaSize;
        }

        void media_MediaEnded(object sender, RoutedEventArgs e) {
            if(IsRepeat) {
                Play();
            } else {
                sliderStoryBoard2.Stop(baseGrid);
            }
        }

        void SetMediaParameter() {
            var clock = media.Clock;
            media.Clock = null;
            media.Source = new Uri(Path);
            mediaTimeline.Source = media.Source;
            media.Clock = clock;
            SetEventHandler(true);
        }
        void DispatcherTimer_Tick(object sender, EventArgs e) {
#if DEBUG
            Trace.WriteLine("Movie_Timer StopTimer");
#endif
            _openTimer.Stop();
            if(IsMediaLoaded == false) {
                OnMediaFailed(this, null);
            }
        }

        void MediaElement_MediaOpened(object sender, RoutedEventArgs e) {
            IsMediaLoaded = true;
#if DEBUG
            Trace.WriteLine("Movie_OK StopTimer");
#endif
            _openTimer.Stop();
            isMediaClosed = false;
            media.MediaOpened -= MediaElement_MediaOpened;
            media.Stop();
            media.Volume = pVolume;
            _currentPosition = 0;
            if(isMovieSizeUnkown) {
                Size mediaSize = new Size(media.NaturalVideoWidth, media.NaturalVideoHeight);
                LoadCompleteEventArgs larg = new LoadCompleteEventArgs() { IsLowMemory = false,MediaSize = mediaSize };
                isMovieSizeUnkown = false;
                if(mediaSize.Width == 0) {
                    larg.IsSuccess = false;
                    this.LoadComplete(this,larg);
                    return;
                } else {
                    SetSize(mediaSize);
                    larg.IsSuccess = true;
                    this.LoadComplete(this, larg);
                }
            }

            busyAnimation.Visibility = Visibility.Collapsed;

            LoadIsf();
            {
                //先に送らないとシークバーの総時間が0になる
                IntervalNotifyEventArgs e2 = new IntervalNotifyEventArgs();
                if(media.NaturalDuration.HasTimeSpan) {
                    e2.NowMilliseconds = media.Position.TotalMilliseconds;
                    _currentPosition = e2.NowMilliseconds;
                    e2.TotalMilliseconds = TotalMilliseconds;
                }
                OnMediaOpened(this, e2);
                this.InvalidateVisual();
            }
        }

        /// <summary>
        /// 有効なメディアタイプではない場合、フレームワーク側のエラー処理で発生する
        /// </summary>
        void MediaElement_MediaFailed(object sender, ExceptionRoutedEventArgs e) {
#if DEBUG
            Trace.WriteLine("Movie_NG StopTimer");
#endif
            _openTimer.Stop();
            OnMediaFailed(this, e);
        }

        void StandBySetting(bool isstart) {
            if(isstart) {
                StandByCalled = true;
                media.Volume = 0;
                HWCanvas.Clear();
                HWCanvas.IsfFilePath = null;
                busyAnimation.Visibility = Visibility.Visible;
                gridInner.Background = TitleColor1;
            } else {
                StandByCalled = false;
                media.Volume = pVolume;
                busyAnimation.Visibility = Visibility.Collapsed;

                //Windowsのロゴが表示されるのでStandByメソッドからここに移動
                LoadIsf();
            }
        }

        bool StandByCalled = false;
        public void StandBy() {
            if (busyAnimation.Visibility != Visibility.Visible) {
                if (isStart == false) {
                    isStart = true;
                    sliderStoryBoard2.Begin(baseGrid,true);
                    sliderStoryBoard2.Seek(baseGrid, new TimeSpan(0, 0, 0, 0, (int)_currentPosition), TimeSeekOrigin.BeginTime);
                    StandBySetting(true);
                    StateToPlay();
                } else {
                    StandBySetting(true);
                    if (isPlayed == false) {
                        StateToPlay();
                    } else {
                        StateToPause();
                    }
                    sliderStoryBoard2.Resume(baseGrid);
                }
            }
            if (IsMediaLoaded == false && _openTimer.IsEnabled == false) {
                _openTimer.Start();
            }
        }

        void StateToPlay() {
            OutLogSheetMoviePlay();
            isPlayed = true;
            StateChangedEventArgs state = new StateChangedEventArgs() { NewState = PlayerState.Play };
            StateChanged(this, state);
        }
        void StateToPause() {
            OutLogSheetMoviePause();
            isPlayed = false;
            StateChangedEventArgs state = new StateChangedEventArgs() { NewState = PlayerState.Pause };
            StateChanged(this, state);
        }
        void StateToStop() {
            isStart = false;
            isPlayed = false;
            StateChangedEventArgs state = new StateChangedEventArgs() { NewState = PlayerState.Pause };
            StateChanged(this, state);
        }
        void RepeatModeOff() {
            IsRepeat = false;
            RepeateModeChangeEventArgs arg = new RepeateModeChangeEventArgs() { RepeatModeState = RepeatMode.Off };
            this.UpdateCustomAttribute<bool>(kRepeat, false, false);
            RepeatModeChanged(this, arg);
        }
        void RepeatModeOn() {
            IsRepeat = true;
            RepeateModeChangeEventArgs arg = new RepeateModeChangeEventArgs() { RepeatModeState = RepeatMode.On };
            this.UpdateCustomAttribute<bool>(kRepeat, true, false);
            RepeatModeChanged(this, arg);
        }
        public bool IsMediaLoaded { get; private set; }
        public bool IsPlayed {
            get {
                return isPlayed;
            }
        }
        public bool IsRepeat { get; private set; }
        public void Play() {
            isStart = true;
            sliderStoryBoard2.Begin(baseGrid,true);
            sliderStoryBoard2.Seek(baseGrid, new TimeSpan(0, 0, 0, 0, (int)_currentPosition), TimeSeekOrigin.BeginTime);
            StateToPlay();
        }
        public void PlayOrPause() {
            if (!isStart) {
                Play();
            } else if (isPlayed) {
                Pause();
            } else {
                StateToPlay();
                sliderStoryBoard2.Resume(baseGrid);
            }
        }
        public void Pause() {
            StateToPause();
            sliderStoryBoard2.Pause(baseGrid);
        }
        public void RepeatModeOnOff() {
            if (IsRepeat) {
                RepeatModeOff();
            } else {
                RepeatModeOn();
            }
        }

        public void SetSeekPosition(double positon) {
            _currentPosition = positon;
            sliderStoryBoard2.Pause(baseGrid);
            sliderStoryBoard2.Seek(baseGrid, new TimeSpan(0, 0, 0, 0, (int)_currentPosition),TimeSeekOrigin.BeginTime);
            if(isPlayed) {
                sliderStoryBoard2.Resume(baseGrid);
            } 
        }

        private void MediaTimeline_CurrentTimeInvalidated(object sender, EventArgs e) {
            _currentPosition = media.Position.TotalMilliseconds;
            if (StandByCalled) {
                StandBySetting(false);
                this.InvalidateVisual();
                sliderStoryBoard2.Pause(baseGrid);
                StateToPause();
            } else {
                if (media.NaturalDuration.HasTimeSpan) {
                    IntervalNotifyEventArgs e2 = new IntervalNotifyEventArgs();
                    e2.NowMilliseconds = media.Position.TotalMilliseconds;
                    e2.TotalMilliseconds = TotalMilliseconds;
                    IntervalNotify(this, e2);

                    if (_currentPosition >= TotalMilliseconds) {
                        sliderStoryBoard2.Seek(baseGrid, TimeSpan.FromMilliseconds(0), TimeSeekOrigin.BeginTime);
                        sliderStoryBoard2.Stop(baseGrid);
                        _currentPosition = 0;
                        if (this.IsRepeat) {
                            Play();
                        } else {
                            StateToStop();
                        }
                    }
                }
            }
        }
        public double SoundVolume {
            get {
                return pVolume;
            }
            set {
                OutLogSheetMovieVolume(value, media.Volume);
                pVolume = media.Volume = value;
            }
        }

        #region IsfManaged
        new public static Movie Create(string xml) {
            var ret = new Movie();
            ret.isRoadedXml = true;
            SeiarizeableSaveInfo info = SeiarizeableSaveInfo.Deserialize(xml);
            if(ret.GetType().ToString()!=info.Type) {
                throw new ArgumentException("this type is " + ret.GetType().ToString() + ". xml type is " + info.Type);
            }
            ret.paintCanvas.TargetCanvas = ret.media;
            ret.BorderBrush= TitleColor1;
            ret.Path = info.Path;
            if(info.Version=="1.0") {
                info.InitialSize = info.CurrentSize;
            }
            ret.InitialSize = info.InitialSize;
            ret.paintCanvas.Width = ret.gridInner.Width = ret.InitialSize.Width;
            ret.paintCanvas.Height = ret.gridInner.Height = ret.InitialSize.Height;
            ret.Width = info.CurrentSize.Width;
            ret.Height = info.CurrentSize.Height;
            ret.SetTransformGroup(info.Scale, info.Translate);
            ret.IsContentsMode = info.Pinned;
            return ret;
        }
        public override void SaveIsf() {
            try {
                paintCanvas.SaveIsf(Path);
                if(isMediaClosed == false) {
                    var img = GetCapture(ContentsManager.ThumbnailSize);
                    if(img != null) {
                        ContentsManager.SaveThumbnail(Path, img);
                    }
                }
            } catch(Exception e) {
                Logger.Exception(e,Logger.ClientMethodType.Movie);
            }
        }
        void LoadIsf() {
            try {
                var isfpath = IsfContentsHelper.GetSaveIsfFilepath(this.Path, 1);
                Logger.Debug("load Isf Path : " + isfpath,Logger.ClientMethodType.Movie);
                paintCanvas.IsfFilePath = isfpath;
            } catch(Exception e) {
                Logger.Exception(e,Logger.ClientMethodType.Movie);
            }
        }

        internal override void GetCaptureBaseElement(out FrameworkElement element, out Size clip) {
            element = gridContents;
            clip = new Size(gridContents.ActualWidth, gridContents.ActualHeight);
        }
        protected override SeiarizeableSaveInfo GetSeiarizeableSaveInfo() {
            SeiarizeableSaveInfo ret = new SeiarizeableSaveInfo();
            ret.Type = this.GetType().ToString();
            ret.Path = Path;
            ret.InitialSize = InitialSize;
            ret.IsPrintable = false;
            ret.CanHandWrite = this.CanHandWrite;
            ret.CurrentSize = new Size(Width,Height);
            if(IsVisible==false) {
                var wi = Parent as WorkAreaViewItem;
                if(wi != null && wi.LayoutInfo!=null) {
                    ret.CurrentSize = wi.LayoutInfo.Size;
                }
            }
            return ret;
        }
        #endregion

        //コンテンツ部分の要素を取得
        protected override FrameworkElement GetContentsParts() {
            return gridInner;
        }

        //枠線部分の要素を取得
        protected override Rectangle GetBorderParts() {
            return rectBorder;
        }

        #region "Log"

        void OutLogSheetMovieSeek() {
            OperationLogger.Out(OperationLogger.Category.SheetMovie,
                                    "MovieSeek",
                                    "",
                                    System.IO.Path.GetFileName(Path),
                                    "",
                                    ((int)_currentPosition).ToString(),
                                    "");
        }

        void OutLogSheetMoviePlay() {
            OperationLogger.Out(OperationLogger.Category.SheetMovie,
                                    "MoviePlay",
                                    "",
                                    System.IO.Path.GetFileName(Path),
                                    ((int)_currentPosition).ToString(),
                                    "",
                                    "");
        }

        void OutLogSheetMoviePause() {
            OperationLogger.Out(OperationLogger.Category.SheetMovie,
                                    "MoviePause",
                                    "",
                                    System.IO.Path.GetFileName(Path),
                                    ((int)_currentPosition).ToString(),
                                    "",
                                    "");
        }

        void OutLogSheetMovieVolume(double newVolume, double oldVolume) {
            if (newVolume == 0) {
                OperationLogger.Out(OperationLogger.Category.SheetMovie,
                                        "MovieMute",
                                        "",
                                        System.IO.Path.GetFileName(Path),
                                        "Mute",
                                        "",
                                        "");
            }
            else {
                OperationLogger.Out(OperationLogger.Category.SheetMovie,
                                        "MovieVolume",
                                        "",
                                        System.IO.Path.GetFileName(Path),
                                        oldVolume.ToString(),
                                        newVolume.ToString(),
                                        "");
            }
        }
        #endregion

        public void Dispose() {
            cancelTokenSource.Dispose();
        }
        ~Movie() {
             Dispose();
             Logger.Debug("Movieデストラクタ",Logger.ClientMethodType.Movie);
        }

        internal override HandWriteCanvas HWCanvas {
            get {
                return paintCanvas;
            }
        }

        internal override SheetTitle SheetTitleObj {
            get {
                return sheetTitle;
            }
        }

        protected override ColorMarker ColorMarkerObj {
            get {
                return colorMaker;
            }
        }

        //コンテンツ部分のViewboxを取得
        internal override Viewbox GetViewBoxParts()
        {
            return viewBox;
        }

        protected override Size GetScrollSize(){
            return new Size(this.Width, this.Height);
        }

        protected override FrameworkElement GetCaptureAnimeRectangle() {
            return rectCaptureAnime;
        }
    }
}
