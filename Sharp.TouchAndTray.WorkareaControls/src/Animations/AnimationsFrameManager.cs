/*
 * Runs one animation controller for the work area and handles the user's input around it. The
 * controller is chosen either by "-animate <type>" on the command line or by the "Animationtype"
 * value in an XML file, and the command line also switches on developer mode so that later XML
 * loads are skipped. The controller starts after a one-second timer. A mouse, stylus or key press
 * on the work area pauses it and starts a 30-second idle timer, and each new press restarts that
 * timer. When the timer fires, the animation resumes. Serialize writes the active type and
 * settings back to XML, and Configure fits a frame rectangle to the boundary of some controllers.
 */
using Sharp.TouchAndTray.General;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Sharp.TouchAndTray.WorkareaControls.Animations
{
    public class AnimationsFrameManager
    {
        //public
        public delegate void OnAnimationStarted();
		public event OnAnimationStarted AnimationStarted = delegate(){};
        public event OnAnimationStarted AnimationStopped = delegate(){};
        public Dictionary<Type, AnimationBase> AnimationConfigurations
        {
            get { return animationConfigurations; }
            set { animationConfigurations = value; }
        }

        private readonly static object Synclock = new object();
        private const int kStartDelayInSeconds = 1;
        private const int kIdleTimeInSeconds = 30;
        Dictionary<Type, AnimationBase> animationConfigurations = new Dictionary<Type, AnimationBase> { };

        //private
        private WorkAreaView workArea;
        private AnimationControllerBase.AnimationTypes animationType;
        private DispatcherTimer dispatcherTimer = new DispatcherTimer();
        private AnimationControllerBase currentAnimation;
        
        public AnimationControllerBase CurrentAnimation
        {
            get { return currentAnimation; }
            set { currentAnimation = value; }
        }
        private Point _inactiveMousePosition = new Point(0, 0);
        private DispatcherTimer _activityTimer;

        public AnimationsFrameManager(WorkAreaView workArea)
        {
            this.workArea = workArea;
        }

        /// <summary>
        /// Scans every argument, with case ignored, for "-animate". The argument after it is parsed
        /// as an AnimationTypes name, and on a failed parse TryParse resets animationType to the
        /// enum's default. Any exception is caught and ignored.
        /// </summary>
        public void ProcessCommandLine(List<string> commands, WorkAreaView workArea)
        {
            try
            {
                bool animateFound = false;
                for (int i = 0; i < commands.Count; i++)
                {
                    var numberOfCommands = commands.Count;
                    switch (commands[i].ToLowerInvariant())
                    {
                        case "-animate":
                            {
                                if (i + 1 < commands.Count)
                                {
                                    Enum.TryParse(commands[i + 1], out animationType);
                                }

                                InitializeAnimation();
                                animateFound = true;

                                break;
                            }
                    }
                }
                if (animateFound)
                {
                    // Developer mode makes DeSerialize ignore the XML file, so the command-line
                    // choice is kept.
                    AnimationBase.kDeveloperModeAnimation = true;
                    StartAfterDelay();
                }
            }
            catch (Exception ex)
            {

            }
        }

        public void Pause()
        {
            if (currentAnimation != null)
            {
                // This raises AnimationStarted, not AnimationStopped, as does Resume.
                AnimationStarted();
                currentAnimation.PauseAnimations();
            }
        }

        public void Resume()
        {
            if (currentAnimation != null)
            {
                AnimationStarted();
                currentAnimation.ResumeAnimations();
            }
        }

        /// <summary>
        /// Raises AnimationStopped before the controller stops its animations.
        /// </summary>
        public void Stop()
        {
            if (currentAnimation != null)
            {
                AnimationStopped();
                currentAnimation.StopAnimations();
            }
        }

        /// <summary>
        /// One-shot delay: the tick handler stops the timer and detaches itself, then starts the
        /// animation.
        /// </summary>
        public void StartAfterDelay()
        {
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            dispatcherTimer.Interval = new TimeSpan(0, 0, kStartDelayInSeconds);
            dispatcherTimer.Start();
        }

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            dispatcherTimer.Stop();
            dispatcherTimer.Tick -= new EventHandler(dispatcherTimer_Tick);            
            Animate();
            // Each handler is removed before it is added, so a repeated start never registers two
            // handlers for the same input.
            workArea.PreviewMouseDown -= new MouseButtonEventHandler(workArea_PreviewMouseDown);
            workArea.PreviewStylusDown -= new StylusDownEventHandler(workArea_PreviewStylusDown);
            workArea.PreviewKeyDown -= new KeyEventHandler(workArea_PreviewKeyDown);
            workArea.PreviewMouseDown += new MouseButtonEventHandler(workArea_PreviewMouseDown);
            workArea.PreviewStylusDown += new StylusDownEventHandler(workArea_PreviewStylusDown);
            workArea.PreviewKeyDown += new KeyEventHandler(workArea_PreviewKeyDown);
        }

        void workArea_PreviewStylusDown(object sender, StylusDownEventArgs e)
        {
            workAreaDisturved();
        }

        /// <summary>
        /// Pauses straight away and restarts the idle countdown, so the animation resumes only
        /// after 30 seconds with no input.
        /// </summary>
        void workAreaDisturved()
        {
            Pause();
            ActivateIdleTimer();
        }

        void workArea_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            workAreaDisturved();
        }

        /// <summary>
        /// Stylus input also raises promoted mouse events with StylusDevice set; skipping those
        /// stops one stylus touch from being handled twice.
        /// </summary>
        void workArea_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.StylusDevice == null)
            {
                workAreaDisturved();
            }
        }

        /// <summary>
        /// Raises AnimationStarted even when no controller was created.
        /// </summary>
        private void Animate()
        { 
            AnimationStarted();
            if (currentAnimation != null)
            {
                currentAnimation.Animate();
            }
        }

        /// <summary>
        /// Maps the parsed type to a controller. None and unknown values leave currentAnimation
        /// unchanged rather than clearing it.
        /// </summary>
        private void InitializeAnimation()
        {
            switch (animationType)
            {
                case AnimationControllerBase.AnimationTypes.None:
                    break;
                case AnimationControllerBase.AnimationTypes.Random:
                    this.currentAnimation = new AnimationRamdomMoveController(workArea);
                    break;
                case AnimationControllerBase.AnimationTypes.MaerryGoRound:
                    this.currentAnimation = new AnimationMerryGoRoundController(workArea);
                    break;
                case AnimationControllerBase.AnimationTypes.Jiggle:
                    this.currentAnimation = new AnimationJiggleController(workArea);
                    break;
                case AnimationControllerBase.AnimationTypes.Floating:
                    this.currentAnimation = new AnimationFloatingController(workArea);
                    break;
                case AnimationControllerBase.AnimationTypes.JiggleRotate:
                    this.currentAnimation = new AnimationJiggleRotateController(workArea);
                    break;
                default:
                    break;
            }
        }

        private void workArea_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Reads "Animationtype" from the "AnimationFrame" XML, with None as the default, builds
        /// the matching controller and lets it load its own settings. Errors are logged, not
        /// thrown.
        /// </summary>
        public void DeSerialize(string xmlPath)
        {
            try
            {
                if (!AnimationBase.kDeveloperModeAnimation)
                {
                    XMLDeSerializer deSerializer = XMLDeSerializer.Load(xmlPath, "AnimationFrame");
                    if (deSerializer != null)
                    {
                        this.animationType = deSerializer.GetEnumTypeValue("Animationtype",
                            AnimationControllerBase.AnimationTypes.None);
                        InitializeAnimation();
                        if (this.currentAnimation != null)
                        {
                            this.currentAnimation.DeSerialize(deSerializer);
                        }
                    }
                }
            }
            catch (Exception e1)
            {
                Logger.Exception(e1, Logger.ClientMethodType.sync);
            }
        }


        /// <summary>
        /// With no controller, an "AnimationFrame" document with no values is still saved. Errors
        /// are logged.
        /// </summary>
        public void Serialize(string xmlPath)
        {
            try
            {
                XMLSerializer serializer = new XMLSerializer("AnimationFrame");
                if (this.currentAnimation != null)
                {
                    serializer.SetValue("Animationtype", this.currentAnimation.AnimationType);
                    this.currentAnimation.Serialize(serializer);
                }
                serializer.Save(xmlPath);
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, Logger.ClientMethodType.sync);
            }
        }

        /// <summary>
        /// A timer that already exists is stopped and started again, which restarts its full
        /// 30-second interval. Otherwise a new timer is created and enabled at once.
        /// </summary>
        private void ActivateIdleTimer()
        {
            if (_activityTimer != null)
            {
                _activityTimer.Stop();
                _activityTimer.Start();
                return;
            }

            _activityTimer = new DispatcherTimer
            {
                Interval = new TimeSpan(0, 0, kIdleTimeInSeconds),
                IsEnabled = true,
            };
            _activityTimer.Tick += new EventHandler(OnInactivity);
        }

        /// <summary>
        /// Acts as a one-shot timer: it stops, detaches and drops the timer so the next input
        /// creates a fresh one, then resumes the animation.
        /// </summary>
        private void OnInactivity(object sender, EventArgs e)
        {
            if (_activityTimer != null)
            {
                // shouldn't be null, but be safe in case caller was incorrect
                _activityTimer.Stop();
                _activityTimer.Tick -= new EventHandler(OnInactivity);
                _activityTimer = null;
            }

            Resume();
        }

        /// <summary>
        /// Places and sizes the frame rectangle to the controller's Boundry, and returns true only
        /// for the floating and merry-go-round controllers. For any other case it returns false and
        /// leaves the rectangle unchanged.
        /// </summary>
        public bool Configure(Rectangle uiAnimationFrame)
        {
            if (currentAnimation != null)
            {
                if (currentAnimation is AnimationFloatingController)
                {
                    AnimationFloatingController floatingAnimation = (AnimationFloatingController)currentAnimation;
                    Canvas.SetLeft(uiAnimationFrame, floatingAnimation.Boundry.Left);
                    Canvas.SetTop(uiAnimationFrame, floatingAnimation.Boundry.Top);
                    uiAnimationFrame.Width = floatingAnimation.Boundry.Width;
                    uiAnimationFrame.Height = floatingAnimation.Boundry.Height;
                    return true;
                }
                else if (currentAnimation is AnimationMerryGoRoundController)
                {
                    AnimationMerryGoRoundController merryGoRoundController = (AnimationMerryGoRoundController)currentAnimation;
                    Canvas.SetLeft(uiAnimationFrame, merryGoRoundController.Boundry.Left);
                    Canvas.SetTop(uiAnimationFrame, merryGoRoundController.Boundry.Top);
                    uiAnimationFrame.Width = merryGoRoundController.Boundry.Width;
                    uiAnimationFrame.Height = merryGoRoundController.Boundry.Height;

                    return true;
                }
            }
            return false;
        }
    }
}
