/*
 * Reads and writes the .note file: one handwritten page of a fixed canvas size. The file holds the
 * canvas width and height (two 32-bit integers) followed by the strokes in ISF. The page itself is
 * plain white paper of the canvas size (BackGroundImage), which GetThumbnail draws under the
 * strokes.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Sharp.TouchAndTray.General.NoteLib
{
    public class NoteReaderWriter
    {
        public class NoteInfo
        {
            /// <summary>
            /// Size of the page the strokes were written on.
            /// </summary>
            public System.Drawing.Size CanvasSize { get; set; }
        }

        public NoteInfo Info { get; } = new NoteInfo();

        public StrokeCollection Strokes { get; set; } = new StrokeCollection();

        public BitmapSource BackGroundImage
        {
            get
            {
                int width = Info.CanvasSize.Width;
                byte[] pixels = new byte[width * Info.CanvasSize.Height];
                Array.Fill(pixels, (byte)255);
                BitmapSource paper = BitmapSource.Create(width, Info.CanvasSize.Height, 96, 96, PixelFormats.Gray8, null, pixels, width);
                paper.Freeze();
                return paper;
            }
        }

        /// <summary>
        /// Reads the note at path. The canvas size is always read; the strokes only when
        /// withStrokes is set, so a caller that only needs the size, or that replaces the strokes
        /// before Save, skips decoding them.
        /// </summary>
        public void Load(string path, bool withStrokes)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
            {
                Info.CanvasSize = new System.Drawing.Size(reader.ReadInt32(), reader.ReadInt32());
                byte[] isf = reader.ReadBytes((int)(reader.BaseStream.Length - reader.BaseStream.Position));
                if (withStrokes && isf.Length > 0)
                {
                    Strokes = new StrokeCollection(new MemoryStream(isf));
                }
            }
        }

        public void Save(string path)
        {
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(Info.CanvasSize.Width);
                writer.Write(Info.CanvasSize.Height);
                writer.Flush();
                Strokes.Save(writer.BaseStream);
            }
        }

        /// <summary>
        /// The page with its strokes, fitted into size.
        /// </summary>
        public BitmapImage GetThumbnail(Size size)
        {
            Rect page = new Rect(0, 0, Info.CanvasSize.Width, Info.CanvasSize.Height);
            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext context = visual.RenderOpen())
            {
                context.DrawImage(BackGroundImage, page);
                Strokes.Draw(context);
            }
            RenderTargetBitmap bitmap = new RenderTargetBitmap((int)page.Width, (int)page.Height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            return ImageUtility.GetThumbnail(bitmap, size);
        }
    }
}
