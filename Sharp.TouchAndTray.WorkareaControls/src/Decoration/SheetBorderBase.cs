/*
 * Draws a decorative frame image around a sheet and ties that frame's lifetime to the sheet. The
 * abstract base records the image path and the frame kind, saves them as "Kind|path", and parses
 * that string back in LoadSheetFrame to pick the subclass. It also listens to both of the sheet's
 * unload events, so the frame detaches itself and clears sheet.SheetFrame. SimpleTileBorder
 * repeats the whole image around the edges. CornerSpecificTileBorder draws the image mirrored at
 * each corner and stretches a thin strip of it along each side. Each subclass's SetBorder replaces
 * the sheet's current frame, redraws the sheet and stores the new save string.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Sharp.TouchAndTray.WorkareaControls.Sheets;
using System.Windows.Media.Imaging;

namespace Sharp.TouchAndTray.WorkareaControls.Decoration
{
    public abstract class SheetBorderBase
    {
        /// <summary>
        /// Pixels by which SimpleTileBorder grows the sheet's rectangle before placing tiles.
        /// </summary>
        protected const int kBorderOffset = 1;
        /// <summary>
        /// Names written into the save string. Their text must match what LoadSheetFrame parses.
        /// </summary>
        protected enum FrameDataType
        {
            None,
            SimpleTile,
            CornerFrame
        }

        private const char kParamSeparator = '|';

        public string BorderFrameImg
        {
            get;
            private set;
        }

        protected SheetBase adornedElement;
        
        public SheetBorderBase(SheetBase adornedElement, string imagePath)
        {
            this.adornedElement = adornedElement;
            this.BorderFrameImg = imagePath;
            //Subscribe for adornedElement unload event
            adornedElement.Unloaded += new RoutedEventHandler(adornedElement_Unloaded);
            // Both the routed Unloaded event and the sheet's own OnUnloaded event lead to the same
            // Unload, which can run more than once.
            adornedElement.OnUnloaded += new EventHandler<EventArgs>(adornedElement_OnUnloaded);
        }

        void adornedElement_OnUnloaded(object sender, EventArgs e)
        {
            this.Unload();
        }

        void adornedElement_Unloaded(object sender, RoutedEventArgs e)
        {
            this.Unload();
        }

        public void Unload()
        {
            // The null check makes repeated calls harmless. After the first call the frame no
            // longer refers to the sheet.
            if(null != adornedElement)
            {
                adornedElement.OnUnloaded -= new EventHandler<EventArgs>(adornedElement_OnUnloaded);
                adornedElement.Unloaded -= new RoutedEventHandler(adornedElement_Unloaded);
                adornedElement.SheetFrame = null;
                adornedElement = null;
            }
        }

        /// <summary>
        /// Produces, for example, "SimpleTile|" followed by the image path. LoadSheetFrame reads
        /// this form back.
        /// </summary>
        internal string GetSaveAttribute()
        {
            return FrameType.ToString() + kParamSeparator + BorderFrameImg;
        }

        protected abstract FrameDataType FrameType
        {
            get;
        }

        public static void Unload(SheetBase sheet)
        {
            // Unloads the current frame and also clears SheetFrame, even if the frame had already
            // dropped its own link to the sheet.
            if (null != sheet && null != sheet.SheetFrame)
            {
                sheet.SheetFrame.Unload();
                sheet.SheetFrame = null;
            }
        }

        public static void LoadSheetFrame(SheetBase sheet, string frame)
        {
            if (null != sheet)
            {
                // A null or empty string removes any frame.
                if (string.IsNullOrEmpty(frame))
                {
                    Unload(sheet);
                }
                else
                {
                    string[] frameParams = frame.Split(kParamSeparator);
                    // Needs exactly two parts, so a path that itself contains '|' is ignored and
                    // the current frame stays.
                    if (null != frameParams && 2 == frameParams.Count())
                    {
                        FrameDataType frameType = FrameDataType.None;
                        // When the kind is not recognised, TryParse leaves None, and the default
                        // case keeps the current frame. Enum.TryParse also accepts numeric text
                        // such as "1".
                        Enum.TryParse<FrameDataType>(frameParams[0], out frameType);
                        switch(frameType)
                        {
                            case FrameDataType.SimpleTile:
                                SimpleTileBorder.SetBorder(sheet, frameParams[1]);
                                break;
                            case FrameDataType.CornerFrame:
                                CornerSpecificTileBorder.SetBorder(sheet, frameParams[1]);
                                break;
                            default:
                                //Frame is not supported now
                                break;
                        }
                    }
                }
            }
        }

        public abstract void Render(DrawingContext drawingContext);
    }

    public class SimpleTileBorder : SheetBorderBase
    {
        protected override FrameDataType FrameType
        {
            get { return FrameDataType.SimpleTile; }
        }

        BitmapFrame borderImageFrame;

        public SimpleTileBorder(SheetBase adornedElement, string imagePath)
            : base(adornedElement, imagePath)
        {
            try
            {
                // A missing or unreadable image throws. The catch detaches from the sheet before
                // rethrowing, so no event handlers stay behind. Freezing makes the bitmap
                // read-only for drawing.
                borderImageFrame = BitmapFrame.Create(new Uri(imagePath));
                borderImageFrame.Freeze();
            }
            catch
            {
                Unload();
                throw;
            }
        }

        public static void SetBorder(SheetBase sheet, string borderFrameImg)
        {
            if (null != sheet)
            {
                // Skips rebuilding when a frame of this kind already uses the same image string.
                if (null != sheet.SheetFrame && sheet.SheetFrame is SimpleTileBorder
                    && 0 == string.Compare(sheet.SheetFrame.BorderFrameImg, borderFrameImg))
                {
                    //Same Image Already set no need to change
                    return;
                }
                // The old frame is removed before the new one is built. If construction throws,
                // the sheet is left with no frame.
                Unload(sheet);
                SheetBorderBase border = new SimpleTileBorder(sheet, borderFrameImg);
                sheet.SheetFrame = border;
                sheet.InvalidateVisual();
                // Stores the save string on the sheet so LoadSheetFrame can rebuild the frame
                // later.
                sheet.UpdateCustomAttribute(SheetBase.SheetCustomAttributes.Frame, border.GetSaveAttribute(), false);
            }
        }

        public override void Render(DrawingContext drawingContext)
        {
            // The rectangle starts at (0,0) with the sheet's desired size and grows by 1 on every
            // side. It is at least 2 wide and high, so each repeat count below is at least 1 for a
            // non-empty image.
            Rect borderRect = new Rect(adornedElement.DesiredSize);
            borderRect.Inflate(kBorderOffset, kBorderOffset);
            double width = borderImageFrame.Width;
            double height = borderImageFrame.Height;

            //Get number of repeats
            int horizontalRepeats = (int)Math.Ceiling(borderRect.Width / width);
            double halfHorizontalWidth = borderRect.Width / horizontalRepeats;

            // Two extra tiles per row cover the corner squares to the left and right. With 3 tiles
            // that makes 5 tiles in each of the top and bottom rows.
            horizontalRepeats += 2; //Adding repeats for Top & bottom spacing

            int verticaltRepeats = (int)Math.Ceiling(borderRect.Height / height);
            double halfVerticalHeight = borderRect.Height / verticaltRepeats;

            Size horizontalSize = new Size(halfHorizontalWidth, halfVerticalHeight);

            Point spanStart = borderRect.TopLeft;
            Point end = borderRect.BottomLeft;
            spanStart.Offset(-halfHorizontalWidth, -halfVerticalHeight);
            end.Offset(-halfHorizontalWidth, 0);

            // A Rect built from two points spans between them. This gives the tile size, placed
            // one tile up and to the left of the rectangle.
            Rect startPoint = new Rect(spanStart, borderRect.TopLeft);
            Rect endPoint = new Rect(end, horizontalSize);
            
            for (int i = 0; i < horizontalRepeats; i++)
            {
                drawingContext.DrawImage(borderImageFrame, startPoint);
                drawingContext.DrawImage(borderImageFrame, endPoint);

                startPoint.Offset(halfHorizontalWidth, 0);
                endPoint.Offset(halfHorizontalWidth, 0);
            }

            //For vertical walk
            spanStart.Offset(0, halfVerticalHeight);
            Rect leftMost = new Rect(spanStart, horizontalSize);
            // The right column sits just outside the right edge, and the left column just outside
            // the left edge.
            Rect rightMost = new Rect(borderRect.TopRight, horizontalSize);

            for (int i = 0; i < verticaltRepeats; i++)
            {
                drawingContext.DrawImage(borderImageFrame, leftMost);
                drawingContext.DrawImage(borderImageFrame, rightMost);

                leftMost.Offset(0, halfVerticalHeight);
                rightMost.Offset(0, halfVerticalHeight);
            }
        }
    }

    public class CornerSpecificTileBorder : SheetBorderBase
    {
        /// <summary>
        /// Size of the strip, as a fraction of the image, that is stretched along each side. It is
        /// the last tenth, from 0.9 to 1.0.
        /// </summary>
        private const double kEdgeArea = 0.1;
        BitmapFrame borderImageFrame;
        ImageBrush topHorizontalBrush;
        ImageBrush bottomHorizontalBrush;
        ImageBrush leftVerticalBrush;
        ImageBrush rightVerticalBrush;
        ImageBrush topLeftCornerBrush;
        ImageBrush bottmLeftCornerBrush;
        ImageBrush topRightCornerBrush;
        ImageBrush bottmRightCornerBrush;
        /// <summary>
        /// Corners and side thicknesses are drawn at the bitmap's own size.
        /// </summary>
        Size bitmapSize;

        protected override FrameDataType FrameType
        {
            get { return FrameDataType.CornerFrame; }
        }

        public CornerSpecificTileBorder(SheetBase adornedElement, string imagePath)
            : base(adornedElement, imagePath)
        {
            try
            {
                borderImageFrame = BitmapFrame.Create(new Uri(imagePath));
                borderImageFrame.Freeze();
            }
            catch
            {
                Unload();
                throw;
            }
            bitmapSize = new Size(borderImageFrame.Width, borderImageFrame.Height);

            topHorizontalBrush = new ImageBrush(borderImageFrame);
            topHorizontalBrush.Stretch = Stretch.Fill;
            topHorizontalBrush.TileMode = TileMode.FlipXY;
            // Viewbox units are relative to the image here, so this selects the right-most tenth
            // of the image at full height for horizontal edges.
            topHorizontalBrush.Viewbox = new Rect(0.9, 0, kEdgeArea, 1);

            bottomHorizontalBrush = new ImageBrush(borderImageFrame);
            bottomHorizontalBrush.Stretch = Stretch.Fill;
            bottomHorizontalBrush.TileMode = TileMode.FlipXY;
            bottomHorizontalBrush.Viewbox = new Rect(0.9, 0, kEdgeArea, 1);

            leftVerticalBrush = new ImageBrush(borderImageFrame);
            leftVerticalBrush.Stretch = Stretch.Fill;
            leftVerticalBrush.TileMode = TileMode.FlipXY;
            // Selects the bottom tenth of the image at full width for vertical edges.
            leftVerticalBrush.Viewbox = new Rect(0, 0.9, 1, kEdgeArea);

            rightVerticalBrush = new ImageBrush(borderImageFrame);
            rightVerticalBrush.Stretch = Stretch.Fill;
            rightVerticalBrush.TileMode = TileMode.FlipXY;
            rightVerticalBrush.Viewbox = new Rect(0, 0.9, 1, kEdgeArea);

            // Each corner brush uses the whole image. The top-left one draws it unmirrored, and
            // the others are mirrored about the centre to face their own corners.
            topLeftCornerBrush = new ImageBrush(borderImageFrame);

            bottmLeftCornerBrush = new ImageBrush(borderImageFrame);
            bottmLeftCornerBrush.RelativeTransform = new ScaleTransform(1, -1, 0.5, 0.5);

            topRightCornerBrush = new ImageBrush(borderImageFrame);
            topRightCornerBrush.RelativeTransform = new ScaleTransform(-1, 1, 0.5, 0.5);

            bottmRightCornerBrush = new ImageBrush(borderImageFrame);
            bottmRightCornerBrush.RelativeTransform = new ScaleTransform(-1, -1, 0.5, 0.5);
            // The bottom edge shares the bottom-right corner's flip in both axes, so its strip
            // lines up with that corner.
            bottomHorizontalBrush.RelativeTransform = bottmRightCornerBrush.RelativeTransform;
            ScaleTransform flip = new ScaleTransform(-1,1,0.5,0.5);
            rightVerticalBrush.RelativeTransform = flip;

            // Freezing the brushes, together with the transforms they hold, makes them read-only
            // for every later Render.
            topHorizontalBrush.Freeze();
            bottomHorizontalBrush.Freeze();
            leftVerticalBrush.Freeze();
            rightVerticalBrush.Freeze();
            
            topLeftCornerBrush.Freeze();
            bottmLeftCornerBrush.Freeze();
            topRightCornerBrush.Freeze();
            bottmRightCornerBrush.Freeze();
        }

        public static void SetBorder(SheetBase sheet, string borderFrameImg)
        {
            if (null != sheet)
            {
                if (null != sheet.SheetFrame && sheet.SheetFrame is CornerSpecificTileBorder
                    && 0 == string.Compare(sheet.SheetFrame.BorderFrameImg, borderFrameImg))
                {
                    //Same Image Already set no need to change
                    return;
                }
                Unload(sheet);
                SheetBorderBase border = new CornerSpecificTileBorder(sheet, borderFrameImg);
                sheet.SheetFrame = border;
                sheet.InvalidateVisual();
                sheet.UpdateCustomAttribute(SheetBase.SheetCustomAttributes.Frame, border.GetSaveAttribute(), false);
            }
        }

        public override void Render(DrawingContext drawingContext)
        {
            //Given rect I need to update 8 different points correctly
            Rect borderRect = new Rect(adornedElement.DesiredSize);
            double width = borderImageFrame.Width;
            double height = borderImageFrame.Height;

            Point topLeft = borderRect.TopLeft;
            Point bottmLeft = borderRect.BottomLeft;
            Point topRight = borderRect.TopRight;
            Point bottmRight = borderRect.BottomRight;

            // Each corner is moved diagonally outward by one bitmap size. A Rect from that point
            // to the matching corner of the sheet gives a bitmap-sized square outside that corner.
            // For example, the top-left square runs from (-w,-h) to (0,0).
            topLeft.Offset(-width, -height);
            bottmLeft.Offset(-width, height);
            topRight.Offset(width, -height);
            bottmRight.Offset(width, height);

            Rect topLeftRect = new Rect(topLeft, borderRect.TopLeft);
            Rect bottomLeftRect = new Rect(bottmLeft, borderRect.BottomLeft);
            Rect topRightRect = new Rect(topRight, borderRect.TopRight);
            Rect bottmRightRect = new Rect(bottmRight, borderRect.BottomRight);

            drawingContext.DrawRectangle(topLeftCornerBrush, null, topLeftRect);
            drawingContext.DrawRectangle(bottmLeftCornerBrush, null, bottomLeftRect);
            drawingContext.DrawRectangle(topRightCornerBrush, null, topRightRect);
            drawingContext.DrawRectangle(bottmRightCornerBrush, null, bottmRightRect);

            //Now let me draw top and bottom
            Rect topRect = new Rect(borderRect.TopLeft, new Size(borderRect.Width, bitmapSize.Height));
            topRect.Offset(0, -bitmapSize.Height);
            Pen pen = null;
            drawingContext.DrawRectangle(topHorizontalBrush, pen, topRect);

            Rect bottomRect = new Rect(borderRect.BottomLeft, new Size(borderRect.Width, bitmapSize.Height));
            drawingContext.DrawRectangle(bottomHorizontalBrush, pen, bottomRect);

            //Draw Left & Right
            Rect leftRect = new Rect(borderRect.TopLeft, new Size(bitmapSize.Width, borderRect.Height));
            leftRect.Offset(-bitmapSize.Width, 0);
            drawingContext.DrawRectangle(leftVerticalBrush, pen, leftRect);

            Rect rightRect = new Rect(borderRect.TopRight, new Size(bitmapSize.Width, borderRect.Height));
            drawingContext.DrawRectangle(rightVerticalBrush, pen, rightRect);
        }
    }
}
