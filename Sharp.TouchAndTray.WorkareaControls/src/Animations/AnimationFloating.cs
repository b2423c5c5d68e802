/*
 * Animates a work-area item in two ways, each as a storyboard rebuilt by PrepareAnimation for
 * every step of the base animation. AnimationFloating drifts the item between random points on a
 * border rectangle, and on some steps also grows it to 130% or shrinks it back. While grown it
 * sits on top through a raised Z-index. AnimationJiggleRotate rocks the item back and forth around
 * its starting orientation through a RotateTransform it installs, and restores the saved transform
 * in Stop. Both capture their starting state in GetStartPoint, so that override runs before the
 * first PrepareAnimation.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Sharp.TouchAndTray.WorkareaControls.Animations
{
    public class AnimationFloating : AnimationRamdomMove
    {
        /// <summary>
        /// Fraction added to each dimension when zoomed: 100x100 becomes 130x130.
        /// </summary>
        private const double kZoomScale = 0.3;
        
        private Size animationSize = new Size(100, 100);
        private Size zoomedSize = new Size(100, 100);
        
        private int originalZOrder;
        private const int kMaxZIndex = 1000;
        private bool horizontalArea = true;

        /// <summary>
        /// Three states: null before the first step, then false while at normal size and true while
        /// grown.
        /// </summary>
        private bool? isZoomed = null;
        public AnimationFloating(WorkAreaView areaView, WorkAreaViewItem waItem)
            : base(areaView, waItem)
        {
            originalZOrder = Canvas.GetZIndex(waItem);
            horizontalArea = areaView.ActualWidth > areaView.ActualHeight;
        }

        protected override Point GetStartPoint(double width, double height)
        {
            // Caches the normal and grown sizes so later steps can switch between them.
            animationSize = new Size(width, height);
            zoomedSize = new Size(animationSize.Width + kZoomScale * animationSize.Width, animationSize.Height + kZoomScale * animationSize.Height);
            return base.GetStartPoint(width, height);
        }

        protected override Storyboard PrepareAnimation()
        {
            // Narrows the movement rectangle by the size the item is about to have, so a target
            // point picked on its border keeps the item inside animEdge.
            if (isZoomed.HasValue)
            {
                Size newDimension = !isZoomed.Value ? zoomedSize : animationSize;
                edgeMoveBorder = new Rect(animEdge.TopLeft, new Size(animEdge.Width - newDimension.Width, animEdge.Height - newDimension.Height));
            }
            Storyboard storyboard = new Storyboard();

            Point startPoint = waItem.TopLeft;
            Point nextPoint = PickPointOnRectBorderRandomly(edgeMoveBorder);

            if (isZoomed.HasValue)
            {
                // && binds tighter than ||, so a zoom happens only when prvBorderLocation is Top
                // or Bottom in a wider area, or Left or Right in a taller or square area.
                if (horizontalArea && ((BorderLocation.Top == prvBorderLocation || BorderLocation.Bottom == prvBorderLocation))
                    || !horizontalArea && ((BorderLocation.Left == prvBorderLocation || BorderLocation.Right == prvBorderLocation)))
                {
                    Size currentDimension = new Size(waItem.ActualWidth, waItem.ActualHeight);
                    Size newDimension = !isZoomed.Value ? zoomedSize : animationSize;
                    // A growing item goes to Z-index 1000 so it draws over its neighbours, and a
                    // shrinking one gets back the Z-index read in the constructor.
                    Canvas.SetZIndex(waItem, !isZoomed.Value ? kMaxZIndex : originalZOrder);
                    if(BorderLocation.Right == currentBorderLocation || BorderLocation.Bottom == currentBorderLocation)
                    {
                        // Shifts the target by the size change. Growing 100 to 130 moves it by -30
                        // on both axes, and shrinking moves it by +30.
                        nextPoint = new Point(nextPoint.X + (currentDimension.Width - newDimension.Width), nextPoint.Y + (currentDimension.Height - newDimension.Height));
                    }
                    // The flag flips here, so the next step zooms the other way.
                    isZoomed = !isZoomed;
                    Duration zoomTimeSpan = GetDurationInitialAnimation(new Point(currentDimension.Width, currentDimension.Height),
                                                                                new Point(newDimension.Width, newDimension.Height), relativeAnimationTime);
                    DoubleAnimation widthAnimation = new DoubleAnimation();
                    widthAnimation.From = waItem.Width;
                    widthAnimation.To = newDimension.Width;
                    widthAnimation.Duration = zoomTimeSpan;
                    widthAnimation.FillBehavior = FillBehavior.HoldEnd;

                    DoubleAnimation heightAnimation = new DoubleAnimation();
                    heightAnimation.From = waItem.Height;
                    heightAnimation.To = newDimension.Height;
                    heightAnimation.Duration = zoomTimeSpan;
                    heightAnimation.FillBehavior = FillBehavior.HoldEnd;

                    storyboard.Children.Add(widthAnimation);
                    Storyboard.SetTarget(widthAnimation, waItem);
                    Storyboard.SetTargetProperty(widthAnimation, new PropertyPath(FrameworkElement.WidthProperty));
                    storyboard.Children.Add(heightAnimation);
                    Storyboard.SetTarget(heightAnimation, waItem);
                    Storyboard.SetTargetProperty(heightAnimation, new PropertyPath(FrameworkElement.HeightProperty));
                }
            }
            else
            {
                // The first step only records the normal state and moves the item without zooming.
                isZoomed = false;
            }

            // The move runs alongside any width and height animations in the same storyboard.
            Duration timeSpan = GetDurationActualAnimation(startPoint, nextPoint, relativeAnimationTime);

            DoubleAnimation animationX = new DoubleAnimation() { FillBehavior = FillBehavior.HoldEnd, Duration = timeSpan };
            DoubleAnimation animationY = new DoubleAnimation() { FillBehavior = FillBehavior.HoldEnd, Duration = timeSpan };

            animationX.From = startPoint.X;
            animationY.From = startPoint.Y;
            animationX.To = nextPoint.X;
            animationY.To = nextPoint.Y;

            Storyboard.SetTarget(animationX, waItem);
            Storyboard.SetTargetProperty(animationX, new PropertyPath(Canvas.LeftProperty));

            Storyboard.SetTarget(animationY, waItem);
            Storyboard.SetTargetProperty(animationY, new PropertyPath(Canvas.TopProperty));

            storyboard.Children.Add(animationX);
            storyboard.Children.Add(animationY);

            return storyboard;
        }
    }

    public class AnimationJiggleRotate : AnimationBase
    {
        public double JiggleRotateAngle
        {
            get;
            set;
        }
        private const int kBoundry = 10;
        
        /// <summary>
        /// Holds the RenderTransform that was on the item before jiggling, so Stop can put it back.
        /// </summary>
        private Transform transformOriginal = null;
        private bool direction = false;
        private double currentRotation = 0.0;

        private bool firstTime = true;

        public AnimationJiggleRotate(WorkAreaView areaView, WorkAreaViewItem waItem, double jiggleRotateAngle)
            : base(areaView, waItem)
        {
            this.JiggleRotateAngle = jiggleRotateAngle;
        }

        protected override Point GetStartPoint(double width, double height)
        {
            // Saves the transform and orientation before PrepareAnimation starts replacing the
            // transform.
            transformOriginal = waItem.RenderTransform;
            currentRotation = waItem.Orientation;
            return base.GetStartPoint(width, height);
        }

        internal override void Stop()
        {
            waItem.RenderTransform = transformOriginal;
            base.Stop();
        }

        protected override Storyboard PrepareAnimation()
        {
            // prepare storyboad
            Storyboard storyboard = new Storyboard();

            // prepare rotation on waItem
            RotateTransform rotator = new RotateTransform();
            // Each step installs a fresh group whose only child is the rotator, so the property
            // path index [0] below always reaches this RotateTransform.
            TransformGroup transGrp = new TransformGroup();
            transGrp.Children.Add(rotator);
            waItem.RenderTransform = transGrp;

            //calculate rotation endpoint
            double nextRotation = currentRotation;
            // The first swing starts half an angle back. With angle 10 and orientation 0 it goes 0
            // to -5, then +10 to 5. Later steps go 5 to -5, then -5 to 5, centring the rocking on
            // the orientation.
            if (firstTime)
            {
                nextRotation -= JiggleRotateAngle / 2;
                direction = false;
                firstTime = false;
            }
            
            if (direction)
            {
                nextRotation -= JiggleRotateAngle;
            }
            else
            {
                nextRotation += JiggleRotateAngle;
            }
            direction = !direction;

            // create animation for rotation
            DoubleAnimation rotate = new DoubleAnimation(currentRotation, nextRotation, storyboard.Duration, FillBehavior.HoldEnd);
            storyboard.Children.Add(rotate);
            Storyboard.SetTarget(rotate, waItem);
            Storyboard.SetTargetProperty(rotate, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(RotateTransform.Angle)"));

            // The next step starts from where this one ends.
            currentRotation = nextRotation;
            return storyboard;
        }
    }
}
