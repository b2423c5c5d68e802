/*
 * Keeps one drawer entry's file path, title, layout values and selection and enabled state, and
 * tells views through events when any of these change. Setting the path derives the title and
 * raises OnFilePathUpdate. Changing selection or enabled state raises its own event. The trigger
 * methods raise the thumbnail, file-thumbnail and view-termination events on demand. Clone produces an
 * independent copy for another view.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Sharp.TouchAndTray.TrayControls
{
    public class DrawerItem
    {
        private bool _isEnabled = true;
        private bool _isSelect;

        /// <summary>
        /// Every event starts with an empty handler, so the raising code in this class can invoke
        /// them without a null check even when no view has subscribed.
        /// </summary>
        public event EventHandler<EventArgs> OnEnableChanged = (sender, e) => { };
        public event EventHandler<EventArgs> OnThumbnailUpdate = (sender, e) => { };
        public event EventHandler<EventArgs> OnFileThumbnailUpdated = (sender, e) => { };
        public event EventHandler<EventArgs> OnSelectChanged = (sender, e) => { };
        public event EventHandler<EventArgs> OnFilePathUpdate = (sender, e) => { };
        public event EventHandler<EventArgs> OnTerminateView = (sender, e) => { };

        public void UpdateThumbnail()
        {
            OnThumbnailUpdate(this, EventArgs.Empty);
        }

        public void TerminateView()
        {
            OnTerminateView(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raised by the item's view once its file's thumbnail has been made.
        /// </summary>
        internal void FileThumbnailUpdated()
        {
            OnFileThumbnailUpdated(this, EventArgs.Empty);
        }

        public string FilePath { get; internal set; }

        public string TitleText { get; internal set; }

        internal DrawerItemView.ItemEventListener EventListener { get; set; }
        internal Visibility TitleVisible { get; set; }
        internal double TitleFontSize { get; set; }
        internal double TitleWidth { get; set; }
        internal double TitleHeight { get; set; }
        internal double ItemWidth { get; set; }
        internal double ItemHeight { get; set; }
        internal Thickness TitleMargin { get; set; }
        internal RotateTransform Transform { get; set; }
        internal Size HwIconSize { get; set; }

        /// <summary>
        /// The event fires on every assignment, including one that sets the same value again, so
        /// listeners must tolerate repeated notifications.
        /// </summary>
        internal bool IsSelect
        {
            get { return _isSelect; }
            set
            {
                _isSelect = value;
                OnSelectChanged(this, EventArgs.Empty);
            }
        }

        public bool IsEnabled
        {
            get { return _isEnabled; }
            set
            {
                _isEnabled = value;
                OnEnableChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// MemberwiseClone copies every field shallowly, then the event fields are reset to empty
        /// handlers, so the copy starts with no subscribers. Only Transform is cloned, so rotating one
        /// item's view does not rotate the other's.
        /// </summary>
        public DrawerItem Clone()
        {
            var newItem = (DrawerItem)MemberwiseClone();
            newItem.OnEnableChanged = (sender, e) => { };
            newItem.OnThumbnailUpdate = (sender, e) => { };
            newItem.OnFileThumbnailUpdated = (sender, e) => { };
            newItem.OnSelectChanged = (sender, e) => { };
            newItem.OnFilePathUpdate = (sender, e) => { };
            newItem.OnTerminateView = (sender, e) => { };
            if (Transform != null)
            {
                newItem.Transform = Transform.Clone();
            }

            return newItem;
        }

        public void SetFilePath(string path)
        {
            // A null or empty path leaves FilePath and TitleText unchanged and raises no event.
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            FilePath = path;
            // The title drops both folder and extension, so "docs\report.pdf" gives "report".
            TitleText = System.IO.Path.GetFileNameWithoutExtension(path);
            OnFilePathUpdate(this, EventArgs.Empty);
        }
    }
}
