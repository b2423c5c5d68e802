/*
 * A placeholder sheet, rebuilt from serialized save info, that shows a message, the stored file
 * name and a file-select button. Create deserializes the info and sizes the sheet; the constructor
 * fills the texts, and the file name is added once the sheet has loaded. A button click opens a
 * file dialog placed by the host-set GetDisplayRectCallback and raises OnFileSelect with the
 * chosen path. The static properties are shared by every instance and are meant to be set by the
 * host before use. The sheet turns off handwriting, printing, rotation, scaling, stacking and
 * double-tap, and allows only drag and drop.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

using Microsoft.Win32;

using Sharp.TouchAndTray.General;

namespace Sharp.TouchAndTray.WorkareaControls.Sheets {
    /// <summary>
    /// 空像シート
    /// </summary>
    public partial class EmptySheet : SheetBase {
        #region デリゲート
        /// <summary> 表示座標取得コールバック </summary>
        public delegate Rect CallbackDisplayRect();
        #endregion

        #region クラス変数
        /// <summary> メッセージフォントサイズ </summary>
        private static double _messageFontSize = 12.0;

        /// <summary> ボタンフォントサイズ </summary>
        private static double _buttonFontSize = 12.0;

        /// <summary> ボタンマージン </summary>
        private static Thickness _buttonMargin = new Thickness(20.0);

        /// <summary> ボタン幅 </summary>
        private static double _buttonWidth = 120.0;

        /// <summary> ボタン高さ </summary>
        private static double _buttonHeight = 40.0;
        #endregion

        #region プロパティ
        /// <summary> 表示座標取得コールバック </summary>
        public static CallbackDisplayRect GetDisplayRectCallback { get; set; }

        /// <summary> ファイラー画面のフィルター文字列 </summary>
        public static string FileFilter { get; set; }

        /// <summary> ファイラー初期化ディレクトリ </summary>
        public static string InitDir { get; set; }

        /// <summary> メッセージフォントサイズ </summary>
        public static double MessageFontSize { get { return _messageFontSize; } set { _messageFontSize = value; } }

        /// <summary> ボタンフォントサイズ </summary>
        public static double ButtonFontSize { get { return _buttonFontSize; } set { _buttonFontSize = value; } }

        /// <summary> ボタンマージン </summary>
        public static Thickness ButtonMargin { get { return _buttonMargin; } set { _buttonMargin = value; } }

        /// <summary> ボタン幅 </summary>
        public static double ButtonWidth { get { return _buttonWidth; } set { _buttonWidth = value; } }

        /// <summary> ボタン高さ </summary>
        public static double ButtonHeight { get { return _buttonHeight; } set { _buttonHeight = value; } }
        #endregion

        #region イベント
        /// <summary>
        /// Carries the picked path, the path from the save info (null when the sheet was not built
        /// by Create) and the parent view item (null when the parent is not a WorkAreaViewItem).
        /// </summary>
        public class OnFileSelectEventArgs : EventArgs {
            #region プロパティ
            /// <summary> 選択パス </summary>
            public string SelectFilePath { get; set; }

            /// <summary> 選択前のファイル名 </summary>
            public string OriginalFilePath { get; set; }

            /// <summary> 自ViewItem </summary>
            public WorkAreaViewItem ViewItem { get; set; }
            #endregion
        }
        /// <summary> ファイル選択通知イベント </summary>
        public event EventHandler<OnFileSelectEventArgs> OnFileSelect = (param0, param1) => { };
        #endregion
        
        #region SheetBase抽象メソッド定義
        /// <summary>
        /// No handwriting canvas is returned, which matches CanHandWrite being set to false in the
        /// constructor.
        /// </summary>
        internal override HandWriteCanvas HWCanvas {
            get { return null; }
        }

        internal override SheetTitle SheetTitleObj {
            get { return null; }
        }

        protected override ColorMarker ColorMarkerObj {
            get { return null; }
        }
        #endregion

        #region ローカル変数
        /// <summary> シリアライズ情報 </summary>
        private SheetBase.SeiarizeableSaveInfo _saveInfo;
        #endregion

        #region FactoryMethod
        /// <summary>
        /// For save info whose Version is "1.0", InitialSize is overwritten with CurrentSize, so
        /// the sheet takes the current size; other versions keep the stored InitialSize. Pinned
        /// becomes IsContentsMode.
        /// </summary>
        public static EmptySheet Create( string xml ) {
            // 複雑な情報をシート内部に保持する
            var sheet = new EmptySheet();
            sheet._saveInfo = SheetBase.SeiarizeableSaveInfo.Deserialize( xml );
            // Path is assigned only after the constructor has run, which is why the file name
            // label is filled in the Loaded handler.
            sheet.Path = sheet._saveInfo.Path;
            // 以下２つでは、旧バージョンから最新版への読み込みをサポートする
            if ( sheet._saveInfo.Version == "1.0" ) {
                sheet._saveInfo.InitialSize = sheet._saveInfo.CurrentSize;
            }

            sheet.Width = sheet._saveInfo.InitialSize.Width;
            sheet.Height = sheet._saveInfo.InitialSize.Height;
            sheet.IsContentsMode = sheet._saveInfo.Pinned;
            return sheet;
        }
        #endregion
        #region コンストラクタ
        /// <summary>
        /// A sheet built directly with this constructor has no _saveInfo, so
        /// GetSeiarizeableSaveInfo returns null and OriginalFilePath stays unset.
        /// </summary>
        public EmptySheet()
            : base(true) {
            InitializeComponent();

            // 翻訳文から設定
            txtMsg.Text = Properties.Resources.MSG001;
            btnFileSelect.Content = Properties.Resources.SelectFile;
            Loaded += EmptySheet_Loaded;
            // 書き込み禁止
            CanHandWrite = false;
            IsPrintable = false;
        }
        #endregion
        #region イベント
        /// <summary> ロード時 </summary>
        private void EmptySheet_Loaded(object sender, RoutedEventArgs e) {
            // When Path is null, GetFileName returns null and only the label text is shown.
            txtFileName.Text = Properties.Resources.FileName + System.IO.Path.GetFileName( Path );
        }

        /// <summary>
        /// 配置ボタンのクリック
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Click( object sender, RoutedEventArgs e ) {
            // ジェスチャー処理中は、ダイアログオープンを無効にする
            if ( DuringManipulation ) { return; }
            // コピー・カットモードドラッグ中は、無効にする
            if ( WorkAreaViewItem.CurrentOperationItem != null ) { return; }

            // 自身を一番手前に表示
            ZIndexChange();

            // The callback is called without a null check, so the host must assign it before any
            // click.
            var filterDispRect = GetDisplayRectCallback();

            var owner = Window.GetWindow( this );
            // The dialog is shown inside this using block so the position controller applies while
            // ShowDialog runs and is disposed once it closes.
            using ( new CommonDialogPositionController( owner, filterDispRect, true ) ) {
                var dialog = new OpenFileDialog();
                // The dialog opens on the current file's name and extension. Filter and
                // InitialDirectory come from the shared static settings.
                dialog.FileName = System.IO.Path.GetFileName( this.Path );
                dialog.DefaultExt = System.IO.Path.GetExtension( this.Path );
                dialog.Filter = FileFilter;
                dialog.InitialDirectory = InitDir;

                // ダイアログを表示します
                if ( dialog.ShowDialog() == true ) {
                    OnFileSelectEventArgs ev_arg;
                    ev_arg = new OnFileSelectEventArgs();
                    ev_arg.SelectFilePath = dialog.FileName;
                    if ( _saveInfo != null ) {
                        ev_arg.OriginalFilePath = _saveInfo.Path;
                    }
                    // The as cast yields null when the sheet is not hosted directly in a
                    // WorkAreaViewItem.
                    ev_arg.ViewItem = ( Parent as WorkAreaViewItem );

                    // ログ
                    OutLogSheetEmpty( System.IO.Path.GetFileName( dialog.FileName ) );

                    // ファイル選択イベント開始
                    OnFileSelect( this, ev_arg );
                }
            }
        }

        /// <summary>
        /// 表示に必要な処理
        /// </summary>
        /// <param name="wi"></param>
        /// <param name="center"></param>
        public override void Bind( WorkAreaViewItem wi, Point center = new Point() ) {
            // コンテンツの特性に依存した設定を変更する
            wi.CanRotate = false;
            // Placeholder sheets cannot be scaled, stacked or double-tapped; they can only be
            // moved by drag and drop.
            wi.CanScale = false;
            wi.CanStack = false;
            wi.CanDoubleTap = false;
            wi.CanDragDrop = true;

            // With no center given, center is the default Point, (0,0).
            wi.Content = this;
            wi.Center = center;
        }

        /// <summary>
        /// 必要な保存情報を返す
        /// </summary>
        /// <returns></returns>
        protected override SheetBase.SeiarizeableSaveInfo GetSeiarizeableSaveInfo() {
            // シートの場合は、自身が持っているインスタンスを保存する
            // 別シートでは、専用のクラスを起動して、保持させる
            return _saveInfo;
        }

        /// <summary>
        /// 初期ロード
        /// 必要に応じて、派生クラスで独自実装する
        /// シートごとの独自初期化が必要であれば、LoadAtViewItemBindでオーバーライドする
        /// 該当クラスでのロードが終わったら、BaseのLoadをコールする必要があるので注意
        /// </summary>
        public override void Load() {
        }

        /// <summary>
        /// 各シート共有の情報の破棄を行う
        /// </summary>
        public override void UnLoad() {
            // No state of its own is released; only the shared cleanup in the base class runs.
            base.UnLoad();
        }
        #endregion
        #region 外部向け関数
        /// <summary>
        /// イメージ取得用全体元号取得
        /// </summary>
        /// <param name="element"></param>
        /// <param name="clip"></param>
        internal override void GetCaptureBaseElement( out FrameworkElement element, out Size clip ) {
            // The whole baseGrid is captured at its actual size, which is zero before the first
            // layout pass.
            element = this.baseGrid;
            clip = new Size( this.baseGrid.ActualWidth, this.baseGrid.ActualHeight );
        }

        /// <summary>
        /// アクティブ枠の描画を行うレクタングルコントロールの取得
        /// </summary>
        /// <returns></returns>
        protected override Rectangle GetBorderParts() {
            // rectBorder is the rectangle that draws the active frame around this sheet.
            return rectBorder;
        }
        #endregion

        #region ユーザアクションログ
        /// <summary>
        /// シートが空の状態で起動された際のログ記録処理
        /// </summary>
        /// <param name="fileName"></param>
        private void OutLogSheetEmpty( string fileName ) {
            // Only the selected file name is logged; the other detail fields are empty strings.
            OperationLogger.Out( OperationLogger.Category.Operation, "SelectEnpty",
                                "", fileName, "", "", "" );
        }
        #endregion
    }
}
