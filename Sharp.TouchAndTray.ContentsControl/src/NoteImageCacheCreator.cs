/*
 * Creates the thumbnail cache for a note document. When the work kind is Thumbnail, the worker
 * passes thumbnail creation with the application dispatcher to PlatformUtility.CheckThread, and
 * the result goes back to the worker as Success or Error in a CompleteInfo.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using Sharp.TouchAndTray.General;
using System.Windows.Threading;

namespace Sharp.TouchAndTray.ContentsControl
{
	/// <summary>
	/// ドキュメントのサムネイルキャッシュを作成するクラス
	/// </summary>
	class NoteImageCacheCreator : ImageCacheCreator
	{

		#region オーバーライド
		protected override void Worker_DoWork(object sender, DoWorkEventArgs e)
		{
			ImageCacheCreator.CompleteInfo ret = new ImageCacheCreator.CompleteInfo();
			// Starting at Error means any other work kind, a missing application or a missing
			// dispatcher reports Error.
			ret.Result = ContentsManager.Result.Error;

			if (WorkKind == WorkKinds.Thumbnail)
			{
				if (Application.Current != null)
				{
					if (Application.Current.Dispatcher != null)
					{
						Dispatcher dis = Application.Current.Dispatcher;
						PlatformUtility.CheckThread(dis, delegate()
						{
							ret.Result = this.GetThumbnail();
						});
					}
				}
			}
			e.Result = ret;
		}
		#endregion


		#region Private メソッド
		private ContentsManager.Result GetThumbnail()
		{
			ContentsManager.Result ret = ContentsManager.Result.Error;
			try
			{
				//サムネイル画像生成
				General.NoteLib.NoteReaderWriter note = new General.NoteLib.NoteReaderWriter();
				note.Load(DocumentPath, true);
				BitmapImage tImg = note.GetThumbnail(ContentsManager.ThumbnailSize);

				if (tImg != null)
				{
					PngBitmapEncoder thumbEncoder = new PngBitmapEncoder();
					thumbEncoder.Frames.Add(BitmapFrame.Create(tImg));
					// FileMode.Create overwrites any earlier P00001.png in the thumbnail folder.
					using (FileStream stream = new FileStream(ThumbFolderPath + "\\P00001.png", FileMode.Create))
					{
						thumbEncoder.Save(stream);
					}
					// A null thumbnail writes no file and returns Error.
					ret = ContentsManager.Result.Success;
				}
			}
			catch (Exception ex)
			{
				// Exceptions are logged and become Error, so they never reach the worker.
				Logger.Exception(ex,Logger.ClientMethodType.WorkerThread);
				ret = ContentsManager.Result.Error;
			}
			return ret;
		}
		#endregion
	}
}
