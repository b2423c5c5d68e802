/*
 * Makes a thumbnail for a picture file directly, without the conversion library. The image is
 * loaded, its original size is recorded as the page size, and a thumbnail of
 * ContentsManager.ThumbnailSize is written as P00001.png in the thumbnail folder. Page-image work
 * is not supported and ends as Error.
 */
using System;
using System.Windows;
using System.IO;
using Sharp.TouchAndTray.General;
using System.ComponentModel;

namespace Sharp.TouchAndTray.ContentsControl
{
    /// <summary>
    /// 画像用形式のドキュメントの画像キャッシュ作成クラス
    /// </summary>
    class PictureImageCacheCreator : ImageCacheCreator
    {
        #region ImageCacheCreator抽象メソッド実装

        protected override void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            Logger.Debug("[Contents Start] " + DocumentPath);
            CompleteInfo completeInfo = new CompleteInfo();
            try
            {
                var workKind = WorkKind;
                if (workKind == WorkKinds.Thumbnail)
                {
                    var image = ImageUtility.GetBitmapForFile(this.DocumentPath);
                    if (image != null)
                    {
                        completeInfo.PageSize = new Size(image.Width, image.Height);
                        var thumbImage = ImageUtility.GetThumbnail(image, ContentsManager.ThumbnailSize, false);
                        image = null;

                        // Cancellation is checked after the load and scaling but before anything
                        // is written, so a cancelled run leaves no thumbnail file.
                        if (this.IsCancelCalled())
                        {
                            e.Cancel = true;
                            completeInfo.Result = ContentsManager.Result.Cancel;
                        }
                        else
                        {
                            System.Windows.Media.Imaging.PngBitmapEncoder pngEncoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                            pngEncoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(thumbImage));

                            using (var stream = new System.IO.FileStream(this.ThumbFolderPath + @"\P00001.png", FileMode.Create))
                            {
                                pngEncoder.Save(stream);
                            }
                            thumbImage = null;
                            completeInfo.Result = ContentsManager.Result.Success;
                        }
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
            catch (LowMemoryException)
            {
                // Low memory is reported as its own result and, unlike other exceptions, is not
                // logged.
                completeInfo.Result = ContentsManager.Result.LowMemory;
            }
            catch (Exception ex)
            {
                Logger.Exception(ex);
                completeInfo.Result = ContentsManager.Result.Error;
                // A failure during a cancel is still marked as cancelled, although the result
                // stays Error.
                if (this.IsCancelCalled())
                {
                    e.Cancel = true;
                }
            }
            // Set outside the try, so the worker receives a CompleteInfo on every path.
            e.Result = completeInfo;
        }

        #endregion
    }
}
