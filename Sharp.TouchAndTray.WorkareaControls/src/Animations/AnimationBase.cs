/*
 * Animates one work-area sheet inside a bounded area: it first resizes the sheet and moves it to a
 * new top-left, then runs an endless chain of storyboards that subclasses build in
 * PrepareAnimation. Start records the area, the sheet size and the sheet's first position and
 * size, then calls Animate. Animate runs MoveSheet, whose completion callback starts the first
 * PrepareAnimation storyboard. story_Completed then replaces each finished storyboard with a new
 * one. Pause, Stop and ResetSheetToInitial end the animations by clearing them from the item's
 * Width, Height, Canvas.Left and Canvas.Top and writing local values back, and the shared story
 * field always holds the storyboard that is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows;
using Sharp.TouchAndTray.General;

namespace Sharp.TouchAndTray.WorkareaControls.Animations
{
    public class AnimationBase
    {
        //Constants
        public const System.Windows.Media.Animation.FillBehavior kAnimationFillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd;
        //members
        protected delegate void AnimationCompleted(WorkAreaViewItem ui);
        /// <summary>
        /// Only read in the constructor, to size animEdge to the view.
        /// </summary>
        private WorkAreaView workAreaView;
        /// <summary>
        /// Set to true by the frame manager when "-animate" is on the command line; while true,
        /// AnimationsFrameManager.DeSerialize skips the XML settings.
        /// </summary>
        public static bool kDeveloperModeAnimation = false;
        protected WorkAreaViewItem waItem;
        protected Storyboard story;
        protected int relativeAnimationTime;
        protected Rect animEdge;
        /// <summary>
        /// Range of top-left positions that keeps the whole sheet inside animEdge; built by Start.
        /// </summary>
        protected Rect edgeMoveBorder;
        protected double _animationSheetWidth;
        protected double _animationSheetHeight;
        /// <summary>
        /// Filled once, by the first Start call, so Stop and ResetSheetToInitial can return the
        /// sheet to where it was before any animation.
        /// </summary>
        protected Point? initialPoint = null;
        protected Size? initialSize = null;
        protected Point? _initialScale = null;

        public AnimationBase(WorkAreaView workAreaView, WorkAreaViewItem waItem)
        {
            this.waItem = waItem;
            this.workAreaView = workAreaView;
            this.animEdge = new Rect(0,
                0,
                workAreaView.ActualWidth,
                workAreaView.ActualHeight);
        }

        /// <summary>
        /// Straight-line distance; for example, (0,0) to (30,40) gives 50.
        /// </summary>
        protected double CalcDist(Point point1, Point point2)
        {
            double x = point1.X - point2.X, y = point1.Y - point2.Y;
            return Math.Sqrt(x * x + y * y);
        }

        public static Point CalcCenter(Point topLeft, Size size)
        {
            return new Point(topLeft.X + size.Width / 2, topLeft.Y + size.Height / 2);
        }

        public static Point CalcScale(Size currentSize, Size newSize)
        {
            return new Point(newSize.Width / currentSize.Width, newSize.Height / currentSize.Height);
        }

        /// <summary>
        /// Duration grows with distance: a distance of 50 with relativeAnimationTime 20 gives 1000
        /// ms. Equal points give a zero duration, so the storyboard ends at once.
        /// </summary>
        protected virtual Duration GetDurationInitialAnimation(Point startPoint, Point endPoint, int relativeAnimationTime)
        {
            double dist = CalcDist(startPoint, endPoint);
            return new Duration(TimeSpan.FromMilliseconds(dist * relativeAnimationTime));
        }

        protected virtual Duration GetDurationActualAnimation(Point startPoint, Point endPoint, int relativeAnimationTime)
        {
            return GetDurationInitialAnimation(startPoint, endPoint, relativeAnimationTime);
        }

        /// <summary>
        /// Clips the view-sized edge to the given boundary, then shrinks it by the sheet size. For
        /// example, an edge of 0,0,1000,800 and a 200x100 sheet give top-left positions from 0..800
        /// by 0..700. The sheet must fit in the boundary, since WPF Size throws on a negative width
        /// or height.
        /// </summary>
        internal void Start(double width, double height, Rect boundry, int relativeAnimationTime)
        {
            this.relativeAnimationTime = relativeAnimationTime;
            this.animEdge.Intersect(boundry);
            edgeMoveBorder = new Rect(animEdge.TopLeft, new Size(animEdge.Width - width, animEdge.Height - height));
            // Only the first Start records the starting position and size; later Starts keep them.
            if (!initialPoint.HasValue)
            {
                initialPoint = new Point(Canvas.GetLeft(waItem), Canvas.GetTop(waItem));
            }
            if (!initialSize.HasValue)
            {
                initialSize = new Size(waItem.Width, waItem.Height);
                _initialScale = waItem.Scale;
            }
            _animationSheetWidth = width;
            _animationSheetHeight = height;
            Animate();
        }

        protected virtual void Animate()
        {
            Point startPos = GetStartPoint(this._animationSheetWidth, this._animationSheetHeight);
            //Start animation at current size from old sheet
            Size startSize = new Size(waItem.Width, waItem.Height);
            Size endSize = new Size(_animationSheetWidth, _animationSheetHeight);

            // The resize and move run first; the repeating animation starts only in the callback,
            // once the sheet has reached its new size.
            MoveSheet(startPos, endSize, delegate(WorkAreaViewItem moveDone)
            {
                story = PrepareAnimation();
                if (story != null)
                {
                    story.Completed += new EventHandler(story_Completed);
                    story.Begin();
                }
            });
        }

        /// <summary>
        /// Runs each time a PrepareAnimation storyboard finishes. It detaches itself, removes the
        /// finished storyboard's held values, and begins a fresh one, so the loop continues until
        /// Pause or Stop.
        /// </summary>
        void story_Completed(object sender, EventArgs e)
        {
            story.Completed -= new EventHandler(story_Completed);
            story.Remove(waItem);
            story = PrepareAnimation();
            if (story != null)
            {
                story.Completed += new EventHandler(story_Completed);
                story.Begin();
            }
        }

        /// <summary>
        /// Top-left that keeps the current centre for a sheet of the given size; centre (500,400)
        /// and a 200x100 sheet give (400,350).
        /// </summary>
        protected virtual Point GetStartPoint(double width, double height)
        {
            Point pt = waItem.Center;
            pt.Offset(-width / 2, -height / 2);
            return pt;
        }

        /// <summary>
        /// Animates width, height, Canvas.Left and Canvas.Top together with one distance-based
        /// duration, then calls completeTask. When the sheet already matches the target,
        /// completeTask runs at once and no storyboard is made.
        /// </summary>
        protected virtual void MoveSheet(Point destPoint, Size destSize, AnimationCompleted completeTask)
        {
            Size startSize = new Size(waItem.Width, waItem.Height);
            if (Compare.Point(waItem.Center, destPoint) && Compare.Size(startSize, destSize))
            {
                completeTask(waItem);
                return;
            }
            Point from = new Point(Canvas.GetLeft(waItem), Canvas.GetTop(waItem));
            Point to = destPoint;

            story = new Storyboard();
            Duration duration = GetDurationInitialAnimation(from, to, relativeAnimationTime);

            DoubleAnimation widthAnimation = new DoubleAnimation()
            {
                From = waItem.Width,
                To = destSize.Width,
                Duration = duration,
                FillBehavior = kAnimationFillBehavior,
            };

            DoubleAnimation heightAnimation = new DoubleAnimation()
            {
                From = waItem.Height,
                To = destSize.Height,
                Duration = duration,
                FillBehavior = kAnimationFillBehavior,
            };
            story.Children.Add(widthAnimation);
            Storyboard.SetTarget(widthAnimation, waItem);
            Storyboard.SetTargetProperty(widthAnimation, new PropertyPath(UserControl.WidthProperty));
            story.Children.Add(heightAnimation);
            Storyboard.SetTarget(heightAnimation, waItem);
            Storyboard.SetTargetProperty(heightAnimation, new PropertyPath(UserControl.HeightProperty));

            DoubleAnimation xAnimation = new DoubleAnimation()
            {
                From = from.X,
                To = to.X,
                Duration = duration,
                FillBehavior = kAnimationFillBehavior,
            };
            story.Children.Add(xAnimation);
            Storyboard.SetTarget(xAnimation, waItem);
            Storyboard.SetTargetProperty(xAnimation, new PropertyPath(Canvas.LeftProperty));

            DoubleAnimation yAnimation = new DoubleAnimation()
            {
                From = from.Y,
                To = to.Y,
                Duration = duration,
                FillBehavior = kAnimationFillBehavior,
            };
            story.Children.Add(yAnimation);
            Storyboard.SetTarget(yAnimation, waItem);
            Storyboard.SetTargetProperty(yAnimation, new PropertyPath(Canvas.TopProperty));

            // when the animation is completed, stop animation and set elment on target new location
            // so it will not go back
            EventHandler storyCompleted = null; // hack, to get rid of "Use of unassigned local variable" error
            // Captures this storyboard so the handler can tell whether story has since been
            // replaced, for example by Stop.
            Storyboard moveStory = story;
            storyCompleted = (sender, e) =>
            {
                moveStory.Completed -= storyCompleted;
                moveStory.Remove();
                // A stale storyboard cleans itself up but does not run its callback, so only the
                // latest move continues the chain.
                if (this.story != moveStory)
                {
                    return;
                }
                // move them to the right place
                completeTask(this.waItem);
            };
            story.Completed += storyCompleted;
            story.Begin();
        }

        /// <summary>
        /// Subclasses must override this; the base version throws. Returning null ends the
        /// storyboard chain.
        /// </summary>
        protected virtual Storyboard PrepareAnimation()
        {
            throw new NotImplementedException();
        }

        public void SyncWithCanvasMove()
        {
        }

        /// <summary>
        /// Writes the first position and size, clears all four animated properties, then writes
        /// them again, so the local values hold once the HoldEnd animation values are removed.
        /// </summary>
        public void ResetSheetToInitial()
        {
            if (initialPoint.HasValue && initialSize.HasValue)
            {
                Point center = CalcCenter(initialPoint.Value, initialSize.Value);
                waItem.Center = center;
                waItem.RenderWidth = waItem.Width = initialSize.Value.Width;
                waItem.RenderHeight = waItem.Height = initialSize.Value.Height;

                waItem.BeginAnimation(UserControl.WidthProperty, null);
                waItem.BeginAnimation(UserControl.HeightProperty, null);
                waItem.BeginAnimation(Canvas.LeftProperty, null);
                waItem.BeginAnimation(Canvas.TopProperty, null);
                waItem.Center = center;
                waItem.RenderWidth = waItem.Width = initialSize.Value.Width;
                waItem.RenderHeight = waItem.Height = initialSize.Value.Height;
            }
        }

        /// <summary>
        /// Halts the running storyboard, then animates the sheet back to its recorded start and
        /// resets it there. Nothing moves when Start has never run.
        /// </summary>
        internal virtual void Stop()
        {
            if (story != null)
            {
                story.Stop();
            }

            if (initialSize.HasValue && initialPoint.HasValue)
            {
                MoveSheet(initialPoint.Value, initialSize.Value, delegate(WorkAreaViewItem waItem)
                {
                    ResetSheetToInitial();
                });
            }
        }

        /// <summary>
        /// Freezes the sheet where it is: it reads the current size and centre while paused,
        /// removes the storyboard, and writes those values back as local values in the same way as
        /// ResetSheetToInitial. Relies on initialSize having been set by Start.
        /// </summary>
        internal void Pause()
        {
            if (story != null)
            {
                story.Pause();

                Size lastSize = waItem.Size;
                Point topLeft = waItem.TopLeft;
                Point lastCenter = CalcCenter(topLeft, lastSize);
                Point lastScale = CalcScale(initialSize.Value, lastSize);

                story.Stop();
                story.Remove(waItem);

                waItem.Center = lastCenter;
                waItem.RenderWidth = waItem.Width = waItem.ActualWidth;
                waItem.RenderHeight = waItem.Height = waItem.ActualHeight;

                waItem.BeginAnimation(UserControl.WidthProperty, null);
                waItem.BeginAnimation(UserControl.HeightProperty, null);
                waItem.BeginAnimation(Canvas.LeftProperty, null);
                waItem.BeginAnimation(Canvas.TopProperty, null);
                waItem.Center = lastCenter;
                waItem.RenderWidth = waItem.Width = waItem.ActualWidth;
                waItem.RenderHeight = waItem.Height = waItem.ActualHeight;
            }
        }

        /// <summary>
        /// Re-enters Animate, which first resizes and recentres the sheet and then restarts the
        /// storyboard chain from its current place.
        /// </summary>
        internal void Resume()
        {
            this.Animate();
        }
    }
}
