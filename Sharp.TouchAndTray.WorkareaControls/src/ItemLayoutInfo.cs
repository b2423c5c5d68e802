/*
 * Holds an item's size, center, matrix and orientation, and rescales size and center between
 * stored and current-display coordinates with WorkAreaView.DisplayRatio.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Sharp.TouchAndTray.WorkareaControls
{
    public class ItemLayoutInfo
    {
        #region Item（XML要素）

		public Size Size { get; set; }
		public Point Center { get; set; }
		public Matrix Matrix { get; set; }
		public double Orientation { get; set; }
        
		#endregion

		public void ConvartToCurrentDisplay()
		{
			Point ratio = WorkAreaView.DisplayRatio;
			Size = new Size(Size.Width * ratio.X, Size.Height * ratio.Y);
			Center = new Point(Center.X * ratio.X, Center.Y * ratio.Y);
		}

		/// <summary>
		/// Exact inverse of ConvartToCurrentDisplay; both methods leave Matrix and Orientation
		/// unchanged.
		/// </summary>
		public void ConvartToFullHD()
		{
			Point ratio = WorkAreaView.DisplayRatio;
			Size = new Size(Size.Width / ratio.X, Size.Height / ratio.Y);
			Center = new Point(Center.X / ratio.X, Center.Y / ratio.Y);
		}

		/// <summary>
		/// Scales both sides by one factor, keeping the aspect ratio, until the tighter side
		/// reaches its minimum plus one: 50x200 with a minimum of 100x100 gives a factor of 50/101,
		/// so the result is 101x404.
		/// </summary>
		public void AdjustToMinSize(Size minSize)
		{
			double lesswidth, lessheight, scalefactor;
			
			if (Size.Width < minSize.Width || Size.Height < minSize.Height)
			{
				lesswidth = (double)Size.Width / (minSize.Width + 1);
				lessheight = (double)Size.Height / (minSize.Height + 1);
				scalefactor = Math.Min(lesswidth, lessheight);
				
				Size = new Size(Size.Width/scalefactor, Size.Height/scalefactor);
			}
		}

       /// <summary>
       /// LayoutInfo.Deserialize overwrites this with "1.0" for records read without a version.
       /// </summary>
       public string Verion = "1.1";
    } 
}
