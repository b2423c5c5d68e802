/*
 * Moves an item to the nearest edge of edgeMoveBorder and then carries it from corner to corner
 * around that border. GetStartPoint picks the edge, returns the point on it and records the first
 * corner and its index. Each later PrepareAnimation call animates Canvas.Left and Canvas.Top,
 * first to that corner and then one corner further each time, so GetStartPoint must run first.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Sharp.TouchAndTray.General;

namespace Sharp.TouchAndTray.WorkareaControls.Animations
{
   public class AnimationMerryGoRound : AnimationBase
   {
      /// <summary>
      /// Holds the corners in order: top-left 0, top-right 1, bottom-right 2, bottom-left 3. The
      /// list is built once for each instance.
      /// </summary>
      private List<Point> destinationPoints;
      private int curerntPositionIndex;
      private bool clockWise;
      private Point? firstStartPoint;

      public AnimationMerryGoRound(WorkAreaView areaView, WorkAreaViewItem waItem)
         : base(areaView, waItem)
      {
      }

      protected override Point GetStartPoint(double width, double height)
      {
         if (destinationPoints == null)
         {
            // The border is widened by half the item size on each side before the corners are
            // taken. This runs only when the list is first built.
            edgeMoveBorder.Inflate(width/2, height/2);

            destinationPoints = new List<Point>();
            destinationPoints.Add(edgeMoveBorder.TopLeft);
            destinationPoints.Add(edgeMoveBorder.TopRight);
            destinationPoints.Add(edgeMoveBorder.BottomRight);
            destinationPoints.Add(edgeMoveBorder.BottomLeft);
         }
         Point center = waItem.Center;
         // Определяем какая сторона экрана к нам ближе всего
         Point nextPoint;
         Point waItemPoint = waItem.TopLeft;
         nextPoint = center;
         double leftDist = center.X - edgeMoveBorder.X;
         double rightDist = edgeMoveBorder.Right - center.X;
         double topDist = center.Y - edgeMoveBorder.Y;
         double bottomDist = edgeMoveBorder.Bottom - center.Y;
         // Ties within 0.5 are settled in the order left, top, right, bottom. A centre of
         // (100,400) in a 1000 by 800 border gives distances 100, 900, 400 and 400, so the left
         // edge wins.
         double minDist = Math.Min(Math.Min(leftDist, rightDist), Math.Min(topDist, bottomDist));
         if (Math.Abs(minDist - leftDist) < 0.5)
         {
            nextPoint = new Point(edgeMoveBorder.X, waItemPoint.Y);
            // Going clockwise from the left edge heads up to top-left (index 0); otherwise it
            // heads down to bottom-left (index 3). The other branches follow the same pattern.
            firstStartPoint = clockWise ? edgeMoveBorder.TopLeft : edgeMoveBorder.BottomLeft;
            this.curerntPositionIndex = clockWise ? 0 : 3;
         }
         else if (Math.Abs(minDist - topDist) < 0.5)
         {
            nextPoint = new Point(waItemPoint.X, edgeMoveBorder.Y);
            firstStartPoint = clockWise ? edgeMoveBorder.TopRight : edgeMoveBorder.TopLeft;
            this.curerntPositionIndex = clockWise ? 1 : 0;
         }
         else if (Math.Abs(minDist - rightDist) < 0.5)
         {
            nextPoint = new Point(edgeMoveBorder.Right, waItemPoint.Y);
            firstStartPoint = clockWise ? edgeMoveBorder.BottomRight : edgeMoveBorder.TopRight;
            this.curerntPositionIndex = clockWise ? 2 : 1;
         }
         else
         {
            nextPoint = new Point(waItemPoint.X, edgeMoveBorder.Bottom);
            firstStartPoint = clockWise ? edgeMoveBorder.BottomLeft : edgeMoveBorder.BottomRight;
            this.curerntPositionIndex = clockWise ? 3 : 2;
         }
         // Проверка на размер!
         Size currentSize = new Size(waItem.Width, waItem.Height);
         Size newSize = new Size(width, height);
         if (!Compare.Size(currentSize, newSize))
         {
            // When the size changes, the point shifts by half the difference: a width going from
            // 200 to 100 moves X by -50.
            nextPoint.Offset(-(currentSize.Width - newSize.Width)/ 2, -(currentSize.Height - newSize.Height)/2);
         }
         // Negative coordinates are clamped to 0, so the returned point never lies above or left
         // of the canvas origin.
         if (nextPoint.Y < 0)
         {
            nextPoint.Y = 0;
         }
         if (nextPoint.X < 0)
         {
            nextPoint.X = 0;
         }
         return nextPoint;
      }

      protected override Storyboard PrepareAnimation()
      {
         Storyboard sb = new Storyboard();
         Point fromPoint = new Point(Canvas.GetLeft(waItem), Canvas.GetTop(waItem));
         Point toPoint = fromPoint;

         // The first call after GetStartPoint goes to the recorded corner and clears it, so later
         // calls step round the list.
         if (firstStartPoint.HasValue)
         {
            toPoint = firstStartPoint.Value;
            this.firstStartPoint = null;
         }
         else
         {
            int nextPointIndex = clockWise ? curerntPositionIndex + 1 : curerntPositionIndex - 1;
            // The index wraps at both ends: clockwise from 3 gives 4, which becomes 0, and
            // counter-clockwise from 0 gives -1, which becomes 3.
            if (nextPointIndex > destinationPoints.Count-1)
            {
               nextPointIndex = 0;
            }
            if (nextPointIndex < 0)
            {
               nextPointIndex = destinationPoints.Count - 1;
            }
            this.curerntPositionIndex = nextPointIndex;
            toPoint = destinationPoints[nextPointIndex];
         }
         Duration duration = GetDurationActualAnimation(fromPoint, toPoint, relativeAnimationTime);

         DoubleAnimation horizAnimation = new DoubleAnimation();
         // HoldEnd keeps the item at the target once the storyboard ends.
         horizAnimation.FillBehavior = FillBehavior.HoldEnd;
         horizAnimation.From = fromPoint.X;
         horizAnimation.To = toPoint.X;
         horizAnimation.Duration = duration;

         DoubleAnimation vertAnimation = new DoubleAnimation();
         vertAnimation.FillBehavior = FillBehavior.HoldEnd;
         vertAnimation.From = fromPoint.Y;
         vertAnimation.To = toPoint.Y;
         vertAnimation.Duration = duration;

         sb.Children.Add(horizAnimation);
         Storyboard.SetTarget(horizAnimation, waItem);
         Storyboard.SetTargetProperty(horizAnimation, new PropertyPath(Canvas.LeftProperty));

         sb.Children.Add(vertAnimation);
         Storyboard.SetTarget(vertAnimation, waItem);
         Storyboard.SetTargetProperty(vertAnimation, new PropertyPath(Canvas.TopProperty));

         return sb;
      }
   }
}
