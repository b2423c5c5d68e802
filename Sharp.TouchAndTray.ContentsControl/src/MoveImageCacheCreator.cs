/*
 * Makes a thumbnail for a video file. Worker_DoWork runs on the background worker and, only for
 * thumbnail work, calls PlayMovie, which passes the document path and the thumbnail target
 * P00001.png to SaveThumbnail. SaveThumbnail opens the file in a muted, paused MediaPlayer and
 * waits until the video size is known. It then draws one frame into a bitmap fitted to the default
 * page size, saves it as PNG, and overwrites that PNG with a thumbnail-sized copy. The outcome
 * goes into a CompleteInfo placed in e.Result, and a cancellation seen while waiting sets
 * e.Cancel.
 */
using System;
using System.Windows;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Sharp.TouchAndTray.General;
using System.ComponentModel;

namespace Sharp.TouchAndTray.ContentsControl
{
    /// <summary>
    /// 動画ファイルをサムネイル作成クラス
    /// </summary>
    class MoveImageCacheCreator : ImageCacheCreator
    {
        /// <summary>
        /// イメージキャッシュを作成スレッドの処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected override void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            Logger.Debug("[Contents Start] " + this.DocumentPath);
            CompleteInfo completeInfo = new CompleteInfo();
            try
            {
                // Videos do not support page-image work, so any other work kind ends as Error.
                if (this.WorkKind == WorkKinds.Thumbnail)
                {
                    // A false result covers both a failed load and a cancellation. In the cancel
                    // case SaveThumbnail has already set e.Cancel, yet the result here is still
                    // Error.
                    if (this.PlayMovie(e))
                    {
                        completeInfo.Result = ContentsManager.Result.Success;
                    }
                    else
                    {
                        completeInfo.Result = ContentsManager.Result.Error;
                    }
                }
                else
                {
                    completeInfo.Result = ContentsManager.Result.Error;
                }
            }
            catch (Exception ex)
            {
                Logger.Exception(ex);
                completeInfo.Result = ContentsManager.Result.Error;
            }
            // e.Result is set after the try, so the worker always gets a CompleteInfo, even when
            // an exception was caught.
            e.Result = completeInfo;
        }

        //
        // 動画再生
        //
        private bool PlayMovie(DoWorkEventArgs e)
        {
            return this.SaveThumbnail(this.DocumentPath, this.ThumbFolderPath + @"\P00001.png", e);
        }

        /// <summary>
        /// サムネイルを作成
        /// </summary>
        /// <param name="source"></param>
        /// <param name="saveFile"></param>
        /// <param name="e"></param>
        /// <returns></returns>
        private bool SaveThumbnail(string source, string saveFile, DoWorkEventArgs e)
        {
            const int MAX_WAIT_TIME = 4000;
            const int wait_time = 1000;

            // ScrubbingEnabled lets a paused player update its frame when it seeks, which the
            // Position set below relies on. Volume is zero so nothing is heard.
            var media = new System.Windows.Media.MediaPlayer() { Volume = 0, ScrubbingEnabled = true };
            bool result = false;

            bool isFailed = false;
            // The player raises this when the media cannot be opened. The flag is only read after
            // the next sleep in the wait loop, so it does not end the wait at once.
            media.MediaFailed += (s, ev) =>
            {
                Logger.Error("SaveThumbnail MediaFailed " + this.DocumentPath);
                isFailed = true;
            };
            try
            {
                media.Open(new Uri(source));
                media.Pause();
                // The frame drawn later is the one at this position, 970 ms into the video.
                media.Position = TimeSpan.FromMilliseconds(970);

                int waitTime = 0;
                // Open works asynchronously, so the natural size stays zero until the media has
                // loaded. The loop checks every 1000 ms; after the fourth sleep waitTime reaches
                // 4000 and the method returns false, so a video that never loads costs about four
                // seconds.
                while (media.NaturalVideoWidth <= 0 || media.NaturalVideoHeight <= 0)
                {

                    if (this.worker.CancellationPending)
                    {
                        throw new OperationCanceledException();
                    }

                    System.Threading.Thread.Sleep(wait_time);
                    waitTime += wait_time;

                    if (waitTime >= MAX_WAIT_TIME || isFailed)
                    {
                        return false;
                    }
                }

                Size sampleSize = ContentsManager.DefaultPageSize;
                Size videoSize = ImageUtility.CalcFitSize(new Size(media.NaturalVideoWidth, media.NaturalVideoHeight), sampleSize);

                int width = (int)videoSize.Width;
                int height = (int)videoSize.Height;

                Point dpi = new Point();
                // GetDisplayDpi is run through PlatformUtility.CheckThread with the application
                // dispatcher, and its result sets the DPI of the bitmap below.
                PlatformUtility.CheckThread(System.Windows.Application.Current.Dispatcher, () =>
                {
                    dpi = ImageUtility.GetDisplayDpi();
                });

                RenderTargetBitmap rtb = new RenderTargetBitmap(width, height,
                    dpi.X, dpi.Y, System.Windows.Media.PixelFormats.Pbgra32);
                var drawing = new System.Windows.Media.DrawingVisual();
                using (DrawingContext dc = drawing.RenderOpen())
                {
                    dc.DrawVideo(media, new Rect(0, 0, width, height));
                }
                rtb.Render(drawing);

                var pageFrame = BitmapFrame.Create(rtb);
                PngBitmapEncoder pngEncoder = new PngBitmapEncoder();
                pngEncoder.Frames.Add(pageFrame);

                using (var stream = new FileStream(saveFile, FileMode.Create))
                {
                    pngEncoder.Save(stream);
                }

                // The full-size frame just written is read back and replaced by a thumbnail of
                // ContentsManager.ThumbnailSize. If reading it back returns null, the full-size
                // frame stays in the file and the result is still true.
                var image = ImageUtility.GetBitmapForFile(saveFile);
                if (image != null)
                {
                    var thumbImage = ImageUtility.GetThumbnail(image, ContentsManager.ThumbnailSize, false);
                    image = null;

                    pngEncoder = new PngBitmapEncoder();
                    pngEncoder.Frames.Add(BitmapFrame.Create(thumbImage));
                    using (var stream = new FileStream(saveFile, FileMode.Create))
                    {
                        pngEncoder.Save(stream);
                    }
                    thumbImage = null;
                }
                result = true;
            }
            catch (OperationCanceledException)
            {
                e.Cancel = true;
                result = false;
            }
            catch (Exception ex)
            {
                Logger.Exception(ex);
            }
            finally
            {
                // The player is closed on every path, including the early false returns inside the
                // wait loop.
                media.Close();
            }
            return result;
        }
    }
}
