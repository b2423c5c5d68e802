/*
 * Builds a small box just up and left of where the item's top-left corner would sit at the
 * requested size, then hands it to the inherited start-point logic. Move durations grow with the
 * square of the distance.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Sharp.TouchAndTray.WorkareaControls.Animations
{
    public class AnimationJiggle: AnimationRamdomMove
    {
       private const int kBoundry = 10;
       public AnimationJiggle(WorkAreaView areaView, WorkAreaViewItem waItem)
         : base(areaView, waItem)
        {
        }

       protected override System.Windows.Duration GetDurationActualAnimation(Point startPoint, Point endPoint, int relativeAnimationTime)
       {
           // Squared distance times relativeAnimationTime gives milliseconds: a distance of 3 with
           // relativeAnimationTime 10 gives 3*3*10 = 90 ms.
           double dist = CalcDist(startPoint, endPoint);
           return new Duration(TimeSpan.FromMilliseconds(dist * dist * relativeAnimationTime));
       }

       protected override Point GetStartPoint(double width, double height)
       {
           Point startPoint = waItem.Center;
           startPoint.Offset(-width / 2.0, -height / 2.0); 
           // Each side of the box is 10% of the matching size, so width 200 and height 100 give a
           // 20 by 10 box.
           double horizPercent = width * kBoundry / 100.0;
           double vertPercent = height * kBoundry / 100.0;
           startPoint.Offset(-horizPercent, -vertPercent);
           this.edgeMoveBorder = new Rect(startPoint, new Size(horizPercent, vertPercent));
           return base.GetStartPoint(width, height);
       }
    }
}
