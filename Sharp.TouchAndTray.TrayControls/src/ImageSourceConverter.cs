/*
 * Converts a bound System.Drawing Bitmap into a frozen WPF BitmapImage by re-encoding it as PNG in
 * memory. Any other value, including null, yields null.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using System.Drawing.Imaging;
using System.Drawing;
using System.Windows.Media.Imaging;
using System.IO;

namespace Sharp.TouchAndTray.TrayControls {
	//! ImageSourceへの変換コンバータ
	public class ImageSourceConverter : IValueConverter {
		//! バインディングソースからバインディングターゲット
		public object Convert(object value,
							  Type targetType,
							  object parameter,
							  CultureInfo culture) {

			Bitmap bmp = value as Bitmap;
			BitmapImage image = null;

			//画像をリソースから解放出来るようにBitmapImageに変換
			if(bmp != null) {
				using (var stream = new MemoryStream()) {
					bmp.Save(stream, ImageFormat.Png);
					stream.Position = 0;
					image = new BitmapImage();
					image.BeginInit();
					// OnLoad decodes all pixels during EndInit, so the image stays intact when the
					// using block disposes the stream.
					image.CacheOption = BitmapCacheOption.OnLoad;
					image.CreateOptions = BitmapCreateOptions.None;
					image.StreamSource = stream;		//読み込みが終わるまでstreamは開放されないため注意
					image.EndInit();
					// Freezing makes the image read-only and usable from other threads.
					image.Freeze();
				}
				// The source Bitmap is disposed here, so the binding source must not use it after
				// conversion.
				bmp.Dispose();
			}
			return image;
		}

		//! (使用しない)
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
			throw new NotSupportedException();
		}
	}
}
