/*
 * Image helpers for sheets and caches: loading image files as frozen BitmapImages, sizes and
 * fitting, thumbnails, conversion between GDI+ bitmaps, PNG base64 text and WPF images, screen
 * capture, scaling ink strokes, the display's DPI and screen size, and a transparency test.
 * Every BitmapImage returned is frozen, so it can be handed between threads.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Sharp.TouchAndTray.General
{
    public static class ImageUtility
    {
        /// <summary>
        /// Largest page image, in pixels; larger pages are fitted into it.
        /// </summary>
        public static readonly System.Drawing.Size LIMIT_SIZE = new System.Drawing.Size(4096, 4096);

        /// <summary>
        /// Loads an image file, decoded to decodeWidth pixels wide when that is above 0. Returns
        /// null when the file cannot be read as an image.
        /// </summary>
        public static BitmapImage GetBitmapForFile(string path, int decodeWidth = 0)
        {
            try
            {
                return FromStream(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), decodeWidth);
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, Logger.ClientMethodType.Render);
                return null;
            }
        }

        /// <summary>
        /// Pixel size of an image file, read from its header without decoding the pixels.
        /// </summary>
        public static System.Drawing.Size GetDimensions(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                BitmapFrame frame = BitmapFrame.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                return new System.Drawing.Size(frame.PixelWidth, frame.PixelHeight);
            }
        }

        /// <summary>
        /// Size shrunk, keeping its aspect ratio, to fit inside bounds; a size that already fits
        /// is returned unchanged. Example: 1600x1200 in 800x800 gives 800x600.
        /// </summary>
        public static Size CalcFitSize(Size size, Size bounds)
        {
            double scale = Math.Min(1.0, Math.Min(bounds.Width / size.Width, bounds.Height / size.Height));
            return new Size(size.Width * scale, size.Height * scale);
        }

        /// <summary>
        /// The image scaled, keeping its aspect ratio, to fit inside size (in pixels). An image
        /// smaller than size is enlarged only when enlarge is set.
        /// </summary>
        public static BitmapImage GetThumbnail(BitmapSource source, Size size, bool enlarge = false)
        {
            double scale = Math.Min(size.Width / source.PixelWidth, size.Height / source.PixelHeight);
            if (enlarge == false)
            {
                scale = Math.Min(scale, 1.0);
            }
            return FromStream(EncodePng(new TransformedBitmap(source, new ScaleTransform(scale, scale))));
        }

        public static BitmapImage BmpToBitmapImage(System.Drawing.Bitmap bitmap, int width = -1, int height = -1)
        {
            MemoryStream stream = new MemoryStream();
            bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            return FromStream(stream, width, height);
        }

        /// <summary>
        /// A new all-white bitmap; the caller disposes it.
        /// </summary>
        public static System.Drawing.Bitmap White(int width, int height)
        {
            System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(width, height);
            using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap))
            {
                graphics.Clear(System.Drawing.Color.White);
            }
            return bitmap;
        }

        /// <summary>
        /// Scales strokes in place, pen tips included: by (scaleX, scaleY) when toDisplay is set
        /// (stored size to display size), else by its inverse (display size back to stored size).
        /// </summary>
        public static void StrokeScaleChange(StrokeCollection strokes, double scaleX, double scaleY, bool toDisplay)
        {
            Matrix matrix = new Matrix();
            if (toDisplay)
            {
                matrix.Scale(scaleX, scaleY);
            }
            else
            {
                matrix.Scale(1 / scaleX, 1 / scaleY);
            }
            strokes.Transform(matrix, true);
        }

        public static Point GetDisplayDpi()
        {
            using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
            {
                return new Point(graphics.DpiX, graphics.DpiY);
            }
        }

        public static Size GetPrimaryScreenSize()
        {
            return new Size(SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);
        }

        /// <summary>
        /// The image as base64 PNG text; null for no image.
        /// </summary>
        public static string BitmapToBase64String(BitmapSource source)
        {
            if (source == null)
            {
                return null;
            }
            using (MemoryStream stream = EncodePng(source))
            {
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        /// <summary>
        /// The image in base64 PNG text written by BitmapToBase64String; null for no text.
        /// </summary>
        public static BitmapImage Base64StringToBitmap(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            return FromStream(new MemoryStream(Convert.FromBase64String(text)));
        }

        /// <summary>
        /// What the screen shows inside rect (screen pixels).
        /// </summary>
        public static BitmapImage ScreenCapture(System.Drawing.Rectangle rect)
        {
            using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(rect.Width, rect.Height))
            {
                using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap))
                {
                    graphics.CopyFromScreen(rect.Location, System.Drawing.Point.Empty, rect.Size);
                }
                return BmpToBitmapImage(bitmap);
            }
        }

        /// <summary>
        /// True when any pixel of the image is not fully opaque.
        /// </summary>
        public static bool CheckForTransparentImage(BitmapSource source)
        {
            FormatConvertedBitmap bgra = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            int stride = bgra.PixelWidth * 4;
            byte[] pixels = new byte[stride * bgra.PixelHeight];
            bgra.CopyPixels(pixels, stride, 0);
            for (int i = 3; i < pixels.Length; i += 4)
            {
                if (pixels[i] != 255)
                {
                    return true;
                }
            }
            return false;
        }

        private static MemoryStream EncodePng(BitmapSource source)
        {
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            MemoryStream stream = new MemoryStream();
            encoder.Save(stream);
            return stream;
        }

        /// <summary>
        /// Decodes the whole stream into a frozen BitmapImage, at the given pixel width or height
        /// when above 0, and disposes the stream.
        /// </summary>
        private static BitmapImage FromStream(Stream stream, int width = -1, int height = -1)
        {
            using (stream)
            {
                stream.Position = 0;
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                if (width > 0)
                {
                    image.DecodePixelWidth = width;
                }
                if (height > 0)
                {
                    image.DecodePixelHeight = height;
                }
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }
    }
}
