/*
 * Shows one DrawerItem as a thumbnail with a title, a selection frame and a handwriting icon, and
 * passes pointer input on to the item's listener. A DataContext change copies the sizes and texts
 * from the new item, subscribes to its change events, and detaches the previous item kept in
 * _oldDrawerItem. Setting FilePath loads the thumbnail from ContentsManager. When none is cached
 * yet, a default icon is shown and an async build is started with this control as the
 * ICacheCreateHandler. ImageCacheCompleteHandler then swaps in the result, but only if the path
 * still matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Sharp.TouchAndTray.ContentsControl;
using Sharp.TouchAndTray.General;
using Sharp.TouchAndTray.General.NoteLib;

namespace Sharp.TouchAndTray.TrayControls {
	/// <summary>
	/// DrawerItemView.xaml の相互作用ロジック
	/// </summary>
	public partial class DrawerItemView : UserControl, ICacheCreateHandler {
		/// <summary>
		/// アイテムイベント用リスナインターフェース。(CentralItemView)
		/// </summary>
		internal interface ItemEventListener {
			void StylusDown(object sender, StylusDownEventArgs e);
			void StylusMove(object sender, StylusEventArgs e);
			void StylusUp(object sender, StylusEventArgs e);
			void MouseLeftButtonDown(object sender, MouseButtonEventArgs e);
			void MouseMove(object sender, MouseEventArgs e);
			void MouseLeftButtonUp(object sender, MouseButtonEventArgs e);
			void MouseDoubleClick(object sender, MouseButtonEventArgs e);
			void StylusSystemGesture(object sender, StylusSystemGestureEventArgs e);
			void ContextMenuOpening(object sender, ContextMenuEventArgs e);
		}

        /// <summary>
        /// The item whose events are subscribed, kept so they can be removed when the DataContext
        /// changes again.
        /// </summary>
        private DrawerItem _oldDrawerItem;

        /// <summary>
        /// Holds a full path. Any change runs the callback below, which loads the thumbnail for the
        /// new value. WPF calls it only when the value really changes.
        /// </summary>
        public string FilePath {
            get { return (string)GetValue(FilePathProperty); }
            set { SetValue(FilePathProperty, value); }
        }

        /// <summary>
        /// 依存関係プロパティの定義
        /// </summary>
        public static readonly DependencyProperty FilePathProperty =
            DependencyProperty.Register("FilePath", typeof(string), typeof(DrawerItemView), new FrameworkPropertyMetadata(
                (d, e) => {
                    ((DrawerItemView)d).GetThumnail((string)e.NewValue);
                }
                ));

        /// <summary>
        /// Static, so one value applies to every DrawerItemView. Nothing here raises a change
        /// notification when it is set.
        /// </summary>
        private static double _SelectBorderSize = 4;
        public static double SelectBorderSize {
            get {
                return _SelectBorderSize;
            }
            set {
                _SelectBorderSize = value;
            }
        }

        private static Thickness _selectBorderMargin = new Thickness(-4);
        public static Thickness SelectBorderMargin {
            get {
                return _selectBorderMargin;
            }
            set {
                _selectBorderMargin = value;
            }
        }

        private static Thickness _thumnailBorderThickness = new Thickness(1);
        public static Thickness ThumnailBorderThickness {
            get {
                return _thumnailBorderThickness;
            }
            set {
                _thumnailBorderThickness = value;
            }
        }

        public DrawerItemView() {
            InitializeComponent();
            this.IsVisibleChanged += DrawerItemView_IsVisibleChanged;
            this.DataContextChanged += DrawerItemView_DataContextChanged;
        }

		private void DrawerItemView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
			DrawerItem da = e.NewValue as DrawerItem;
			// Clearing first leaves an empty view when the new DataContext is not a DrawerItem.
			// Setting FilePath to null runs GetThumnail(null), which sets Thumb.Source to null.
			iconHw.Source = null;
			FilePath = null;
			if (da != null) {
				Thumb.Width = da.ItemWidth;
				Thumb.Height = da.ItemHeight;
				BorderTitle.Visibility = da.TitleVisible;
				Title.Text = da.TitleText;
				Title.FontSize = da.TitleFontSize;
				BorderTitle.Height = da.TitleHeight;
				Title.Width = da.TitleWidth;
				// GetFullPath throws on a null or empty path, so the item must carry a file path.
				// A full path is also needed for the comparison in ImageCacheCompleteHandler.
				FilePath = System.IO.Path.GetFullPath(da.FilePath);
				this.IsEnabled = da.IsEnabled;
				BorderTitle.Margin = da.TitleMargin;
				iconHw.Width = da.HwIconSize.Width;
				iconHw.Height = da.HwIconSize.Height;
				// Must come after FilePath is set, because it reads FilePath.
				UpdateHandWriteIcon();
				if (da.IsSelect) {
					rectSelect.Visibility = Visibility.Visible;
				} else {
					rectSelect.Visibility = Visibility.Hidden;
				}
				da.OnEnableChanged += DrawerItem_OnEnableChanged;
				da.OnThumbnailUpdate += DrawerItem_OnThumbnailUpdate;
				da.OnSelectChanged += DrawerItem_OnSelectChanged;
				da.OnFilePathUpdate += DrawerItem_OnFilePathUpdate;
				da.OnTerminateView += item_OnTerminateView;
			}
			// Originalここから ------------->
			if (_oldDrawerItem != null) {
				_oldDrawerItem.OnEnableChanged -= DrawerItem_OnEnableChanged;
				_oldDrawerItem.OnThumbnailUpdate -= DrawerItem_OnThumbnailUpdate;
				_oldDrawerItem.OnSelectChanged -= DrawerItem_OnSelectChanged;
				_oldDrawerItem.OnFilePathUpdate -= DrawerItem_OnFilePathUpdate;
				_oldDrawerItem.OnTerminateView -= item_OnTerminateView;
			}
			_oldDrawerItem = da;
			// Originalここまで <-------------
		}

		/// <summary>
		/// アイテムの表示終了要求イベントのハンドラー。DataContextのバインド解除
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		void item_OnTerminateView(object sender, EventArgs e) {
			//単純にバインドを解除するだけ
			DataContext = null;
		}

		void DrawerItem_OnFilePathUpdate(object sender, EventArgs e) {
			DrawerItem draweritem = sender as DrawerItem;
			if (draweritem != null) {
				// The path is made full, as in DataContextChanged, so it can be compared in
				// ImageCacheCompleteHandler.
				FilePath = System.IO.Path.GetFullPath(draweritem.FilePath);
				Title.Text = draweritem.TitleText;
			}
		}

		void DrawerItem_OnSelectChanged(object sender, EventArgs e) {
			DrawerItem dra = sender as DrawerItem;
			if (dra != null) {
				if (dra.IsSelect) {
					rectSelect.Visibility = Visibility.Visible;
				} else {
					rectSelect.Visibility = Visibility.Hidden;
				}
			}
		}

		/// <summary>
		/// Calls GetThumnail directly because the path has not changed, so the FilePath callback
		/// would not fire.
		/// </summary>
		void DrawerItem_OnThumbnailUpdate(object sender, EventArgs e) {
			GetThumnail();
			UpdateHandWriteIcon();
		}

		void DrawerItem_OnEnableChanged(object sender, EventArgs e) {
			DrawerItem draweritem = sender as DrawerItem;
			if (draweritem != null) {
				IsEnabled = draweritem.IsEnabled;
			}
		}

		/// <summary>
		/// Shows the handwriting icon when ISF stroke files exist for the file. Otherwise, for a
		/// note, it loads the note and, if the note has strokes, writes them as the page-1 ISF file
		/// with the canvas size, so the next call finds a non-empty list.
		/// </summary>
		private void UpdateHandWriteIcon() {
			Dictionary<int, string> list = IsfContentsHelper.GetIsfFileList(FilePath);
			if (list.Count > 0) {
				iconHw.Source = new BitmapImage(new Uri(BaseUriHelper.GetBaseUri(this), @"/TrayControls;component/Resources/手書き中アイコンs.png")); ;
				return;
			}
			// .note Don't Save ノート保存.note などの中身が空のnoteも存在するのでそこからIsfキャッシュ作ってしまうとその後 magickThumbnailできて更新できなくなってしまう。
			// 中身をわざわざ開いて確認する処理でも入れておく
			if(FileUtility.DocumentType.Note == FileUtility.GetDocumentType(FilePath)) {
				NoteReaderWriter nrw = new NoteReaderWriter();
				nrw.Load(FilePath, true);
				string fp = IsfContentsHelper.GetSaveIsfFilepath(FilePath, 1);// Noteは常に1Pageと思ってよろしい
				if (nrw.Strokes != null && nrw.Strokes.Count > 0) {
					using (System.IO.FileStream fs = new System.IO.FileStream(fp, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write)) {
						nrw.Strokes.Save(fs);
					}
					IsfContentsHelper.SaveIsfCanvasSize(FilePath, new Size(nrw.Info.CanvasSize.Width, nrw.Info.CanvasSize.Height));
					iconHw.Source = new BitmapImage(new Uri(BaseUriHelper.GetBaseUri(this), @"/TrayControls;component/Resources/手書き中アイコンs.png")); ;
					return;
				}
			} else {
				// Only non-note files clear the icon; for a note without strokes the icon is left
				// as it was.
				iconHw.Source = null;
			}
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e) {
			base.OnPropertyChanged(e);
			// Disabled items stay visible but fade to 30% opacity; enabling restores full opacity.
			if (e.Property.Name.Equals("IsEnabled")) {
				if ((bool)e.NewValue) {
					Opacity = 1;
				} else {
					Opacity = 0.3;

				}
			}
		}

		
		void DrawerItemView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
			Boolean isVisible = (Boolean)e.NewValue;
			// When the view is hidden, pending thumbnail work for its path is cancelled. Errors
			// are only logged, so hiding never throws.
			if (!isVisible) {
				try {
					ContentsManager.CancelAsync(FilePath, ContentsManager.ContentsType.Thumbnail);
                } catch (Exception exc) {
                    Logger.Exception(exc, Logger.ClientMethodType.TrayControls);
				}
			}
		}

		/// <summary>
		/// サムネールイメージを取得する。
		/// </summary>
		public void GetThumnail() {
			GetThumnail(FilePath);
		}

		/// <summary>
		/// サムネールイメージを取得する。
		/// </summary>
		private void GetThumnail(String path) {
            try {
                // An empty path clears the image and starts no async build.
                if (string.IsNullOrEmpty(path)) {
                    Thumb.Source = null;
                    return;
                }
                BitmapImage thumnail = ContentsManager.GetThumnail(path);
                if (thumnail != null) {
                    Thumb.Source = thumnail;
                    return;
                }
            } catch (Exception exc) {
                Logger.Exception(exc, Logger.ClientMethodType.TrayControls);
            }
            // Reached when no cached thumbnail exists or the lookup threw. The default icon fills
            // the gap until ImageCacheCompleteHandler supplies the real image.
            Thumb.Source = IconManager.GetDefaultIcon(path, true);
            try {
				ContentsManager.CreateThumbnailAsync(path, this);
			} catch (Exception exc) {
				Logger.Exception(exc, Logger.ClientMethodType.TrayControls);
			}
		}

		#region EventListener

		/// <summary>
		/// StylusDownを取得
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void UserControl_StylusDown(object sender, StylusDownEventArgs e) {
			// Stylus handlers forward only events that carry a StylusDevice. Mouse handlers
			// forward only events without one, so a mouse event raised from a stylus is not passed
			// on twice.
			if (e.StylusDevice != null) {
				DrawerItem draweritem = this.DataContext as DrawerItem;
				if (draweritem != null && draweritem.EventListener != null) {
					draweritem.EventListener.StylusDown(this, e);
				}
			}
		}

		/// <summary>
		/// StylusMoveを取得
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void UserControl_StylusMove(object sender, StylusEventArgs e) {
			if (e.StylusDevice != null) {
				DrawerItem draweritem = this.DataContext as DrawerItem;
				if (draweritem != null && draweritem.EventListener != null) {
					draweritem.EventListener.StylusMove(this, e);
				}
			}
		}

        /// <summary>
        /// StylusUpを取得
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UserControl_StylusUp(object sender, StylusEventArgs e) {
            if (e.StylusDevice != null) {
                DrawerItem draweritem = this.DataContext as DrawerItem;
                if (draweritem != null && draweritem.EventListener != null) {
                    draweritem.EventListener.StylusUp(this, e);
                }
            }
        }

        /// <summary>
        /// MouseDoubleClickを取得
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UserControl_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            if (e.StylusDevice == null) {
                DrawerItem draweritem = this.DataContext as DrawerItem;
                if (draweritem != null && draweritem.EventListener != null) {
                    draweritem.EventListener.MouseDoubleClick(this, e);
                }
            }
        }

        /// <summary>
        /// MouseLeftButtonDownを取得
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UserControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            if (e.StylusDevice == null) {
                DrawerItem draweritem = this.DataContext as DrawerItem;
                if (draweritem != null && draweritem.EventListener != null) {
                    draweritem.EventListener.MouseLeftButtonDown(this, e);
                }
            }
        }

        /// <summary>
        /// MouseLeftButtonUpを取得
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UserControl_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            

            if (e.StylusDevice == null) {
                DrawerItem draweritem = this.DataContext as DrawerItem;
                if (draweritem != null && draweritem.EventListener != null) {
                    draweritem.EventListener.MouseLeftButtonUp(this, e);
                }
            }
        }

		/// <summary>
		/// MouseMoveを取得
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void UserControl_MouseMove(object sender, MouseEventArgs e) {
			if (e.StylusDevice == null) {
				DrawerItem draweritem = this.DataContext as DrawerItem;
				if (draweritem != null && draweritem.EventListener != null) {
					draweritem.EventListener.MouseMove(this, e);
				}
			}
		}

		/// <summary>
		/// StylusSystemGestureを取得
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void UserControl_PreviewStylusSystemGesture(object sender, StylusSystemGestureEventArgs e) {
			if (e.StylusDevice != null) {
				DrawerItem draweritem = this.DataContext as DrawerItem;
				if (draweritem != null && draweritem.EventListener != null) {
					draweritem.EventListener.StylusSystemGesture(this, e);
				}
			}
		}

		/// <summary>
		/// ContextMenuOpeningイベント
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void UserControl_ContextMenuOpening(object sender, ContextMenuEventArgs e) {
			// Unlike the other handlers, this one forwards without checking the input device.
			DrawerItem draweritem = this.DataContext as DrawerItem;
			if (draweritem != null && draweritem.EventListener != null) {
				draweritem.EventListener.ContextMenuOpening(this, e);
			}
		}

		/// <summary>
		/// マウス右クリック
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void UserControl_MouseRightButtonDown(object sender, MouseButtonEventArgs e) {
			// A right-button press from a real mouse is marked handled. A stylus-raised press
			// passes through.
			if (e.StylusDevice == null) {
				e.Handled = true;
			}
		}
		#endregion

		// ICacheCreateHandler
		#region ContentsManager.ImageCacheCompleteHandler
		public void ImageCacheCompleteHandler(String documentPath, ContentsManager.Result result, ContentsManager.ContentsType kind, string outFile, int allCount, int createdCount, System.Drawing.Size size, int pageNum) {
			// Results other than Success are ignored, so the default icon stays in place.
			if (result == ContentsManager.Result.Success) {
				try {
                    // The check drops results for a path this view no longer shows. It ignores
                    // case and uses current-culture rules. A null documentPath throws here and the
                    // error is logged.
                    if (documentPath.Equals(FilePath, StringComparison.CurrentCultureIgnoreCase)) {
                        BitmapImage thumnail = ContentsManager.GetThumnail(documentPath);
						Thumb.Source = thumnail;
						DrawerItem item = DataContext as DrawerItem;
						if (item != null) {
							// Tells the bound item that its thumbnail changed.
							item.FileThumbnailUpdated();
						}
					}
				} catch (Exception exc) {
					Logger.Exception(exc, Logger.ClientMethodType.TrayControls);
				}
			} else {
			}
		}
		/// <summary>
		/// Pdf用パスワード要求
		/// </summary>
		/// <param name="documentPath">コンテンツパス</param>
		/// <param name="password">メモリに残したパスワード</param>
		/// <returns>false: a drawer asks for no password, so the request ends</returns>
		public bool PdfPasswordRequest(string documentPath, ref string password) {
			return false;
		}
		/// <summary>
		/// Empty on purpose: a drawer item does nothing with the Office password dialog state.
		/// </summary>
		public void MsOfficePasswordDialogNotify(string documentPath, bool isVisible, bool isPasswordSuccess) {

		}

		/// <summary>
		/// Empty: a PDF password error needs no reaction in a drawer item.
		/// </summary>
		public void PdfPasswordError(string documentPath) {
		}
		#endregion
	}
}
