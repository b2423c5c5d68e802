/*
 * Moves a sheet back and forth between random points on the edges of the allowed top-left area.
 * Each PrepareAnimation call picks one of the four borders, which is never the current or the
 * previous one. It then picks a random point along that border and builds a storyboard from the
 * sheet's current top-left to that point. The base class chains these storyboards one after
 * another. A shared static Random, guarded by a lock, supplies every random value.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows;
using Sharp.TouchAndTray.General;

namespace Sharp.TouchAndTray.WorkareaControls.Animations
{
    public class AnimationRamdomMove : AnimationBase
    {
        private double thumbWidth;
        private double thumbHeight;

        /// <summary>
        /// Values 1 to 4 map to Top, Right, Bottom and Left; PickPointOnRectBorderRandomly casts
        /// random ints straight into this enum.
        /// </summary>
        protected enum BorderLocation
        {
            None,
            Top,
            Right,
            Bottom,
            Left,
        }
        private static readonly System.Random random = new System.Random();
        private static readonly object syncLock = new object();

        protected BorderLocation currentBorderLocation { get; private set; }
        /// <summary>
        /// Starts as Left with current as None, so the first pick can be Top, Right or Bottom; each
        /// later pick excludes two distinct borders, which leaves two choices.
        /// </summary>
        protected BorderLocation prvBorderLocation { get; private set; }

        public AnimationRamdomMove(WorkAreaView areaView, WorkAreaViewItem waItem)
            : base(areaView, waItem)
        {
            this.currentBorderLocation = BorderLocation.None;
            this.prvBorderLocation = BorderLocation.Left;
        }

        /// <summary>
        /// Bounds are truncated to int and the upper bound is exclusive; for example, 0.0 and 800.7
        /// yield 0 to 799. Random.Next throws when min exceeds max.
        /// </summary>
        public static int GenerateRandomValue(double min, double max)
        {
            // System.Random is not thread-safe, so the shared instance is used only under the
            // lock.
            lock (syncLock)
            { // synchronize
                return random.Next((int)min, (int)max);
            }
        }

        public static int GenerateRandomValue(int min, int max)
        {
            lock (syncLock)
            { // synchronize
                return random.Next(min, max);
            }
        }

        protected Point PickPointOnRectBorderRandomly(Rect rect)
        {
            Point ret = rect.TopLeft;
            // Next(1, 5) yields 1 to 4, which covers exactly the four real borders and never None.
            BorderLocation border = (BorderLocation)GenerateRandomValue(1, 5);
            double val = 0;
            // Draws again until a border is neither the current nor the previous one; with at
            // least two borders still allowed, this retry always ends.
            if (currentBorderLocation == border || prvBorderLocation == border)
            {
                //One more try
                return PickPointOnRectBorderRandomly(rect);
            }
            switch (border)
            {
                case BorderLocation.Left:
                case BorderLocation.Right:
                    {
                        val = GenerateRandomValue(rect.Top,
                               rect.Bottom);
                        ret = new Point(
                            BorderLocation.Left == border ? rect.Left : rect.Right,
                            val);
                        break;
                    }
                case BorderLocation.Top:
                case BorderLocation.Bottom:
                    {
                        val = GenerateRandomValue(rect.Left,
                               rect.Right);
                        ret = new Point(
                            val, BorderLocation.Top == border ? rect.Top : rect.Bottom);
                        break;
                    }
            }
            // Shifts the history so the next pick avoids both this border and the one before it.
            prvBorderLocation = currentBorderLocation;
            currentBorderLocation = border;
            return ret;
        }

        /// <summary>
        /// Same start point as the base class, but also records the sheet size.
        /// </summary>
        protected override Point GetStartPoint(double width, double height)
        {
            thumbWidth = width;
            thumbHeight = height;
            //Start animation at current size from old sheet
            Point pt = waItem.Center;
            pt.Offset(-width / 2, -height / 2);
            return pt;
        }

        /// <summary>
        /// Builds a single leg of the random walk. Only Canvas.Left and Canvas.Top are animated, so
        /// the size set by MoveSheet stays as it is. The duration scales with the distance to the
        /// chosen border point.
        /// </summary>
        protected override Storyboard PrepareAnimation()
        {
            Storyboard story = new Storyboard();

            // current position is start offset
            Point startPt = waItem.TopLeft;
            Point endPt = PickPointOnRectBorderRandomly(edgeMoveBorder);

            Duration animationTimeRamdom = GetDurationActualAnimation(startPt, endPt, relativeAnimationTime);

            DoubleAnimation animationXRamdom = new DoubleAnimation()
            {
                FillBehavior = kAnimationFillBehavior,
                Duration = animationTimeRamdom,
            };

            DoubleAnimation animationYRamdom = new DoubleAnimation()
            {
                FillBehavior = kAnimationFillBehavior,
                Duration = animationTimeRamdom,
            };

            animationXRamdom.From = startPt.X;
            animationYRamdom.From = startPt.Y;

            animationXRamdom.To = endPt.X;
            animationYRamdom.To = endPt.Y;

            Storyboard.SetTarget(animationXRamdom, waItem);
            Storyboard.SetTargetProperty(animationXRamdom, new PropertyPath(Canvas.LeftProperty));

            Storyboard.SetTarget(animationYRamdom, waItem);
            Storyboard.SetTargetProperty(animationYRamdom, new PropertyPath(Canvas.TopProperty));

            story.Children.Add(animationXRamdom);
            story.Children.Add(animationYRamdom);

            return story;
        }
    }
}
