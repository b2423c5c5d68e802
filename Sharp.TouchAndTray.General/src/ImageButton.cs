/*
 * The button of the sheet title's colour and close buttons: a plain Button (Click, Visibility)
 * that shows a blank square placeholder image, so in the title's row it is as wide as the row is
 * high and can be tapped.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Sharp.TouchAndTray.General
{
    public class ImageButton : Button
    {
        public ImageButton()
        {
            this.Content = new Image
            {
                Source = new DrawingImage(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 1, 1)))),
            };
        }
    }
}
