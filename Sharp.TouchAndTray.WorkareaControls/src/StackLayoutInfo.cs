/*
 * Stack entry data for XML: XmlSerializer skips the BitmapSource thumbnail, which is written
 * instead as a Base64 Thumb attribute through XmlThumb, with ImageUtility converting it in both
 * directions.
 */
using System;
using System.Xml.Serialization;
using System.Windows.Media.Imaging;

namespace Sharp.TouchAndTray.WorkareaControls
{
    public class StackLayoutInfo
    {
        #region StackItem（XML要素）

		[XmlIgnore]
		public BitmapSource Thumb { get; set; }

		[XmlAttribute("Thumb")]
		public string XmlThumb
		{
			get
			{
				return General.ImageUtility.BitmapToBase64String(Thumb);
			}
			set
			{
				Thumb = General.ImageUtility.Base64StringToBitmap(value);
			}
		}

		public string Xml { get; set; }

		public string Title { get; set; }

		public int Index { get; set; }
        #endregion
    }
}
