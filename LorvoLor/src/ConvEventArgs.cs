using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;

namespace LorvoLor
{
    /// <summary>
    /// Progress of CreatePageFiles/CreateAllPageFiles: one event per page, with the file written.
    /// </summary>
    public class CreatePageFilesProgressChangedEventArgs : EventArgs
    {
        public string Source { get; set; }
        public object Tag { get; set; }
        public int RequestPageCount { get; set; }
        public int CompletedPageCount { get; set; }
        public int PageNum { get; set; }
        public Result ProgressResult { get; set; }
        public Exception Exception { get; set; }
        public string Destination { get; set; }
    }

    /// <summary>
    /// End of CreatePageFiles/CreateAllPageFiles.
    /// </summary>
    public class CreatePageFilesCompletedEventArgs : EventArgs
    {
        public string Source { get; set; }
        public object Tag { get; set; }
        public Exception Exception { get; set; }
        public Result CompleteResult { get; set; }
        public List<int> Pages { get; set; }
        public string OutRootFolder { get; set; }
        public int RequestPageCount { get; set; }
    }

    /// <summary>
    /// Progress of CreatePageBitmaps/CreateAllPageBitmaps: one event per page. The image's stream
    /// is disposed right after the event.
    /// </summary>
    public class CreatePageBitmapsProgressChangedEventArgs : EventArgs
    {
        public string Source { get; set; }
        public object Tag { get; set; }
        public int RequestPageCount { get; set; }
        public int CompletedPageCount { get; set; }
        public int PageNum { get; set; }
        public Result ProgressResult { get; set; }
        public Exception Exception { get; set; }
        public BitmapImage image { get; set; }
    }

    /// <summary>
    /// End of CreatePageBitmaps/CreateAllPageBitmaps.
    /// </summary>
    public class CreatePageBitmapsCompletedEventArgs : EventArgs
    {
        public string Source { get; set; }
        public object Tag { get; set; }
        public Exception Exception { get; set; }
        public Result CompleteResult { get; set; }
        public List<int> Pages { get; set; }
        public int RequestPageCount { get; set; }
    }
}
