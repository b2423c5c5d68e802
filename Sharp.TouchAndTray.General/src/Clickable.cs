/*
 * A Button subclass that raises its own Click event instead of relying on the base button. With
 * IsCaptureType off, it forwards the base Click. With it on, a left press or stylus down captures
 * the input and is marked handled. The matching release drops capture, checks that the pointer is
 * still over the control, and raises Click through PlatformUtility.ActionDelayUiThread with a
 * delay of 100. The constructor attaches all handlers, and Unload detaches them; Unload runs on
 * Unloaded unless KeepControlAlive is set.
 */
using Sharp.TouchAndTray.General;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Sharp.TouchAndTray.General
{
    public class Clickable : Button
    {
        public bool IsCaptureType { get; set; }

        public bool KeepControlAlive { get; set; }

        /// <summary>
        /// Hides Button.Click, so only handlers attached through a Clickable reference receive
        /// these raises. The no-op initial handler lets the code invoke the event without a null
        /// check.
        /// </summary>
        public new event EventHandler<RoutedEventArgs> Click = (_, _1) => { };

        public Clickable()
        {
            this.BorderThickness = new Thickness(0);
            this.FocusVisualStyle = null;

            // タブレットインプットで起動すると Contentのスタイルが解決されない対応
            PreviewMouseLeftButtonDown += Clickable_PreviewMouseLeftButtonDown;
            StylusSystemGesture += Clickable_StylusSystemGesture;
            base.Click += Base_Click;

            this.PreviewMouseLeftButtonDown += Clickable_PreviewMouseLeftButtonDown;
            this.PreviewMouseLeftButtonUp += Clickable_PreviewMouseLeftButtonUp;

            this.PreviewStylusDown += Clickable_PreviewStylusDown;
            this.PreviewStylusUp += Clickable_PreviewStylusUp;

            this.Unloaded += Clickable_Unloaded;
        }

        private void Clickable_Unloaded(object sender, RoutedEventArgs e)
        {
            if (this.KeepControlAlive == false)
            {
                Unload();
            }
        }

        public void Unload()
        {
            // Detaches everything the constructor attached, including this Unloaded handler.
            // Nothing attaches them again, so after Unload the control raises no Click, even if it
            // is loaded again.
            this.Unloaded -= Clickable_Unloaded;

            PreviewMouseLeftButtonDown -= Clickable_PreviewMouseLeftButtonDown;
            StylusSystemGesture -= Clickable_StylusSystemGesture;
            base.Click -= Base_Click;

            this.PreviewMouseLeftButtonDown -= Clickable_PreviewMouseLeftButtonDown;
            this.PreviewMouseLeftButtonUp -= Clickable_PreviewMouseLeftButtonUp;

            this.PreviewStylusDown -= Clickable_PreviewStylusDown;
            this.PreviewStylusUp -= Clickable_PreviewStylusUp;
        }

        private void Clickable_PreviewStylusUp(object sender, StylusEventArgs e)
        {
            if (e.StylusDevice != null)
            {
                if (this.IsCaptureType)
                {
                    Point pos = e.GetPosition(this);
                    Stylus.Capture(null);
                    UpAction(e, pos);
                }
            }
        }

        private void Clickable_PreviewStylusDown(object sender, StylusDownEventArgs e)
        {
            if (e.StylusDevice != null)
            {
                if (this.IsCaptureType)
                {
                    Stylus.Capture(this);
                    e.Handled = true;
                }
            }
        }

        private void Clickable_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Mouse events promoted from a pen carry a StylusDevice and are ignored here, so a pen
            // press is handled only by the stylus handlers and produces a single Click.
            if (e.StylusDevice == null)
            {
                if (this.IsCaptureType)
                {
                    Mouse.Capture(null);
                    Point pos = e.GetPosition(this);
                    UpAction(e, pos);
                    e.Handled = true;
                }
            }
        }

        private void Clickable_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.StylusDevice == null)
            {
                if (this.IsCaptureType)
                {
                    e.Handled = true;
                    Mouse.Capture(this);
                }
            }
        }

        private void UpAction(InputEventArgs e, Point pos)
        {
            // The bounds are in the control's own coordinates, matching pos. For a 100 by 40
            // control, a release at (120, 10) is outside, so dragging off the control before
            // lifting cancels the click.
            Rect rect = new Rect(0, 0, ActualWidth, ActualHeight);
            if (rect.Contains(pos))
            {
                PlatformUtility.ActionDelayUiThread(() => this.Click(this, (RoutedEventArgs)e), 100);
            }
        }

        private void Base_Click(object sender, RoutedEventArgs e)
        {
            // In capture mode, Click is raised from UpAction instead, so skipping the base Click
            // keeps it to one raise per press. Marking the event handled stops the base Click from
            // routing further.
            if (IsCaptureType == false)
            {
                Click(this, e);
                e.Handled = true;
            }
        }

        private void Clickable_StylusSystemGesture(object sender, StylusSystemGestureEventArgs e)
        {
        }
    }
}
