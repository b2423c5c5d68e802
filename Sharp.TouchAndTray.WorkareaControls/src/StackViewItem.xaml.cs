/*
 * Presents one tile. Title, TitleBackground and Thumb read and write the title text, title border
 * and image parts directly, while Xml and Item only hold values for callers. The constructor
 * outlines the tile with SheetBase's shadow size and brush and clears the title background.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Sharp.TouchAndTray.WorkareaControls
{
    /// <summary>
    /// StackViewItem.xaml の相互作用ロジック
    /// </summary>
    public partial class StackViewItem : ContentControl
    {
        public string Title
        {
            get { return this.tbkTitle.Text; }
            set { this.tbkTitle.Text = value; }
        }

        public Brush TitleBackground
        {
            get { return this.BorderTitle.Background; }
            set { this.BorderTitle.Background = value; }
        }

        public ImageSource Thumb
        {
            get { return this.imgThumb.Source; }
            set
            {
                this.imgThumb.Source = value;
            }
        }

        public string Xml { get; set; }

        public WorkAreaViewItem Item { get; set; }

        private DropShadowEffect effect = new DropShadowEffect
        {
            BlurRadius = 15,
            Opacity = 0.3,
            ShadowDepth = 0
        };

        public StackViewItem()
            : base()
        {
            // InitializeComponent must run first, because it creates rectBorder and the other
            // named parts that the following lines and the properties use.
            InitializeComponent();
            rectBorder.StrokeThickness = Sheets.SheetBase.ShadowEffectSize;
            rectBorder.Stroke = Sheets.SheetBase._dropShadowEffectBrush;
            TitleBackground = new SolidColorBrush(Colors.Transparent);
        }

        // WPFの仕様なんだか知らないけど、ボタンの背景色に不透明度をセットすると、
        // なぜかボタンを横切る線が引かれる
        protected override void OnRender(DrawingContext drawingContext)
        {
        }
    }
}
