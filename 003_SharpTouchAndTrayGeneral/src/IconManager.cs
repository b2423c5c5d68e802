/*
 * Placeholder icons shown for a file until its thumbnail is made: a page drawn in code, coloured
 * by the file's document type and labelled with its extension, so no image files are needed.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace Sharp.TouchAndTray.General
{
    public static class IconManager
    {
        /// <summary>
        /// The placeholder for path; large gives a 192x256 page, otherwise 36x48.
        /// </summary>
        public static ImageSource GetDefaultIcon(string path, bool large)
        {
            double height = large ? 256 : 48;
            double width = height * 0.75;
            Color color = FileUtility.GetDocumentType(path) switch
            {
                FileUtility.DocumentType.PDF => Colors.Firebrick,
                FileUtility.DocumentType.MSOffice => Colors.RoyalBlue,
                FileUtility.DocumentType.Image or FileUtility.DocumentType.Tiff => Colors.SeaGreen,
                FileUtility.DocumentType.Movie => Colors.DarkOrchid,
                FileUtility.DocumentType.WebShortCut => Colors.DarkCyan,
                FileUtility.DocumentType.Memo or FileUtility.DocumentType.Note => Colors.DarkOrange,
                _ => Colors.Gray,
            };

            DrawingGroup icon = new DrawingGroup();
            icon.Children.Add(new GeometryDrawing(new SolidColorBrush(color), null,
                new RectangleGeometry(new Rect(0, 0, width, height), width / 12, width / 12)));
            FormattedText label = new FormattedText(Path.GetExtension(path).TrimStart('.').ToUpperInvariant(),
                CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), height / 6, Brushes.White, 1.0);
            icon.Children.Add(new GeometryDrawing(Brushes.White, null,
                label.BuildGeometry(new Point((width - label.Width) / 2, (height - label.Height) / 2))));
            DrawingImage image = new DrawingImage(icon);
            image.Freeze();
            return image;
        }
    }
}
