/*
 * Hosts a large work area of sheet items and a smaller stack view, and moves items between them.
 * Items are added to the work area with size limits and a stacking callback, and stacked items are
 * returned through the click path or ShowStackItem. Adds and removes in both views raise
 * OnUpdateWorkAreaSheet with the sheet path. Layouts are saved and loaded under one lock, and
 * subscribers decide through event arguments what is written and rebuilt. A FileSystemWatcher on
 * MFPFolderPath forwards file events to the UI dispatcher, and four-finger touches and ink
 * gestures are reported through events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using Sharp.TouchAndTray.General;
using Sharp.TouchAndTray.WorkareaControls.Sheets;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.IO.Compression;
using System.Collections.ObjectModel;
using System.Windows.Threading;

namespace Sharp.TouchAndTray.WorkareaControls
{
	/// <summary>
	/// ワークエリアビュー
	/// スタックビュー(小さなワークエリアビュー)とワークエリアビューを持つ
	/// </summary>
	public partial class WorkAreaView : UserControl
	{
		/// <summary>
		/// 反転表示中か
		/// </summary>
		private bool IsReverse;

		/// <summary>
		/// 4本指タッチの外接矩形
		/// </summary>
		private Rect rect4;

		/// <summary>
		/// MFPフォルダの監視
		/// </summary>
		private FileSystemWatcher watcher;

		#region プロパティ
		/// <summary>
		/// ワイドモード
		/// </summary>
		public static bool IsWideMode { get; set; }

		/// <summary>
		/// 表示倍率
		/// </summary>
		public static Point DisplayRatio { get; set; }

		/// <summary>
		/// アイテムが積もうとしていることを知らせる
		/// </summary>
		public event EventHandler<OnItemStackedEventArgs> OnItemStack = delegate { };

		/// <summary>
		/// MFPフォルダの監視でエラーが発生したときのイベント
		/// </summary>
		public event EventHandler OnWatcherError = delegate { };

		/// <summary>
		/// シートの更新状態を変化させるイベント
		/// </summary>
		public event EventHandler<UpdateSheetArgs> OnUpdateWorkAreaSheet = delegate { };

		/// <summary>
		/// シートを追加したときのイベント
		/// </summary>
		public event SheetAdded OnSheetAdded = delegate { };

		/// <summary>
		/// スタックビューの表示
		/// </summary>
		public bool EnabledStackView
		{
			get { return this.stackView.Visibility == Visibility.Visible; }
			set { this.stackView.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
		}

		/// <summary>
		/// スタックビューのマージン(外余白、ScatterviewItemと同じインタフェース)
		/// </summary>
		public Thickness StackMargin
		{
			get { return this.stackView.Margin; }
			set { this.stackView.Margin = value; }
		}

		/// <summary>
		/// スタックビューの高さ(検索結果一覧と調整するため。外部で設定する)
		/// </summary>
		public double StackViewHeight
		{
			get { return this.stackView.Height; }
			set { this.stackView.Height = value; }
		}

		/// <summary>
		/// スタックビューのサムネイル表示
		/// </summary>
		public bool StackThumbnailVisible
		{
			get { return this.stackView.ThumbnailVisibility == Visibility.Visible; }
			set { this.stackView.ThumbnailVisibility = value ? Visibility.Visible : Visibility.Collapsed; }
		}

		/// <summary>
		/// Multiplier for the default stackable size that AddItem computes when StackableJudgeSize
		/// gives no positive value.
		/// </summary>
		private double stackableRatio = 2.0;
		public double StackableRatio
		{
			get { return stackableRatio; }
			set { stackableRatio = value; }
		}

		/// <summary>
		/// A positive Width or Height replaces the ratio-based stackable size for that dimension in
		/// AddItem; zero or negative falls back to the formula.
		/// </summary>
		public Size StackableJudgeSize
		{
			get;
			set;
		}

		/// <summary>
		/// スタックビューのアイテムの幅
		/// </summary>
		public double StackItemWidth
		{
			get { return this.stackView.ContentWidth; }
			set { this.stackView.ContentWidth = value; }
		}

		/// <summary>
		/// スタックビューのアイテムのタイトルの高さ
		/// </summary>
		public double StackTitleHeight
		{
			get { return this.stackView.TitleHeight; }
			set { this.stackView.TitleHeight = value; }
		}

		/// <summary>
		/// スタックビューのアイテムのタイトルのフォントサイズ
		/// </summary>
		public double StackTitleFontSize
		{
			get { return this.stackView.TitleFontSize; }
			set { this.stackView.TitleFontSize = value; }
		}

		/// <summary>
		/// スタックビューのアイテムのサムネイルの高さ
		/// </summary>
		public double StackThumbHeight
		{
			get { return this.stackView.ThumbHeight; }
			set { this.stackView.ThumbHeight = value; }
		}

		/// <summary>
		/// スタックビューのアイテムのマージン(内余白)
		/// </summary>
		public Thickness StackItemMargin
		{
			get { return this.stackView.ContentMargin; }
			set { this.stackView.ContentMargin = value; }
		}

		private Brush stackableBorderColor = new SolidColorBrush(Color.FromArgb(0xFF, 0x00, 0xA0, 0xE9));
		/// <summary>
		/// スタックできるアイテムそばに表示する色
		/// </summary>
		public Brush StackableBorderColor
		{
			get { return this.stackableBorderColor; }
			set { this.stackableBorderColor = value; }
		}

		/// <summary>
		/// スタックできるアイテムそばに表示する枚の太さ
		/// </summary>
		public double StackableBorderSize { get; set; }

		private double MinSheetWidthObj;
		/// <summary>
		/// Handed to each added item as part of ItemMinSize and, cast to int, to both Alignment
		/// overloads.
		/// </summary>
		public double MinSheetWidth
		{
			get { return MinSheetWidthObj; }
			set { MinSheetWidthObj = value; }
		}

		private double MinSheetHeightObj;
		public double MinSheetHeight
		{
			get { return MinSheetHeightObj; }
			set { MinSheetHeightObj = value; }
		}

		/// <summary>
		/// ジェスチャー入力完了
		/// </summary>
		public event EventHandler<OnGesturedEventArgs> OnGestured = delegate { };

		/// <summary>
		/// レイアウトの保存
		/// </summary>
		public event EventHandler<LayoutEventArgs> OnLayoutSaved = delegate { };

		/// <summary>
		/// レイアウトの読込
		/// (要素の作成はイベントハンドラで行う)
		/// </summary>
		public event EventHandler<LayoutEventArgs> OnLayoutLoaded = delegate { };

		/// <summary>
		/// スタックアイテムクリック
		/// </summary>
		public event EventHandler<StackItemClickEventArgs> OnStackItemClick = delegate { };

		/// <summary>
		/// 全クリア時に単独アイテムをワークエリアビューから削除しそうなときイベントが発生する
		/// </summary>
		public event EventHandler<OnRemoveItemByAllClearEventArgs> OnRemoveItemByAllClear = delegate { };

		/// <summary>
		/// 画面を180度回転して反転表示する(再度呼ぶと元に戻す)
		/// </summary>
		public void Reverse()
		{
			// The pivot is the control's centre measured at the moment of the call, so a later
			// resize does not move it until Reverse is called twice more.
			if (IsReverse)
			{
				IsReverse = false;
				this.RenderTransform = null;
				return;
			}
			IsReverse = true;
			this.RenderTransform = new RotateTransform(180, this.ActualWidth * 0.5, this.ActualHeight * 0.5);
		}

		/// <summary>
		/// 4本指で画面にタッチされた像した際にイベントが発生する
		/// </summary>
		public event EventHandler<OnFourPointTouchedEventArgs> OnFourPointTouched = delegate { };

		/// <summary>
		/// レイアウト読込前のイベント
		/// </summary>
		public event EventHandler<EventArgs> OnBeforeOnLoadLayout = delegate { };
		#endregion

		/// <summary>
		/// スタックビューのオフセット
		/// </summary>
		public double StackViewOffset
		{
			// Write-only: each set replaces the stack view's RenderTransform with a horizontal
			// shift of the given amount.
			set
			{
				this.stackView.RenderTransform = new TranslateTransform(value, 0);
			}
		}

		/// <summary>
		/// Time of the last StopWatcher; DateTime.MinValue means no pending stop, which makes
		/// RestartWatcher skip its rescan.
		/// </summary>
		DateTime StopedWatcherTime = DateTime.MinValue;

		#region コンストラクタ
		/// <summary>
		/// コンストラクタ
		/// </summary>
		public WorkAreaView()
		{
			Logger.Debug("WorkAreaView", Logger.ClientMethodType.CLIENT_OTHER);
			this.InitializeComponent();

			// InkCanvasは検索演出での4本指操作を取得するために存在する。
			this.pantCanvas.IsManipulationEnabled = true;
			this.pantCanvas.ManipulationStarting += InkCanvas_ManipulationStarting;
			this.pantCanvas.ManipulationDelta += InkCanvas_ManipulationDelta;
			this.pantCanvas.ManipulationCompleted += InkCanvas_ManipulationCompleted;
		}

		private void InkCanvas_ManipulationStarting(object sender, System.Windows.Input.ManipulationStartingEventArgs e)
		{
			Logger.Debug("InkCanvas_ManipulationStarting", Logger.ClientMethodType.CLIENT_OTHER);
			// Clearing here means a four-contact frame from an earlier gesture cannot be reported
			// for this one.
			this.rect4 = Rect.Empty;
			e.ManipulationContainer = this.pantCanvas;
		}

		private void InkCanvas_ManipulationDelta(object sender, System.Windows.Input.ManipulationDeltaEventArgs e)
		{
			// Collects every contact of this frame in screen coordinates, so RectInfo is in device
			// pixels.
			Rect rect = Rect.Empty;
			int i = 0;
			foreach (IManipulator m in e.Manipulators)
			{
				i++;
				rect.Union(this.pantCanvas.PointToScreen(m.GetPosition(this.pantCanvas)));
			}
			// Only a frame with exactly four contacts is kept, and the last such frame wins, even
			// if fingers are lifted before completion.
			if (i == 4)
			{
				this.rect4 = rect;
			}
		}

		private void InkCanvas_ManipulationCompleted(object sender, System.Windows.Input.ManipulationCompletedEventArgs e)
		{
			Logger.Debug("InkCanvas_ManipulationCompleted", Logger.ClientMethodType.CLIENT_OTHER);
			// Fires once per completed manipulation, and only if some delta frame had four
			// contacts.
			if (this.rect4 != Rect.Empty)
			{
				var args = new OnFourPointTouchedEventArgs()
				{
					RectInfo = this.rect4
				};
				this.OnFourPointTouched(this, args);
			}
		}
		#endregion

		#region ビューに対する操作
		/// <summary>
		/// スタックビューからワークエリアビューにアイテムを移動する
		/// </summary>
		public void StackOut(WorkAreaViewItem item)
		{
			StackViewItem stackViewItem = null;
			// Searches the whole list without stopping, so if the same item were stacked twice the
			// last match is used.
			foreach (var obj in this.stackView.Items)
			{
				var stackedItem = obj as StackViewItem;
				if (stackedItem.Item.Equals(item))
				{
					stackViewItem = stackedItem;
				}
			}

			if (stackViewItem != null)
			{
				// Routes through the click handler so that the manipulation guard, logging and
				// OnStackItemClick event apply to programmatic stack-outs too.
				this.StackView_OnContentClick(stackViewItem, EventArgs.Empty);
			}
		}

		/// <summary>
		/// スタックビューのアイテムがクリックされた時
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void StackView_OnContentClick(object sender, EventArgs e)
		{
			StackViewItem stackViewItem = sender as StackViewItem;
			if (stackViewItem == null)
			{
				return;
			}

			// タッチ操作中(いずれかのシートが回転・拡大縮小中)の場合はワークエリアビューへの再配置を無効にする
			if (SheetBase.DuringManipulation ||
				WorkAreaViewItem.CurrentOperationItem != null)
			{
				return;
			}

			// Order matters: the item is logged, removed from the stack, and added to the work
			// area with fromStack true, and only then are subscribers told.
			if (stackViewItem.Item != null)
			{
				this.OutlogSheetFromStack(stackViewItem.Item);
				stackView.RemoveItem(stackViewItem);
				AddItem(stackViewItem.Item, true);

				// アイテムをクリックしたときのイベント通知
				var args = new StackItemClickEventArgs();
				args.workAreaViewItem = stackViewItem.Item;
				this.OnStackItemClick(this, args);
			}
		}

		/// <summary>
		/// アイテムの追加
		/// </summary>
		/// <param name="item"></param>
		public void AddItem(WorkAreaViewItem item, bool fromStack = false)
		{
			// Example with StackableJudgeSize zero, StackItemWidth 100, StackTitleHeight 20,
			// StackThumbHeight 80 and ratio 2: width (100+2)*2 = 204 and height (20+80+3)*2 = 206.
			if (this.StackableJudgeSize.Width > 0)
			{
				item.StackableWidth = this.StackableJudgeSize.Width;
			}
			else
			{
				item.StackableWidth = (this.StackItemWidth + 2) * this.StackableRatio;
			}

			if (this.StackableJudgeSize.Height > 0)
			{
				item.StackableHeight = this.StackableJudgeSize.Height;
			}
			else
			{
				item.StackableHeight = (this.StackTitleHeight + this.StackThumbHeight + 3) * this.StackableRatio;
			}
			item.ItemMinSize = new Size(MinSheetWidth, MinSheetHeight);
			// Removing before adding keeps a single subscription when an item is added again after
			// being stacked or removed.
			item.OnStacked -= this.Item_OnStacked;
			item.OnStacked += this.Item_OnStacked;
			item.EnabledStackView = EnabledStackView;
			item.StackableBorderColor = StackableBorderColor;
			item.StackableBorderSize = StackableBorderSize;
			// An item returning from the stack first has its saved layout passed through
			// AdjustToMinSize with SheetToStackSize, and is then laid out again.
			if (fromStack)
			{
				item.LayoutInfo.AdjustToMinSize(WorkAreaViewItem.SheetToStackSize);
				item.SetLayout(item.LayoutInfo);
			}
			// Only a sheet whose centre is exactly the origin is moved, to (1,1); other content
			// and other positions are left as they are.
			if (item.Center.X == 0 && item.Center.Y == 0 && item.Content is SheetBase)
			{
				item.Center = new System.Windows.Point(1, 1);
			}

			//ワークエリアビューに追加
			wsv.AddItem(item, true);
			// Stores the layout as placed, which SaveLayout later copies for stacked items and the
			// fromStack path restores.
			item.LayoutInfo = item.GetLayout();

			if (fromStack)
			{
				Movie movie = item.Content as Movie;
				if (movie != null)
				{
					// Only a Movie coming back from the stack is given StandBy; newly added movies
					// are not.
					movie.StandBy();
				}
			}

			// ワークエリアビューのシートに更新状態変更のイベント通知
			this.NotifyUpdateSheet(item, false);

			if (item.Content != null && item.Content is SheetBase)
			{
				this.OnSheetAdded((SheetBase)item.Content);
			}
		}

		private void NotifyUpdateSheet(WorkAreaViewItem item, Boolean enable)
		{
			if (item.Content is SheetBase)
			{
				SheetBase sheetBase = (SheetBase)item.Content;
				var updateSheetArgs = new UpdateSheetArgs(sheetBase.Path, enable);
				this.OnUpdateWorkAreaSheet(this, updateSheetArgs);
			}
		}

		/// <summary>
		/// Same notice as the work-area overload, read through the stack entry's Item; non-sheet
		/// content raises nothing.
		/// </summary>
		private void NotifyUpdateSheet(StackViewItem item, Boolean enable)
		{
			if (item.Item.Content is SheetBase)
			{
				SheetBase sheetBase = (SheetBase)item.Item.Content;
				var updateSheetArgs = new UpdateSheetArgs(sheetBase.Path, enable);
				this.OnUpdateWorkAreaSheet(this, updateSheetArgs);
			}
		}

		/// <summary>
		/// 全てのアイテムの角度を固定する
		/// </summary>
		public void ForceFixedAngle()
		{
			foreach (WorkAreaViewItem item in this.wsv.Items)
			{
				item.FixedAngle();
			}
		}

		/// <summary>
		/// スタックビューにアイテムの追加
		/// </summary>
		/// <param name="item"></param>
		/// <returns></returns>
		public bool AddStackItem(StackViewItem item)
		{
			// When stacking is not possible nothing is added and no notice is sent, and the caller
			// learns this from the false result.
			if (IsStackable())
			{
				this.stackView.AddItem(item);

				NotifyUpdateSheet(item, false);

				return true;
			}
			else
			{
				return false;
			}
		}

		private void Item_OnStacked(object sender, WorkAreaViewItem.OnStackedEventArgs e)
		{
			// When stacking is not possible e is left unchanged. Otherwise e.IsStacked starts
			// false and becomes true only if an OnItemStack handler sets it.
			if (IsStackable())
			{
				OnItemStackedEventArgs args = new OnItemStackedEventArgs();
				args.IsStacked = false;
				OnItemStack(sender, args);
				e.IsStacked = args.IsStacked;
			}
		}
		/// <summary>
		/// スタック可能か？
		/// </summary>
		/// <returns></returns>
		public bool IsStackable()
		{
			// Example: with MaxCount 5 and five items already stacked this is false, and it is
			// always false while the stack view is hidden.
			return EnabledStackView && this.stackView.Items.Count < this.stackView.MaxCount;
		}

		/// <summary>
		/// スタックビューからアイテムを取り出してワークエリアビューに表示する
		/// </summary>
		/// <param name="item"></param>
		public void ShowStackItem(StackViewItem item)
		{
			// Unlike the click path, this has no manipulation guard, writes no log and raises no
			// OnStackItemClick; the layout is reapplied before the item is added.
			stackView.RemoveItem(item);
			item.Item.SetLayout(item.Item.LayoutInfo);//SheetAdded後のレイアウト修正(Scatter対策)
			AddItem(item.Item, true);
		}

		/// <summary>
		/// ワークエリアビューアイテムの取得
		/// </summary>
		/// <param name="index">対象のインデックス番号</param>
		/// <returns></returns>
		public WorkAreaViewItem GetItem(int index)
		{
			return wsv.GetItem(index);
		}

		/// <summary>
		/// スタックビューアイテムの取得
		/// </summary>
		/// <param name="index">対象のインデックス番号</param>
		/// <returns></returns>
		public StackViewItem GetStackItem(int index)
		{
			// Returns null if the entry at index is not a StackViewItem; an index out of range
			// throws from the collection.
			return this.stackView.Items[index] as StackViewItem;
		}

		/// <summary>
		/// ワークエリアビューからアイテムの削除
		/// </summary>
		/// <param name="item"></param>
		/// <returns></returns>
		public void RemoveItem(WorkAreaViewItem item)
		{
			// Unhooking the stacking callback keeps a removed item from raising stack requests
			// into this view.
			item.OnStacked -= this.Item_OnStacked;
			wsv.RemoveItem(item);
			NotifyUpdateSheet(item, true);
		}

		/// <summary>
		/// スタックビューからアイテムを削除
		/// </summary>
		/// <param name="item">スタックアイテム</param>
		public void RemoveStackItem(StackViewItem item)
		{
			stackView.RemoveItem(item);
			NotifyUpdateSheet(item, true);
		}

		/// <summary>
		/// ワークエリアビューを空に
		/// </summary>
		public void ClearItem()
		{
			// Walking backwards keeps removals from shifting entries not yet visited. Unlike
			// RemoveItem, clearing sends no update-sheet notice.
			for (int i = this.wsv.Items.Count - 1; i >= 0; i--)
			{
				WorkAreaViewItem wi = this.wsv.GetItem(i);
				// フォルダ内整列アイコンはアイコン左上の一部を重ねる事で
				// 単独認識させないようにしている。
				// Clear後の位置認識座標誤差の影響で単独で認識されてしまうのを防ぐ
				// そのため、イベントで削除対象を判断させる。
				var args = new OnRemoveItemByAllClearEventArgs()
				{
					RemoveItem = wi,
					IsCancel = false
				};
				this.OnRemoveItemByAllClear(this, args);
				// 選ばれていない場合は削除
				if (args.IsCancel == false)
				{
					// Any handler can set IsCancel to keep the item; only items left uncancelled
					// are unhooked and removed.
					wi.OnStacked -= this.Item_OnStacked;
					wsv.RemoveItem(wi);
				}
			}
		}

		/// <summary>
		/// スタックビューを空に
		/// </summary>
		public void ClearStackItem()
		{
			StackViewItem stackItem;
			for (int i = this.stackView.Items.Count - 1; i >= 0; i--)
			{
				// As in ClearItem, it walks backwards and sends no update-sheet notice; each
				// stacked entry's work area item is offered to OnRemoveItemByAllClear.
				stackItem = this.stackView.Items[i] as StackViewItem;
				// フォルダ内整列アイコンはアイコン左上の一部を重ねる事で
				// 単独認識させないようにしている。
				// Clear後の位置認識座標誤差の影響で単独で認識されてしまうのを防ぐ
				// そのため、イベントで削除対象を判断させる。
				var args = new OnRemoveItemByAllClearEventArgs()
				{
					RemoveItem = stackItem.Item,
					IsCancel = false
				};
				this.OnRemoveItemByAllClear(this, args);
				// 選ばれていない場合は削除
				if (args.IsCancel == false)
				{
					stackView.RemoveItem(stackItem);
				}
			}
		}

		/// <summary>
		/// アイテム数
		/// </summary>
		public int ItemCount
		{
			get { return wsv.Items.Count; }
		}
		/// <summary>
		/// スタックビューのアイテム数
		/// </summary>
		public int StackItemCount
		{
			get { return stackView.Items.Count; }
		}


		/// <summary>
		/// ポイントされているアイテムを探す
		/// </summary>
		/// <param name="screenPoint">画面上のポイント</param>
		/// <returns></returns>
		public WorkAreaViewItem PointItem(Point screenPoint)
		{
			List<WorkAreaViewItem> items = new List<WorkAreaViewItem>();
			//カーソルが乗ってるのをリストアップ
			foreach (WorkAreaViewItem item in this.wsv.Items)
			{
				//クリック判定(完全に透明なとこは完全に無視して、何かあるとこのみで判定)
				var hResult = VisualTreeHelper.HitTest((Visual)item, (item.PointFromScreen(screenPoint)));
				if (hResult != null)
				{
					items.Add(item);
				}
			}
			if (items.Count == 0)
			{
				return null;
			}
			//ZIndexでソート
			items.Sort((a, b) => { return (Int32)b.ZIndex - (Int32)a.ZIndex; });

			//もっともZ位置の高いアイテムをアクティブにする
			return items[0];
		}

		/// <summary>
		///  アイテムを一時停止する
		/// </summary>
		/// <param name="item">対象のアイテム</param>
		public void PauseItem(WorkAreaViewItem item)
		{
			item.Pause();
		}

		/// <summary>
		///  アイテムを実行開始する
		/// </summary>
		/// <param name="item">対象のアイテム</param>
		public void ResumeItem(WorkAreaViewItem item)
		{
			item.Resume();
		}
		#endregion
		/// <summary>
		/// MFPフォルダのパス
		/// </summary>
		public String MFPFolderPath { get; set; }

		/// <summary>
		/// MFPフォルダにファイルが追加された時のイベント
		/// </summary>
		public event EventHandler<FileSystemEventArgs> OnMFPCreated = delegate { };

		/// <summary>
		/// MFPフォルダのファイルが更新された時のイベント
		/// </summary>
		public event EventHandler<FileSystemEventArgs> OnMFPChanged = delegate { };

		/// <summary>
		/// MFPフォルダのファイルが削除された時のイベント
		/// </summary>
		public event EventHandler<FileSystemEventArgs> OnMFPDeleted = delegate { };

		/// <summary>
		/// MFPフォルダのファイルが名前変更された時のイベント
		/// </summary>
		public event EventHandler<RenamedEventArgs> OnMFPRenamed = delegate { };

		/// <summary>
		/// 監視を開始する
		/// </summary>
		public void StartWatcher()
		{
			// An empty path returns silently, while a path to a missing folder throws
			// DirectoryNotFoundException.
			if (string.IsNullOrEmpty(MFPFolderPath))
			{
				// パスが無い場合はエラー表示はしない。存在が前提
				return;
			}
			if (!FileUtility.ExistFolder(MFPFolderPath))
			{
				throw new DirectoryNotFoundException(MFPFolderPath + " is not found");
			}

			// Replacing a running watcher goes through StopWatcher, which also records
			// StopedWatcherTime, so a later RestartWatcher rescans from this moment.
			if (watcher != null)
			{
				// 監視を開始している場合は
				// 監視を終了する
				StopWatcher();
			}

			// Subdirectories are not included, so only the top folder is watched.
			watcher = new FileSystemWatcher {
				Path = MFPFolderPath,
				NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | System.IO.NotifyFilters.LastAccess,
				//注意：NotifyFilters.LastAccessは、常にIncludeSubdirectores=trueだと反応してしまう。サブスレッドからのアクセスを検知しているのかもしれない。
				// すべてのファイルを監視する必要がある為 空にする
				Filter = "",
			};

			// Changed, Created and Deleted all go to one handler, which dispatches on ChangeType.
			watcher.Changed += new FileSystemEventHandler(Watcher_Changed);
			watcher.Created += new FileSystemEventHandler(Watcher_Changed);
			watcher.Deleted += new FileSystemEventHandler(Watcher_Changed);
			watcher.Renamed += new RenamedEventHandler(Watcher_Renamed);
			watcher.Error += new ErrorEventHandler(FileSystemWatcher_Error);
			watcher.EnableRaisingEvents = true;
		}
		void FileSystemWatcher_Error(object sender, System.IO.ErrorEventArgs e)
		{
			// Forwards the watcher's ErrorEventArgs as the event argument, so subscribers can cast
			// it to reach the underlying exception.
			OnWatcherError(this, e);
		}
		/// <summary>
		/// 監視を終了する
		/// </summary>
		public void StopWatcher()
		{
			if (watcher == null)
			{
				return;
			}
			// Recorded before the watcher is disposed so that RestartWatcher can replay files
			// created while it was off.
			StopedWatcherTime = DateTime.Now;
			watcher.EnableRaisingEvents = false;
			watcher.Dispose();
			watcher = null;
		}

		/// <summary>
		/// 監視を再開する
		/// (監視を停止して開始の間にあったフォルダの操作を反映させる)
		/// </summary>
		public void RestartWatcher()
		{
			// Only top-level files whose creation time is later than the stop time are replayed,
			// as Created events with a null sender; changes, deletions and renames made while
			// stopped are not.
			if (StopedWatcherTime != DateTime.MinValue)
			{
				List<string> paths = FileUtility.SearchFiles(MFPFolderPath, "*", System.IO.SearchOption.TopDirectoryOnly);
				foreach (var path in paths)
				{
					DateTime creationTime = System.IO.File.GetCreationTime(path);
					if (creationTime > StopedWatcherTime)
					{
						FileSystemEventArgs args = new FileSystemEventArgs(System.IO.WatcherChangeTypes.Created,
							System.IO.Path.GetDirectoryName(path), System.IO.Path.GetFileName(path));
						Watcher_Changed(null, args);
					}
				}
			}
			// Reset before StartWatcher so that a second restart does not replay the same files
			// again.
			StopedWatcherTime = DateTime.MinValue;

			StartWatcher();
		}

		/// <summary>
		/// MFPフォルダのファイルが追加・削除された時
		/// </summary>
		/// <param name="source"></param>
		/// <param name="e"></param>
		private void Watcher_Changed(object source, FileSystemEventArgs e)
		{
			Logger.Debug(e.ChangeType + " : " + e.Name, Logger.ClientMethodType.CLIENT_OTHER);

			switch (e.ChangeType)
			{
				case System.IO.WatcherChangeTypes.Changed:
					// Watcher callbacks arrive off the UI thread, so each notice is queued on this
					// control's Dispatcher before subscribers run.
					this.Dispatcher.BeginInvoke((Action)(() =>
					{
						this.OnMFPChanged(this, e);
					}));
					break;
				case System.IO.WatcherChangeTypes.Created:
					this.Dispatcher.BeginInvoke((Action)(() =>
					{
						this.OnMFPCreated(this, e);
					}));
					break;
				case System.IO.WatcherChangeTypes.Deleted:
					this.Dispatcher.BeginInvoke((Action)(() =>
					{
						this.OnMFPDeleted(this, e);
					}));
					break;
				// ChangeType is a flags value; this combined value is dropped and any other
				// unlisted value falls to default, so neither raises anything.
				case System.IO.WatcherChangeTypes.Created | System.IO.WatcherChangeTypes.Deleted:
					// 作成・削除が一緒に来た場合は通知しない。
					//作成、削除操作時にファイルを握った人間の都合で上記イベントが重なる事がある
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// MFPフォルダのファイルの名前変更時
		/// </summary>
		/// <param name="source"></param>
		/// <param name="e"></param>
		private void Watcher_Renamed(object source, RenamedEventArgs e)
		{
			try
			{
				// The type is judged from the new name only.
				FileUtility.DocumentType newType = FileUtility.GetDocumentType(e.Name);
				// Renames to unknown types are ignored. Exceptions are
				// logged rather than left to escape the watcher thread.
				if (newType == FileUtility.DocumentType.None)
				{
					//認識対象外のファイルタイプ
					return;
				}
				Logger.Debug(e.ChangeType + " : " + e.Name, Logger.ClientMethodType.CLIENT_OTHER);

				// Like the other watcher notices, this is queued to the UI thread and not raised
				// on the watcher thread.
				this.Dispatcher.BeginInvoke((Action)(() =>
				{
					this.OnMFPRenamed(this, e);
				}));
			}
			catch (Exception ex)
			{
				Logger.Exception(ex, Logger.ClientMethodType.CLIENT_OTHER);
			}
		}

		#region セーブ・ロード

		/// <summary>
		/// 配置を保存する
		/// </summary>
		/// <param name="xmlPath"></param>
		public void SaveLayout(String xmlPath, bool isSaveNoStrokeMemo = false)
		{
			// Shares thisLock with LoadLayout, so a save and a load never overlap.
			lock (thisLock)
			{
				string folder = Path.GetDirectoryName(xmlPath);
				if (!Directory.Exists(folder))
				{
					Directory.CreateDirectory(folder);
				}
				// File.Create overwrites any existing file. Work-area items are written first,
				// then stacked items, in a single list.
				using (var file = File.Create(xmlPath))
				{
					var items = new List<LayoutInfo>();
					//No
					int no = 0;
					//ワークエリアビューのアイテム
					foreach (WorkAreaViewItem item in this.wsv.Items)
					{
						if (item.Content != null)
						{
							var args = new LayoutEventArgs();
							args.IsSaveNoStrokeMemo = isSaveNoStrokeMemo;
							// no goes up for every item with content, whether or not a subscriber
							// sets IsProceed, so the numbers can skip.
							args.No = no;
							args.Type = item.Content.GetType().ToString();
							args.Item = item;
							args.IsProceed = false;
							args.StackLayout = null;

							//シート情報をLayoutInfoに保存
							this.OnLayoutSaved(this, args);
							// Only items a subscriber accepts are written, with the status, the
							// layout converted by ConvartToFullHD, the subscriber's Xml and the
							// z-order.
							if (args.IsProceed)
							{
								LayoutInfo i = new LayoutInfo();
								i.Type = args.Type;
								i.Status = item.GetStatus();
								i.ItemLayout = item.GetLayout();
								i.ItemLayout.ConvartToFullHD();
								i.Xml = args.Xml;
								i.Zindex = item.zindex;	// 重なり順保存用
								items.Add(i);
							}
							no++;
						}
					}

					//OnLayoutSavedイベントの通知先内でITEMADDする(スタックビューの削除も併設)
					//ビューの登録の削除よりイテレータ操作の方が危険であるので、
					//ビュー操作をすべて別処理に委譲(=スタックビューのみ対象のイベントを発生させる)とともに
					//LayoutInfoに必要なデータをList経由で投げ渡す
					for (int i = 0; i < this.stackView.Items.Count; i++)
					{
						var stackViewItem = this.stackView.Items[i] as StackViewItem;
						WorkAreaViewItem item = stackViewItem.Item;
						if (item != null && item.Content != null)
						{
							var args = new LayoutEventArgs();
							args.IsSaveNoStrokeMemo = isSaveNoStrokeMemo;
							args.No = no;
							args.Type = item.Content.GetType().ToString();
							args.Item = item;
							args.IsProceed = false;
							// A copy is converted, so the layout the item keeps for leaving the
							// stack stays in display units.
							args.ItemLayout = new ItemLayoutInfo()
							{
								Size = item.LayoutInfo.Size,
								Center = item.LayoutInfo.Center,
								Matrix = item.LayoutInfo.Matrix,
								Orientation = item.LayoutInfo.Orientation
							};
							args.ItemLayout.ConvartToFullHD();

							// The thumbnail is cast to BitmapSource, and Index records the
							// position in the stack so that LoadLayout can restore the order.
							args.StackLayout = new StackLayoutInfo()
							{
								//サムネイル
								Thumb = (BitmapSource)stackViewItem.Thumb,
								//XML情報
								Xml = stackViewItem.Xml,
								//タイトル
								Title = stackViewItem.Title,
								//順番を保存しておく
								Index = i
							};

							//シート情報をLayoutInfoに保存
							OnLayoutSaved(this, args);

							if (args.IsProceed)
							{
								var info = new LayoutInfo();
								info.Type = args.Type;
								info.Status = item.GetStatus();
								// The stack entry saves the converted copy and StackLayout as the
								// handler left them, not a fresh GetLayout.
								info.ItemLayout = args.ItemLayout;
								info.StackLayout = args.StackLayout;
								info.Xml = args.Xml;
								info.Zindex = item.zindex;	// 重なり順保存用
								items.Add(info);
							}

							no++;
						}
					}
					// The file is written only after both views have been walked, so subscribers
					// can still change args while the list is being built.
					LayoutInfo.Serialize(file, items);
				}
			} // lock
		}

		private object thisLock = new object();
		/// <summary>
		/// 配置を読み込む
		/// </summary>
		/// <param name="xmlPath"></param>
		public void LoadLayout(String xmlPath)
		{
			lock (thisLock)
			{
				// Both views are emptied first, subject to OnRemoveItemByAllClear cancels, before
				// OnBeforeOnLoadLayout fires.
				ClearItem();
				ClearStackItem();

				// シートのロード前にイベント発生
				OnBeforeOnLoadLayout(this, new EventArgs());

				using (var file = File.OpenRead(xmlPath))
				{
					// A new stream starts at position 0, so this skips only an empty file, and the
					// views stay cleared.
					if (file.Length != file.Position)
					{
						var items = LayoutInfo.Deserialize(file);
						// Work-area entries come first in ascending Zindex, then stacked entries
						// by their saved Index; for example, Zindex 3, Zindex 1 and stack Index 0
						// load as 1, 3, then the stack entry.
						items.Sort(delegate (LayoutInfo a, LayoutInfo b) {

							if (a.StackLayout != null || b.StackLayout != null)
							{
								if (a.StackLayout != null && b.StackLayout == null)
								{
									return 1;
								}
								else
								{
									if (a.StackLayout == null && b.StackLayout != null)
									{
										return -1;
									}
									else
									{
										return a.StackLayout.Index - b.StackLayout.Index;
									}
								}
							}
							else
							{
								return a.Zindex - b.Zindex;
							}
						});
						//No順にワークエリアビューにアイテムを追加する
						foreach (var item in items)
						{
							//解像度の調整
							item.ItemLayout.ConvartToCurrentDisplay();

							//ItemToAdd事前処理
							//※AddItem前にしないとScatterViewItemにサイズが反映されない
							WorkAreaViewItem workAreaViewItem = new WorkAreaViewItem();
							workAreaViewItem.SetStatus(item.Status);

							//シート情報をワークエリアビューアイテムに設定
							var args = new LayoutEventArgs();
							args.Type = item.Type;
							args.Item = workAreaViewItem;
							args.ItemLayout = item.ItemLayout;
							args.StackLayout = item.StackLayout;
							args.Xml = item.Xml;

							//シートを生成してItemに設定する
							args.IsProceed = false;
							// The subscriber builds the content and sets IsProceed; if it does
							// not, the item gets no layout and is not added.
							this.OnLayoutLoaded(this, args);

							if (args.IsProceed == true)
							{
								// 座標系をScatterViewに合わせる処理に変更
								workAreaViewItem.SetLayout(item.ItemLayout);
							}
							//スタックビューのアイテムは追加しない
							if (args.IsProceed == true)
							{
								// Stacked entries are never added here, so any restoring of the
								// stack happens inside OnLayoutLoaded handlers.
								if (args.StackLayout == null)
								{
									//ワークエリアビューに追加
									this.AddItem(workAreaViewItem, false);
								}
							}
						}
					}
				}
			} // lock
		}
		#endregion

		/// <summary>
		/// 画面にお絵かきしたジェスチャーを探す
		/// </summary>
		/// <param name="e"></param>
		private void InkCanvas_Gesture(object sender, InkCanvasGestureEventArgs e)
		{
			ReadOnlyCollection<GestureRecognitionResult> grrList = e.GetGestureRecognitionResults();

			//ジェスチャ判定の実行
			if (grrList[0].RecognitionConfidence == RecognitionConfidence.Strong)
			{
				// メモリーキャノンなどでしか使用していない
				// キャンバスの座標を取得し、
				// Strokeの座標もキャンバスと仮定して画面座標に変換する
				var canvas = sender as InkCanvas;
				if (canvas == null)
				{
					return;
				}

				GestureInfo gestureInfo = new GestureInfo();
				gestureInfo.Gesture = grrList[0].ApplicationGesture;
				//デバイスピクセル座標
				Rect bounds = e.Strokes.GetBounds();
				// Only the location is converted to screen coordinates; the width and height stay
				// as the strokes' own bounds, and Center is derived from both.
				bounds.Location = canvas.PointToScreen(bounds.Location);
				gestureInfo.Bounds = bounds;
				gestureInfo.Center = new System.Windows.Point(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2);

				//最後の座標を得る(ストロークテーブルの最後のポイントリストの配列の最後)
				gestureInfo.LastPoint = null;
				// LastPoint stays null when there are no strokes or the last stroke has no points.
				int strokeindex = e.Strokes.Count - 1;
				if (strokeindex >= 0)
				{
					int ptindex = e.Strokes[strokeindex].StylusPoints.Count - 1;
					if (ptindex >= 0)
					{
						var p = e.Strokes[strokeindex].StylusPoints[ptindex];
						gestureInfo.LastPoint = canvas.PointToScreen(new Point(p.X, p.Y));
					}
				}

				var args = new OnGesturedEventArgs()
				{
					Info = gestureInfo
				};

				this.OnGestured(this, args);
			}
		}

		#region アイテムの整理
		/// <summary>
		/// アイテムの配置(自動並び替え処理)
		/// </summary>
		/// <param name="dpi">画面ごとのDPI</param>
		/// <param name="displayRectList">ディスプレイ間の間隔</param>
		/// <returns></returns>
		public List<WorkAreaViewItem> Alignment(Point dpi, List<Rect> displayRectList, List<Rect> alignmentRectList, Color selectedColor)
		{
			// Both overloads cast the minimum sheet size to int, truncating, so 150.7 becomes 150.
			return this.wsv.Alignment(dpi, displayRectList, alignmentRectList, selectedColor, (int)MinSheetWidth, (int)MinSheetHeight);
		}

		/// <summary>
		/// アイテムの配置(並び替え処理)
		/// </summary>
		/// <param name="dpi">画面ごとのDPI</param>
		/// <param name="displayRectList">ディスプレイ間の間隔</param>
		/// <returns></returns>
		public List<WorkAreaViewItem> Alignment(Point dpi, List<Rect> displayRectList, List<Rect> alignmentRectList, List<WorkAreaViewItem> alignmentSheetList)
		{
			return this.wsv.Alignment(dpi, displayRectList, alignmentRectList, alignmentSheetList, (int)MinSheetWidth, (int)MinSheetHeight);
		}
		#endregion
		/// <summary> 
		/// WorkAreaViewItemをアクティブ
		/// </summary>
		public void Activate(WorkAreaViewItem wi)
		{
			// A null item is ignored, and otherwise the item's z-order is changed through
			// ZIndexChange.
			if (wi == null) return;
			wsv.ZIndexChange(wi);
		}

		#region ログ
		/// <summary>
		/// ワークエリアアイテムをスタックから取り出す際にログを出力する
		/// </summary>
		/// <param name="workAreaViewItem"></param>
		private void OutlogSheetFromStack(WorkAreaViewItem item)
		{
			if (item == null)
			{
				return;
			}

			// Only sheets are logged; a Document adds its current page number, and other sheets
			// log an empty page field.
			if (item.Content is SheetBase)
			{
				var sheet = item.Content as SheetBase;
				var document = sheet as Document;
				var fileName = Path.GetFileName(sheet.Path);
				string pageNo = "";
				if (document != null)
				{
					pageNo = document.CurrentPageNum.ToString();
				}
				OperationLogger.Out(OperationLogger.Category.ITEM, "FromStack", "", fileName, pageNo, "", "");
			}
		}
		#endregion

		/// <summary>
		/// アイテムが積もうとしていることを知らせるイベント引数
		/// </summary>
		public class OnItemStackedEventArgs
			: EventArgs
		{
			/// <summary>
			/// 積んで良いか
			/// </summary>
			public bool IsStacked { get; set; }
		}

		/// <summary>
		/// ジェスチャー入力完了のイベント引数
		/// </summary>
		public class OnGesturedEventArgs
			: EventArgs
		{
			/// <summary>
			/// ジェスチャー情報
			/// </summary>
			public GestureInfo Info { get; set; }
		}

		/// <summary>
		/// 全クリア時に単独アイテムをワークエリアビューから削除しそうなときのイベント引数
		/// </summary>
		public class OnRemoveItemByAllClearEventArgs
			: EventArgs
		{
			/// <summary>
			/// 削除するアイテム
			/// </summary>
			public WorkAreaViewItem RemoveItem { get; set; }

			/// <summary>
			/// 削除のキャンセル
			/// </summary>
			public bool IsCancel { get; set; }
		}

		/// <summary>
		/// 4本指で画面にタッチされた像した際のイベント引数
		/// </summary>
		public class OnFourPointTouchedEventArgs
			: EventArgs
		{
			/// <summary>
			/// タッチのデバイスピクセル座標(外接矩形+α)
			/// </summary>
			public Rect RectInfo { get; set; }
		}

		/// <summary>
		/// シートを追加したときのデリゲート
		/// </summary>
		/// <param name="sheet">追加したシート</param>
		public delegate void SheetAdded(SheetBase sheet);
	}

}
