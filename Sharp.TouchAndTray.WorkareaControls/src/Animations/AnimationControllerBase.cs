/*
 * Controllers that run one kind of animation on the sheets of a WorkAreaView and save their
 * settings to XML. The base class keeps a map from each sheet item to its running AnimationBase.
 * Animate stops and discards the previous set, asks CreateAnimation for a new animation for each
 * item whose content is a SheetBase not in contents mode, and only then starts them all with the
 * shared sheet size, boundary and duration. Stop, Pause and Resume forward to every animation in
 * the map. Each subclass fixes its AnimationType, the AnimationBase it builds, and the feature
 * element and values it writes and reads.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Xml;
using Sharp.TouchAndTray.General;
using Sharp.TouchAndTray.WorkareaControls.Sheets;

namespace Sharp.TouchAndTray.WorkareaControls.Animations
{
    public class AnimationControllerBase
    {
        /// <summary>
        /// These three values are shared by every animation Animate starts and are read only at
        /// that moment, so changes take effect on the next Animate.
        /// </summary>
        public double AnimationSheetWidth { get; set; }
        public double AnimationSheetHeight { get; set; }
        public int AnimationDuration { get; set; }

		internal enum AnimationTypes
        {
            None,
			Floating,
			Jiggle,
			MaerryGoRound,
			JiggleRotate,
			Random,
        }

        protected WorkAreaView workAreaView;

        protected Rect animationBoundry = Rect.Empty;
        /// <summary>
        /// At most one animation per item; the map is cleared on each Animate and StopAnimations.
        /// </summary>
        protected Dictionary<WorkAreaViewItem, AnimationBase> animations = new Dictionary<WorkAreaViewItem, AnimationBase>();

        internal AnimationControllerBase(WorkAreaView workAreaView)
        {
            this.workAreaView = workAreaView;
            // Taken from ActualWidth and ActualHeight once, when the controller is constructed;
            // later resizes of the view do not update it here, though subclasses can replace it
            // through Boundry.
            animationBoundry = new Rect(new Point(0, 0), new Point(workAreaView.ActualWidth, workAreaView.ActualHeight));
        }

        internal virtual AnimationTypes AnimationType
        {
            // The base reports None; each subclass reports its own kind.
            get { return AnimationTypes.None; }
        }


        // Create the animation object
        internal virtual AnimationBase CreateAnimation(WorkAreaViewItem wsvi)
        {
            // Returning null makes Animate skip the item, so the base controller animates nothing.
            return null;
        }

        // Start an animation process in the whole sheet items

        public virtual void Animate()
        {
            // Previous animations are stopped before the map is cleared, so none is left running
            // without an entry.
            foreach (var old in animations.Values)
            {
                old.Stop();
            }
            animations.Clear();


            for (int i = 0; i < workAreaView.ItemCount; i++)
            {
                WorkAreaViewItem wsvi = workAreaView.GetItem(i);

				SheetBase sheet = wsvi.Content as SheetBase;
				// Only SheetBase content outside contents mode is animated; other items are left
				// as they are.
				if (sheet != null && sheet.IsContentsMode == false)
                {
                    AnimationBase ab = CreateAnimation(wsvi);
                    if (ab != null)
                    {
                        animations.Add(wsvi, ab);
                    }
                }

            }

            // Animations are started only after all of them have been created, each with the same
            // size, boundary and duration.
            foreach (var ab in animations.Values)
            {
                ab.Start(AnimationSheetWidth, AnimationSheetHeight, animationBoundry, AnimationDuration);
            }


        }

        // Stop all animations
        internal virtual void StopAnimations()
        {

            if (animations.Count == 0) return;

            foreach (var ab in animations.Values)
            {
                ab.Stop();
            }

            animations.Clear();
        }

        // Pause the animations
        internal virtual void PauseAnimations()
        {

            // Pause and Resume leave the map untouched, so a later StopAnimations or Animate still
            // reaches the paused animations.
            foreach (var ab in animations.Values)
            {
                ab.Pause();
            }
        }

        // Resume the animations
        internal virtual void ResumeAnimations()
        {

            foreach (var ab in animations.Values)
            {
                ab.Resume();
            }
        }



        /// <summary>
        /// The base writes and reads nothing; only subclasses that override these persist settings,
        /// each under its own feature element.
        /// </summary>
        internal virtual void Serialize(XMLSerializer serializer)
        {
        }


		internal virtual void DeSerialize(XMLDeSerializer deSerializer)
        {
        }
    }

    /// <summary>
    /// Handles the Animation for the sheets
    /// </summary>
    public class AnimationRamdomMoveController : AnimationControllerBase
    {
        /// <summary>
        /// Reads and writes the shared animationBoundry, so a new value applies at the next Animate
        /// and is what Serialize stores.
        /// </summary>
        public Rect Boundry
        {
            get { return animationBoundry; }
            set { animationBoundry = value; }
        }

        public AnimationRamdomMoveController(WorkAreaView workAreaView) : base(workAreaView) { }

        internal override AnimationTypes AnimationType { get { return AnimationTypes.Random; } }

        internal override AnimationBase CreateAnimation(WorkAreaViewItem wsvi)
        {
            return new AnimationRamdomMove(workAreaView, wsvi);
        }

		internal override void Serialize(XMLSerializer serializer)
        {

            XmlElement el = serializer.SetFeature("RamdomMove");
            serializer.SetValue("Boundry", Boundry, el);
        }



		internal override void DeSerialize(XMLDeSerializer serializer)
        {
            XmlElement el = serializer.GetFeature("RamdomMove");
            // A missing feature element leaves Boundry unchanged.
            if (el != null)
            {
                Boundry = serializer.GetValue("Boundry", Boundry, el);
            }
        }
    }

    /// <summary>
    /// Handles the Animation for the sheets
    /// </summary>
    public class AnimationJiggleController : AnimationControllerBase
    {
        public const double kDefaultJiggle = 30;

        public double JiggleWidth { get; set; }
        public double JiggleHeight { get; set; }


        public AnimationJiggleController(WorkAreaView workAreaView)
            : base(workAreaView)
        {
            // Both extents start at 30 until DeSerialize or a caller sets them.
            JiggleWidth = JiggleHeight = kDefaultJiggle;
        }

        internal override AnimationTypes AnimationType { get { return AnimationTypes.Jiggle; } }

        internal override AnimationBase CreateAnimation(WorkAreaViewItem wsvi)
        {
            return new AnimationJiggle(workAreaView, wsvi);
        }

        internal override void Serialize(XMLSerializer serializer)
        {

            XmlElement el = serializer.SetFeature("Jiggle");
            serializer.SetValue("JiggleWidth", JiggleWidth, el);
            serializer.SetValue("JiggleHeight", JiggleHeight, el);
        }



		internal override void DeSerialize(XMLDeSerializer serializer)
        {
            XmlElement el = serializer.GetFeature("Jiggle");
            if (el != null)
            {
                // Each value is read with kDefaultJiggle as the second argument rather than the
                // current value, unlike the Boundry reads in the other controllers.
                JiggleWidth = serializer.GetDoubleValue("JiggleWidth", kDefaultJiggle, el);
                JiggleHeight = serializer.GetDoubleValue("JiggleHeight", kDefaultJiggle, el);
            }
        }
    }

    /// <summary>
    /// Handles the Animation for the sheets
    /// </summary>
    public class AnimationMerryGoRoundController : AnimationControllerBase
    {
        public bool RotateClockwise;

        public Rect Boundry
        {
            get { return animationBoundry; }
            set { animationBoundry = value; }
        }

        public AnimationMerryGoRoundController(WorkAreaView workAreaView) : base(workAreaView) { }

        internal override AnimationTypes AnimationType { get { return AnimationTypes.MaerryGoRound; } }

        internal override AnimationBase CreateAnimation(WorkAreaViewItem wsvi)
        {
            return new AnimationMerryGoRound(workAreaView, wsvi);
        }

        internal override void Serialize(XMLSerializer serializer)
        {

            XmlElement el = serializer.SetFeature("MerryGoRound");
            serializer.SetValue("Boundry", Boundry, el);
            serializer.SetValue("RotateClockwise", RotateClockwise, el);
        }



		internal override void DeSerialize(XMLDeSerializer serializer)
        {
            XmlElement el = serializer.GetFeature("MerryGoRound");
            if (el != null)
            {
                Boundry = serializer.GetValue("Boundry", Boundry, el);
                // The current RotateClockwise is passed as the second argument, as Boundry is for
                // its read.
                RotateClockwise = serializer.GetBoolValue("RotateClockwise", RotateClockwise, el);
            }
        }
    }

    /// <summary>
    /// Handles the Animation for the sheets
    /// </summary>
    public class AnimationFloatingController : AnimationControllerBase
    {
        internal override AnimationTypes AnimationType { get { return AnimationTypes.Floating; } }

        const double kDefaultBorder = 10.0;

        public Rect Boundry
        {
            get { return animationBoundry; }
            set { animationBoundry = value; }
        }

        public AnimationFloatingController(WorkAreaView workAreaView) : base(workAreaView)
        {
            // Replaces the base boundary with one inset by 10 on every side; e.g. a 1920x1080 view
            // gives Rect(10, 10, 1900, 1060).
            Boundry = new Rect(kDefaultBorder, kDefaultBorder, workAreaView.ActualWidth - kDefaultBorder * 2, workAreaView.ActualHeight - kDefaultBorder * 2);
        }

        internal override AnimationBase CreateAnimation(WorkAreaViewItem wsvi)
        {
            return new AnimationFloating(workAreaView, wsvi);
        }

        internal override void Serialize(XMLSerializer serializer)
        {

            XmlElement el = serializer.SetFeature("Floating");
            serializer.SetValue("Boundry", Boundry, el);
        }



		internal override void DeSerialize(XMLDeSerializer serializer)
        {
            XmlElement el = serializer.GetFeature("Floating");
            if (el != null)
            {
                Boundry = serializer.GetValue("Boundry", Boundry, el);
            }
        }
    }

    /// <summary>
    /// Handles the Animation for the sheets
    /// </summary>
    public class AnimationJiggleRotateController : AnimationControllerBase
    {

        public const double kDefaultJiggle = 10;

        public double JiggleRotateAngle { get; set; }
        public AnimationJiggleRotateController(WorkAreaView workAreaView)
            : base(workAreaView)
        {
            JiggleRotateAngle = kDefaultJiggle;
        }

        internal override AnimationTypes AnimationType { get { return AnimationTypes.JiggleRotate; } }

        internal override AnimationBase CreateAnimation(WorkAreaViewItem wsvi)
        {
            // The angle is passed when the animation is created, so a new JiggleRotateAngle
            // applies from the next Animate.
            return new AnimationJiggleRotate(workAreaView, wsvi, JiggleRotateAngle);
        }

        internal override void Serialize(XMLSerializer serializer)
        {

            XmlElement el = serializer.SetFeature("JiggleRotate");
            serializer.SetValue("JiggleRotateAngle", JiggleRotateAngle, el);
        }



		internal override void DeSerialize(XMLDeSerializer serializer)
        {
            XmlElement el = serializer.GetFeature("JiggleRotate");
            if (el != null)
            {
                JiggleRotateAngle = serializer.GetDoubleValue("JiggleRotateAngle", kDefaultJiggle, el);
            }
        }

    }

}
