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
            Color color;
            switch (FileUtility.GetDocumentType(path))
            {
                case FileUtility.DocumentType.PDF:
                    color = Colors.Firebrick;
                    break;
                case FileUtility.DocumentType.MSOffice:
                    color = Colors.RoyalBlue;
                    break;
                case FileUtility.DocumentType.Image:
                case FileUtility.DocumentType.Tiff:
                    color = Colors.SeaGreen;
                    break;
                case FileUtility.DocumentType.Movie:
                    color = Colors.DarkOrchid;
                    break;
                case FileUtility.DocumentType.WebShortCut:
                    color = Colors.DarkCyan;
                    break;
                case FileUtility.DocumentType.Memo:
                case FileUtility.DocumentType.Note:
                    color = Colors.DarkOrange;
                    break;
                default:
                    color = Colors.Gray;
                    break;
            }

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
