/*
 * Holds process-wide sizes for scroll bars, slider repeat buttons and button shadows as static
 * properties with defaults, each a plain get and set over a private static field. Setting one
 * changes the value for every later reader but raises no change notification, so anything that has
 * already read a value keeps the old one.
 */
using System.Windows;
using System.Windows.Controls;

namespace Sharp.TouchAndTray.WorkareaControls
{
    public static class StyleSettings
    {
        /// <summary>
        /// Defaults to 8, twice the 4 used by the other scroll-bar sizes below;
        /// PART_VerticalScrollBarHeight is a separate value with the same default.
        /// </summary>
        private static double _part_VerticalScrollBarWidth = 8;
        public static double PART_VerticalScrollBarWidth
        {
            get { return _part_VerticalScrollBarWidth; }
            set { _part_VerticalScrollBarWidth = value; }
        }

        private static double _part_VerticalScrollBarHeight = 8;
        public static double PART_VerticalScrollBarHeight
        {
            get { return _part_VerticalScrollBarHeight; }
            set { _part_VerticalScrollBarHeight = value; }
        }

        /// <summary>
        /// GridLength(2) is an absolute 2-pixel length, not a star or Auto size.
        /// </summary>
        private static GridLength _horizontalThumbWidth = new GridLength(2);
        public static GridLength HorizontalThumbWidth
        {
            get { return _horizontalThumbWidth; }
            set { _horizontalThumbWidth = value; }
        }

        private static GridLength _verticalThumbHeight = new GridLength(2);
        public static GridLength VerticalThumbHeight
        {
            get { return _verticalThumbHeight; }
            set { _verticalThumbHeight = value; }
        }

        private static double _scrollBarWidth = 4;

        public static double ScrollBarWidth
        {
            get { return _scrollBarWidth; }
            set { _scrollBarWidth = value; }
        }

        /// <summary>
        /// Minimum thumb width, kept apart from ScrollBarWidth; both default to 4, and nothing here
        /// keeps them consistent.
        /// </summary>
        private static double _scrollBarMinWidth = 4;
        /// <summary>
        /// TrackThumbの最小幅
        /// </summary>
        public static double ScrollBarMinWidth
        {
            get { return _scrollBarMinWidth; }
            set { _scrollBarMinWidth = value; }
        }

        private static double _scrollBarTrackThumbWidth = 4;

        public static double ScrollBarTrackThumbWidth
        {
            get { return _scrollBarTrackThumbWidth; }
            set { _scrollBarTrackThumbWidth = value; }
        }

        private static double _scrollBarTrackThumbHeight = 4;

        public static double ScrollBarTrackThumbHeight
        {
            get { return _scrollBarTrackThumbHeight; }
            set { _scrollBarTrackThumbHeight = value; }
        }

        private static double _scrollBarHeight = 4;

        public static double ScrollBarHeight
        {
            get { return _scrollBarHeight; }
            set { _scrollBarHeight = value; }
        }

        /// <summary>
        /// Minimum thumb height, kept apart from ScrollBarHeight in the same way as the width pair.
        /// </summary>
        private static double _scrollBarMinHeight = 4;
        /// <summary>
        /// TrackThumbの最小高さ
        /// </summary>
        public static double ScrollBarMinHeight
        {
            get { return _scrollBarMinHeight; }
            set { _scrollBarMinHeight = value; }
        }

        /// <summary>
        /// Thickness takes left, top, right, bottom: 15 on each side, none above and 10 below.
        /// </summary>
        private static Thickness _scrollBarMargin = new Thickness(15, 0, 15, 10);
        public static Thickness ScrollBarMargin
        {
            get { return _scrollBarMargin; }
            set { _scrollBarMargin = value; }
        }

        private static double _buttonShadowDepth = 5.0D;
        public static double ButtonShadowDepth
        {
            get { return _buttonShadowDepth; }
            set { _buttonShadowDepth = value; }
        }

        /// <summary>
        /// A single value gives a uniform 1-unit border on all four sides.
        /// </summary>
        private static Thickness _sliderRepeatButton_BorderThickness = new Thickness(1);
        public static Thickness SliderRepeatButton_BorderThickness
        {
            get { return _sliderRepeatButton_BorderThickness; }
            set { _sliderRepeatButton_BorderThickness = value; }
        }
    }
}
