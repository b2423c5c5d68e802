/*
 * Classifies a touch manipulation as one TouchOperation the first time accumulated deltas cross a
 * threshold, then latches that result until Reset. The caller feeds each ManipulationDelta of a
 * gesture to Judges, and OnMultitouchActionDecided fires when the decision is made. With two or
 * more contacts, horizontal translation is tested first, then rotation, then scale. With one
 * contact, the gesture becomes Move once the distance moved reaches the single-touch threshold.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Sharp.TouchAndTray.General;

namespace Sharp.TouchAndTray.WorkareaControls
{
    class MutliTouchJudgement
    {
        /// <summary>
        /// Thresholds apply to the values accumulated since Reset: scale as a fraction away from
        /// 1.0, rotation in the degrees reported by Rotation, and translations in
        /// device-independent units.
        /// </summary>
        private const double MULTI_TOUCH_SCALE_THRESHOLD = 0.02;
        private const double MULTI_TOUCH_ROTATE_THRESHOLD = 1.9;
        private const double MULTI_TOUCH_MOVE_THRESHOLD = 15;
        private const double SINGLE_TOUCH_MOVE_THRESHOLD = 50;
        /// <summary>
        /// Running product of the scale deltas, starting at 1.0 so that an unscaled gesture shows
        /// no change.
        /// </summary>
        private double _multiTouchScale = 1.0;
        private Point _multiTouchMoveOffset = new Point();
        private double _multiTouchAngle = 0.0;
        private Point _singleTouchMoveOffset = new Point();
        private WorkAreaViewItem.TouchOperation _multiTouchActionValue = WorkAreaViewItem.TouchOperation.None;
        private int _touchPointCount = 0;

        /// <summary>
        /// Starts with an empty handler, so it can be raised without a null check; it fires only
        /// once per gesture, because the branches below require the operation to still be None.
        /// </summary>
        public event EventHandler<MultitouchActionDecidedEventArgs> OnMultitouchActionDecided = (sender, e) => { };
        public class MultitouchActionDecidedEventArgs
        {
            public WorkAreaViewItem.TouchOperation Action { get; private set; }
            public MultitouchActionDecidedEventArgs(WorkAreaViewItem.TouchOperation action)
            {
                this.Action = action;
            }
        }

        public WorkAreaViewItem.TouchOperation CurrentOperation
        {
            get
            {
                return _multiTouchActionValue;
            }
        }

        /// <summary>
        /// Must be called between gestures; otherwise the latched operation remains and Judges
        /// never decides again.
        /// </summary>
        public void Reset()
        {
            _multiTouchScale = 1.0;
            _multiTouchMoveOffset = new Point();
            _multiTouchAngle = 0.0;
            _multiTouchActionValue = WorkAreaViewItem.TouchOperation.None;
            _touchPointCount = 0;
            _singleTouchMoveOffset = new Point();
        }

        /// <summary>
        /// Returns the latched operation, which stays None until one of the thresholds is crossed.
        /// </summary>
        public WorkAreaViewItem.TouchOperation Judges(ManipulationDeltaEventArgs e)
        {
            e.Manipulators.Count();

            //マルチタッチの場合
            if (e.Manipulators.Count() >= 2
                && _multiTouchActionValue == WorkAreaViewItem.TouchOperation.None)
            {
                // Multiplies the larger of the absolute X and Y scale factors into the total:
                // deltas of 1.01 then 1.015 give 1.02515, which passes the 0.02 threshold if
                // neither earlier check has decided.
                _multiTouchScale *= Math.Max(Math.Abs(e.DeltaManipulation.Scale.X), Math.Abs(e.DeltaManipulation.Scale.Y));
                _multiTouchMoveOffset.X += e.DeltaManipulation.Translation.X;
                _multiTouchMoveOffset.Y += e.DeltaManipulation.Translation.Y;
                _multiTouchAngle += e.DeltaManipulation.Rotation;

                Logger.Debug("S:" + _multiTouchScale.ToString() + " M:" + _multiTouchMoveOffset.ToString() + " A:" + _multiTouchAngle.ToString(), Logger.ClientMethodType.OTHERS);

                //横方向に動かしている場合はPre/Nextボタンを押したとみなす
                if (Math.Abs(_multiTouchMoveOffset.X) > MULTI_TOUCH_MOVE_THRESHOLD)
                {
                    Logger.Debug(" = PrevPage", Logger.ClientMethodType.OTHERS);
                    // Because horizontal movement is tested before rotation and scale, a pinch
                    // that also drifts more than 15 units sideways becomes a page turn; positive X
                    // (fingers moving right) means PrevPage.
                    if (_multiTouchMoveOffset.X > 0)
                    {
                        _multiTouchActionValue = WorkAreaViewItem.TouchOperation.PrevPage;
                        this.OnMultitouchActionDecided(this, new MultitouchActionDecidedEventArgs(WorkAreaViewItem.TouchOperation.PrevPage));
                    }
                    else
                    {
                        _multiTouchActionValue = WorkAreaViewItem.TouchOperation.NextPage;
                        this.OnMultitouchActionDecided(this, new MultitouchActionDecidedEventArgs(WorkAreaViewItem.TouchOperation.NextPage));
                    }
                }

                //時計方向に紙を回転させていたら、回転とみなす
                else if (Math.Abs(_multiTouchAngle) > MULTI_TOUCH_ROTATE_THRESHOLD)
                {
                    // The absolute total is compared, so rotation in either direction counts.
                    Logger.Debug(" = Rotate", Logger.ClientMethodType.OTHERS);
                    _multiTouchActionValue = WorkAreaViewItem.TouchOperation.Rotate;
                    this.OnMultitouchActionDecided(this, new MultitouchActionDecidedEventArgs(WorkAreaViewItem.TouchOperation.Rotate));
                }

                //縮小、拡大した場合は単体スケーリングと認識させる
                else if (Math.Abs(_multiTouchScale - 1.0) > MULTI_TOUCH_SCALE_THRESHOLD)
                {
                    Logger.Debug(" = Scale", Logger.ClientMethodType.OTHERS);
                    _multiTouchActionValue = WorkAreaViewItem.TouchOperation.Scale;
                    this.OnMultitouchActionDecided(this, new MultitouchActionDecidedEventArgs(WorkAreaViewItem.TouchOperation.Scale));
                }
            }
            //シングルタッチの場合
            else if (e.Manipulators.Count() == 1
                && _multiTouchActionValue == WorkAreaViewItem.TouchOperation.None)
            {
                // Single-contact deltas have their own total, separate from the multi-touch
                // offset. Move is chosen when the straight-line distance reaches 50; for example,
                // a total of (30, 40) gives exactly 50.
                _singleTouchMoveOffset.X += e.DeltaManipulation.Translation.X;
                _singleTouchMoveOffset.Y += e.DeltaManipulation.Translation.Y;
                var dist = Math.Sqrt(_singleTouchMoveOffset.X * _singleTouchMoveOffset.X + _singleTouchMoveOffset.Y * _singleTouchMoveOffset.Y);
                if (dist >= SINGLE_TOUCH_MOVE_THRESHOLD)
                {
                    Logger.Debug(" = Move", Logger.ClientMethodType.OTHERS);
                    _multiTouchActionValue = WorkAreaViewItem.TouchOperation.Move;
                    this.OnMultitouchActionDecided(this, new MultitouchActionDecidedEventArgs(WorkAreaViewItem.TouchOperation.Move));
                }
            }
            _touchPointCount = e.Manipulators.Count();
            // With zero manipulators, or once a decision is latched, no branch runs and the stored
            // value is returned unchanged.
            return this._multiTouchActionValue;
        }
    }
}
