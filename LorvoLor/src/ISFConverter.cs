using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LorvoLor
{
    /// <summary>
    /// Reads an ink file (.isf) into m_oObj.Strokes and renders those strokes to a PNG.
    /// </summary>
    class ISFConverter
    {
        public InkPresenter m_oObj = new InkPresenter();

        /// <summary>Loads the strokes of isfPath; false when the file is missing or not ink.</summary>
        public bool Open(string isfPath)
        {
            try
            {
                using (FileStream fs = File.OpenRead(isfPath))
                {
                    m_oObj.Strokes = new StrokeCollection(fs);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the strokes' bounding box, scaled to width x height pixels, as a PNG on a
        /// transparent background. 0 x 0 keeps the strokes' own size.
        /// </summary>
        public void SavePng(string path, double width, double height)
        {
            Rect bounds = m_oObj.Strokes.GetBounds();
            if (width <= 0 || height <= 0)
            {
                width = bounds.Width;
                height = bounds.Height;
            }
            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                dc.PushTransform(new ScaleTransform(width / bounds.Width, height / bounds.Height));
                dc.PushTransform(new TranslateTransform(-bounds.X, -bounds.Y));
                m_oObj.Strokes.Draw(dc);
            }
            RenderTargetBitmap bitmap = new RenderTargetBitmap((int)Math.Ceiling(width), (int)Math.Ceiling(height), 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (FileStream fs = new FileStream(path, FileMode.Create))
            {
                encoder.Save(fs);
            }
        }
    }
}
