/*
 * Shows a small color marker that acts as a button for mouse and stylus. A press captures input,
 * and a release inside the marker's bounds raises Click through the dispatcher. The static Alpha
 * is applied to the background fill and top stroke when a marker is built. ChangeScale applies the
 * inverse of a parent's zoom so the marker keeps its on-screen size.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Sharp.TouchAndTray.General;

namespace Sharp.TouchAndTray.WorkareaControls.Sheets
{
    /// <summary>
    /// 指定の色を表すマーカー
    /// </summary>
    public partial class ColorMarker : UserControl
    {
        /// <summary>
        /// Alpha 127 makes the affected brushes about half transparent; it is read only in the
        /// constructor, so later changes affect only markers created after them.
        /// </summary>
        static byte _alpha = 127;
        static double _objectHeight = 34;
        static double _objectWidth = 34;

        public static byte Alpha { get { return ColorMarker._alpha; } set { ColorMarker._alpha = value; } }
        public static double ObjectHeight { get { return ColorMarker._objectHeight; } set { ColorMarker._objectHeight = value; } }
        public static double ObjectWidth { get { return ColorMarker._objectWidth; } set { ColorMarker._objectWidth = value; } }


        private ScaleTransform scaleTransform = new ScaleTransform(1,1);

        public ColorMarker()
        {
            InitializeComponent();
            this.PreviewMouseLeftButtonDown += ColorMarker_PreviewMouseLeftButtonDown;
            this.PreviewMouseLeftButtonUp += ColorMarker_PreviewMouseLeftButtonUp;
            this.StylusDown += ColorMarker_StylusDown;
            this.StylusUp += ColorMarker_StylusUp;
            // The scale transform is installed as the render transform so ChangeScale can adjust
            // it directly.
            this.RenderTransform = this.scaleTransform;
            //NOTICE 2回以上生成すると色が画素数分進んでしまう
            var s = back.Fill as SolidColorBrush;
            var c = s.Color;
            c.A = ColorMarker._alpha;
            s.Color = c;
            back.Fill = s;
            s = shapeTop.Stroke as SolidColorBrush;
            c = s.Color;
            c.A = ColorMarker._alpha;
            s.Color = c;
            shapeTop.Stroke = s;
        }

        //本当であればevent
        public event RoutedEventHandler Click = (sender, e) => { };

        public Color FillColor
        {
            // The getter assumes shapeTop.Fill is a SolidColorBrush; the setter replaces it with a
            // new brush each time.
            get { return (shapeTop.Fill as SolidColorBrush).Color; }
            set { shapeTop.Fill = new SolidColorBrush(value); }
        }

        /// <summary>
        /// 拡大率を消す
        /// </summary>
        public void ChangeScale(Point scale)
        {
            // Scaling around the top-left corner keeps that corner fixed; a scale of (2, 2) gives
            // 0.5 on each axis, so the marker looks the same size at 2x zoom.
            scaleTransform.CenterX = 0;
            scaleTransform.CenterY = 0;
            scaleTransform.ScaleX = 1/scale.X;
            scaleTransform.ScaleY = 1/scale.Y;
        }

        private void ColorMarker_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Mouse events promoted from a stylus carry a StylusDevice and are skipped here,
            // leaving them to the stylus handlers so one tap raises one Click.
            if (e.StylusDevice == null)
            {
                e.Handled = true;
                Mouse.Capture(this);
            }
        }
        private void ColorMarker_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (e.StylusDevice == null)
            {
                Mouse.Capture(null);
                Point pos = e.GetPosition(this);
                UpAction(e, pos);
                e.Handled = true;
            }
        }
        private void ColorMarker_StylusDown(object sender, StylusDownEventArgs e)
        {
            if (e.StylusDevice != null)
            {
                Stylus.Capture(this);
                e.Handled = true;
            }
        }
        private void ColorMarker_StylusUp(object sender, StylusEventArgs e)
        {
            if (e.StylusDevice != null)
            {
                Point pos = e.GetPosition(this);
                Stylus.Capture(null);
                UpAction(e, pos);
            }
        }
        private void UpAction(InputEventArgs e, Point pos)
        {
            // The hit area is the marker's own bounds, so a release at (40, 10) on a 34x34 marker
            // raises no Click.
            var area = new Rect(0, 0, this.ActualWidth, this.ActualHeight);
            if (area.Contains(pos))
            {
                // BeginInvoke raises Click after the input handler returns; the cast always
                // succeeds because InputEventArgs derives from RoutedEventArgs.
                this.Dispatcher.BeginInvoke(new Action(() => Click(this, (RoutedEventArgs)e)));
            }
        }
    }
}
