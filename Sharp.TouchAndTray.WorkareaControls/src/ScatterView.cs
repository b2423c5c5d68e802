/*
 * Hosts WorkAreaViewItem containers on a Canvas and manages where they sit and how they stack.
 * Items still centered at (-1,-1) after an add or a reset get a random position once the
 * dispatcher is idle. All five internal item methods run under one lock and, through
 * LocalZIndexChange, keep Canvas.ZIndex and each item's zindex field equal, raising the activated
 * item and deactivating the one it displaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using System.Collections.Specialized;
using System.Threading;
using System.Windows.Media;


using Sharp.TouchAndTray.General;
using System.Windows.Data;
using System.Windows.Threading;
using System.Diagnostics;

namespace Sharp.TouchAndTray.WorkareaControls
{
    class ScatterView : ItemsControl
    {
		/// <summary>
		/// Shared by the five internal item methods, so that changes to Items and the renumbering
		/// that follows them never interleave; LocalZIndexChange relies on its caller already
		/// holding it.
		/// </summary>
		private object lockObject = new object();

		public ScatterView()
        {
            Logger.Debug("ScatterView", Logger.ClientMethodType.CONSTRUCTOR);

            // Items panel
            FrameworkElementFactory component = new FrameworkElementFactory(typeof(Canvas));
            // Makes the Canvas the items host, so generated containers become Canvas children and
            // the Canvas.Left, Canvas.Top and Canvas.ZIndex values set on them take effect.
            component.SetValue(Panel.IsItemsHostProperty, true);
            ItemsPanel = new ItemsPanelTemplate { VisualTree = component };

            // ItemContainerStyle
            Style style = new Style(typeof(WorkAreaViewItem));

            // The style binds each container's Canvas.Top, Canvas.Left, Height and Width to these
            // binding paths, evaluated against the container's data context.
            Setter topSetter = new Setter { Property = Canvas.TopProperty, Value = new Binding("TOP") };
            Setter leftSetter = new Setter { Property = Canvas.LeftProperty, Value = new Binding("Left") };
            Setter heightSetter = new Setter { Property = FrameworkElement.HeightProperty, Value = new Binding("Height") };
            Setter widthSetter = new Setter { Property = FrameworkElement.WidthProperty, Value = new Binding("Width") };

            style.Setters.Add(topSetter);
            style.Setters.Add(leftSetter);
            style.Setters.Add(heightSetter);
            style.Setters.Add(widthSetter);

            ItemContainerStyle = style;

            // 画面サイズがなぜか0で取得されるので、とっさにプライマリ画面の大きさを設定しておく。
            // XAMLでもActualWidthなどを指定しているが、初回時に0になるので。
            Size size = ImageUtility.GetPrimaryScreenSize();
            this.Width = size.Width;
            this.Height = size.Height; 
			
			((INotifyCollectionChanged)this.Items).CollectionChanged += ScatterView_CollectionChanged;
        }

        /// <summary>
        /// A Reset rescans every item, while an Add handles only the first new item; in both cases
        /// placement is queued at SystemIdle priority, below layout and render, so that containers
        /// exist and ActualWidth and ActualHeight hold measured values when it runs.
        /// </summary>
        void ScatterView_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        { 
            Logger.Debug("ScatterView_CollectionChanged", Logger.ClientMethodType.CONSTRUCTOR);

            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
            {
                Logger.Debug("XAML", Logger.ClientMethodType.CONSTRUCTOR);

                // xaml
                this.Dispatcher.BeginInvoke(
                     new Action(() =>
                     {
                         ItemCollection collection = sender as ItemCollection;
                         Random r = new Random();
                         for (int i = 0; i < collection.Count; i++)
                         {
                             WorkAreaViewItem item = collection[i] as WorkAreaViewItem;
                             if (item != null)
                             {

                                 // A Center of (-1,-1) marks an item with no position yet; an item
                                 // with any other Center keeps it.
                                 if (item.Center.Equals(new Point(-1, -1)))
                                 {
                                     double control_w, control_h;
                                     control_w = this.Width;
                                     control_h = this.Height;

                                     // double.Equals is used because it treats NaN as equal to
                                     // itself, whereas NaN == NaN is false; NaN here means Width
                                     // was left on auto.
                                     if (control_w.Equals(double.NaN))
                                     {
                                         control_w = (this.Parent as FrameworkElement).ActualWidth;
                                         this.Width = control_w;
                                     }

                                     if (control_h.Equals(double.NaN))
                                     {
                                         control_h = (this.Parent as FrameworkElement).ActualHeight;
                                         this.Height = control_h;
                                     }

                                     // Keeps the whole item inside the control: with a 1920-wide
                                     // control and a 400-wide item, r.Next(1520) gives 0..1519,
                                     // and adding 200 puts the center at 200..1719. The item must
                                     // fit, because Random.Next rejects a negative bound.
                                     item.Center = new Point(r.Next((int)(control_w - item.ActualWidth)) + item.ActualWidth / 2, r.Next((int)(control_h - item.ActualHeight)) + item.ActualHeight / 2);
                                 }

                             }
                         }
                     }), System.Windows.Threading.DispatcherPriority.SystemIdle);
            }
            else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                Logger.Debug("CODE", Logger.ClientMethodType.CONSTRUCTOR);

                // code
                if (e.NewItems.Count > 0)
                {
                    this.Dispatcher.BeginInvoke(
                        new Action(() =>
                        {
                            Random r = new Random();
                            // Maps the added object to its container; a null result leaves the
                            // item unplaced.
                            WorkAreaViewItem item = this.ItemContainerGenerator.ContainerFromItem(e.NewItems[0]) as WorkAreaViewItem;
                            if (item != null)
                            {
                                if (item.Center.Equals(new Point(-1, -1)))
                                {
                                    double control_w, control_h;
                                    control_w = this.Width;
                                    control_h = this.Height;

                                    if (control_w.Equals(double.NaN))
                                    {
                                        control_w = (this.Parent as FrameworkElement).ActualWidth;
                                        this.Width = control_w;
                                    }

                                    if (control_h.Equals(double.NaN))
                                    {
                                        control_h = (this.Parent as FrameworkElement).ActualHeight;
                                        this.Height = control_h;
                                    }

                                    item.Center = new Point(r.Next((int)(control_w - item.ActualWidth)) + item.ActualWidth / 2, r.Next((int)(control_h - item.ActualHeight)) + item.ActualHeight / 2);
                                }
                            }
                        }), System.Windows.Threading.DispatcherPriority.SystemIdle);
                }
            }
        }

		#region Zorder

		/// <summary>
		/// Brings sender to the front of the stacking order under the lock; an item with
		/// IsZorderFix returns before locking and keeps its order.
		/// </summary>
		internal void ZIndexChange(object sender)
		{
			WorkAreaViewItem item = sender as WorkAreaViewItem;

			if (item != null && item.IsZorderFix)
			{
				return;
			}

			bool lockTaken = false;
			try
			{
				Monitor.Enter(lockObject = lockObject, ref lockTaken);

                LocalZIndexChange(sender);
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(lockObject);
				}
			}
		}

		/// <summary>
		/// Adds the item only if its Content is a UIElement and otherwise returns without adding
		/// it; the content is made visible again because RemoveItem and ClearItem hide it. When
		/// zIndexUpdate is false, the item's current ZIndex is left as it is.
		/// </summary>
		internal void AddItem(WorkAreaViewItem item, bool zIndexUpdate = true)
		{
			bool lockTaken = false;
			try
			{
				Monitor.Enter(lockObject = lockObject, ref lockTaken);

				UIElement content = item.Content as UIElement;

				if (content == null)
				{
					return;
				}

				content.Visibility = System.Windows.Visibility.Visible;

				this.Items.Add(item);

                if (zIndexUpdate)
                {
                    LocalZIndexChange(item);
                }
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(lockObject);
				}
			}
		}

        /// <summary>
        /// Returns the shift that moves the item's rectangle back inside the control, checking the
        /// left and top edges before the right and bottom: in a 1000-wide control, a 200-wide item
        /// centered at X 950 spans 850..1050, so offsetX is -50.
        /// </summary>
        private Point CheckBounds(WorkAreaViewItem item)
        {
            Rect screen = new Rect(0, 0, this.ActualWidth, this.ActualHeight);
            Rect sheet;

            sheet = new Rect(item.Center.X - item.Width * 0.5, item.Center.Y - item.Height * 0.5, item.Width, item.Height);

            double offsetX = 0, offsetY = 0;
            if (!screen.Contains(sheet))
            {
                if (sheet.X < 0)
                {
                    offsetX = sheet.X * -1;
                }
                else if (sheet.Right > screen.Width)
                {
                    offsetX = screen.Width - sheet.Right;
                }

                if (sheet.Y < 0)
                {
                    offsetY = sheet.Y * -1;
                }
                else if (sheet.Bottom > screen.Height)
                {
                    offsetY = screen.Height - sheet.Bottom;
                }
            }

            sheet = new Rect(item.Center.X - item.Width * 0.5 + offsetX, item.Center.Y - item.Height * 0.5 + offsetY, item.Width, item.Height);

            return new Point(offsetX, offsetY);
        }
        
		/// <summary>
		/// Snapshots the items in ZIndex order before the removal, then renumbers the survivors
		/// 1..n in their old order: orders 2, 5 and 9 with the 5 removed become 1 and 2. Of several
		/// items sharing a ZIndex, only the first enters the snapshot, so the others are not
		/// renumbered.
		/// </summary>
		internal void RemoveItem(WorkAreaViewItem item)
		{
			bool lockTaken = false;
			try
			{
				Monitor.Enter(lockObject = lockObject, ref lockTaken);

				SortedList<int, object> sortedList = new SortedList<int, object>();

				for (int i = 0; i < this.Items.Count; i++)
				{
					WorkAreaViewItem _item = (this.Items[i] as WorkAreaViewItem);
					if (_item != null)
					{
						Int32 order = Canvas.GetZIndex(Items[i] as UIElement);
                        if(!sortedList.ContainsKey(order))
						    sortedList.Add(order, this.Items[i]);
					}
				}

                // The removed item is deactivated before it leaves Items; if it was highest in the
                // snapshot, the next highest is activated further down.
                item.RiseOnSheetDeactive();

				this.Items.Remove(item);

				int count = 1;
				for (int i = 0; i < sortedList.Count; i++)
				{
					WorkAreaViewItem target = sortedList.Values[i] as WorkAreaViewItem;
					if (!target.Equals(item))
					{
                        target.zindex = count;
						Canvas.SetZIndex(target, count);
						count++;
					}
				}


				if (sortedList.Count > 0)
				{
					WorkAreaViewItem target = sortedList.Values[sortedList.Count - 1] as WorkAreaViewItem;

					if (target != null && item.Equals(target))
					{
                        if (sortedList.Count > 1)
                        { 
						    target = sortedList.Values[sortedList.Count - 2] as WorkAreaViewItem;
						    target.RiseSheetActive();
                        }
				    }
				}

				UIElement content = item.Content as UIElement;
				if (content != null)
				{
					content.Visibility = System.Windows.Visibility.Hidden;
				}

                sortedList.Clear();
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(lockObject);
				}
			}
		}

		/// <summary>
		/// Hides each item's content and then empties Items, which raises a Reset that finds
		/// nothing to place; the foreach cast requires every entry to be a WorkAreaViewItem.
		/// </summary>
		internal void ClearItem()
		{
			bool lockTaken = false;
			try
			{
				Monitor.Enter(lockObject = lockObject, ref lockTaken);

				foreach (WorkAreaViewItem item in this.Items)
				{
					UIElement content = item.Content as UIElement;
					if (content != null)
					{
						content.Visibility = System.Windows.Visibility.Hidden;
					}
				}

				this.Items.Clear();
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(lockObject);
				}
			}
		}


		/// <summary>
		/// Range-checks index under the lock and throws ArgumentOutOfRangeException outside
		/// 0..Count-1; an entry that is not a WorkAreaViewItem is returned as null.
		/// </summary>
		internal WorkAreaViewItem GetItem(int index)
		{
			WorkAreaViewItem item;

			bool lockTaken = false;
			try
			{
				Monitor.Enter(lockObject = lockObject, ref lockTaken);

				if (index < 0 || this.Items.Count <= index)
				{
					throw new ArgumentOutOfRangeException();
				}

				item = this.Items[index] as WorkAreaViewItem;

			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(lockObject);
				}
			}

			return item;
		}
		#endregion

		#region LocalZIndexChange

		/// <summary>
		/// Finds the highest ZIndex and its item (the first one on a tie) and raises that value to
		/// at least Items.Count. The former top item drops to maxOrder-1 and is deactivated, the
		/// item takes maxOrder, and items above its old order move down one. With A=1, B=2, C=3 and
		/// A activated, maxOrder is 3 and the result is A 3, B 1, C 2.
		/// </summary>
		private void LocalZIndexChange(object sender)
		{
			WorkAreaViewItem item = sender as WorkAreaViewItem;

			if (item == null)
			{
				return;
			}

			int maxOrder = -1;
			WorkAreaViewItem MaxItem = null;
			for (int i = 0; i < this.Items.Count; i++)
			{
				int order = Canvas.GetZIndex(this.Items[i] as UIElement);

				if (order > maxOrder)
				{
					maxOrder = order;
					MaxItem = this.Items[i] as WorkAreaViewItem;
				}
			}

			// Keeps the top order at least equal to the item count, so a newly added item at
			// ZIndex 0 still gets a distinct top value: with orders 1 and 2 plus a new item, the
			// new item gets 3.
			if (maxOrder < Items.Count)
			{
				maxOrder = Items.Count;
			}

			// “旧”order
			int order0 = Canvas.GetZIndex(item);

			for (int i = 0; i < Items.Count; i++)
			{
				WorkAreaViewItem target = Items[i] as WorkAreaViewItem;

				int order = Canvas.GetZIndex(target);

				if (target.Equals(MaxItem) && !target.Equals(item))
				{
                    // A former top item whose status is Topmost or Bottommost keeps its ZIndex but
                    // is still deactivated.
                    if (target.CurrentZIndexStatus == WorkAreaViewItem.ZIndexStatus.None)
                    {
					    target.zindex = maxOrder - 1;
					    Canvas.SetZIndex(target, maxOrder - 1);
                    }

					MaxItem.RiseOnSheetDeactive();
				}
				else if (target.Equals(item))
				{
                    if (item.CurrentZIndexStatus == WorkAreaViewItem.ZIndexStatus.Topmost)
                    {
                        // ResetZIndex also clears this item's own status, so the status is set
                        // back after the ZIndex write; Topmost takes maxOrder-1 and Bottommost
                        // takes 0.
                        ResetZIndex(WorkAreaViewItem.ZIndexStatus.Topmost);

                        target.zindex = maxOrder - 1;
                        Canvas.SetZIndex(target, maxOrder - 1);

                        // bugfix:45421
                        item.CurrentZIndexStatus = WorkAreaViewItem.ZIndexStatus.Topmost;
                    }
                    else if (item.CurrentZIndexStatus == WorkAreaViewItem.ZIndexStatus.Bottommost)
                    {
                        ResetZIndex(WorkAreaViewItem.ZIndexStatus.Bottommost);

                        target.zindex = 0;
                        Canvas.SetZIndex(target, 0);

                        // bugfix:45421
                        item.CurrentZIndexStatus = WorkAreaViewItem.ZIndexStatus.Bottommost;
                    }
                    else if (item.CurrentZIndexStatus == WorkAreaViewItem.ZIndexStatus.None)
                    {
                        target.zindex = maxOrder;
                        Canvas.SetZIndex(target, maxOrder);

                        // bugfix:45421
                        item.CurrentZIndexStatus = WorkAreaViewItem.ZIndexStatus.None;
                    }
					

					item.RiseSheetActive();
				}
				else if (order0 > 0 &&
					order0 < order &&
					1 < order)
				{
					// bugfix::41584
					target.zindex = order - 1;
					// Only items above the old order move down, and only when that order is
					// positive, so an item entering at ZIndex 0 shifts nobody; an item at 1 never
					// drops to 0.
					Canvas.SetZIndex(target, order - 1);
				}

                Logger.Debug("Order=" + Canvas.GetZIndex(target) + " " + target.IsZorderFix.ToString(), Logger.ClientMethodType.CONSTRUCTOR);
			}
		}

        /// <summary>
        /// Clears filterData from every item that has it, including the item being activated; the
        /// cast in the where clause requires every entry to be a WorkAreaViewItem.
        /// </summary>
        private void ResetZIndex(WorkAreaViewItem.ZIndexStatus filterData)
        {

            var filteredItems = from item in this.Items.Cast<object>()
                                where ((WorkAreaViewItem)item).CurrentZIndexStatus == filterData
                                select item;
            foreach (var _item in filteredItems)
            {
                WorkAreaViewItem target = _item as WorkAreaViewItem;
                if(target != null)
                    target.CurrentZIndexStatus = WorkAreaViewItem.ZIndexStatus.None;
            }
        }

		#endregion


		#region Alignment

		/// <summary>
		/// Both overloads build a new Alignment for this control from the rectangles and the DPI,
		/// then run Align; on any exception they log it and return an empty list. This one passes
		/// Align a color, and the other passes a sheet list.
		/// </summary>
		public List<WorkAreaViewItem> Alignment(System.Windows.Point dpi, List<Rect> displayRectList, List<Rect> alignmentRectList, System.Windows.Media.Color selectedColor, int minSheetWidth, int minSheetHeight)
		{
			Alignment alignment = new Alignment(this, minSheetWidth, minSheetHeight);
			alignment.SetWorkAreaSize(displayRectList, alignmentRectList);

			alignment.Dpi = dpi;

			List<WorkAreaViewItem> ret = new List<WorkAreaViewItem>();
			try
			{
				ret = alignment.Align(selectedColor);
			}
			catch (Exception ex)
			{
				Logger.Exception(ex, Logger.ClientMethodType.CONSTRUCTOR);
			}

			return ret;
		}

		public List<WorkAreaViewItem> Alignment(System.Windows.Point dpi, List<Rect> displayRectList, List<Rect> alignmentRectList, List<WorkAreaViewItem> alignmentSheetList,
			int minSheetWidth, int minSheetHeight)
		{
			Alignment alignment = new Alignment(this, minSheetWidth, minSheetHeight);
			alignment.SetWorkAreaSize(displayRectList, alignmentRectList);

			alignment.Dpi = dpi;

			List<WorkAreaViewItem> ret = new List<WorkAreaViewItem>();
			try
			{
				ret = alignment.Align(alignmentSheetList);
			}
			catch (Exception ex)
			{
				Logger.Exception(ex, Logger.ClientMethodType.CONSTRUCTOR);
			}

			return ret;
		}

		private Size GetWorkAreaSize()
		{
            Size workarea = new Size(this.ActualWidth, this.ActualHeight);
            return workarea;
		}
		#endregion
    }
}
