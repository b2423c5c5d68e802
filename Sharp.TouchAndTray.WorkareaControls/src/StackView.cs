/*
 * Lays out StackViewItem tiles on a Canvas column by column: each column fills top to bottom, and
 * a new one starts after MaxRow tiles. MaxRow comes from the control's height and the row pitch,
 * which includes the thumbnail only while thumbnails are visible. AddItem, RemoveItem and the
 * ThumbnailVisibility setter each re-run DrawAll, which recomputes every position. Mouse and
 * stylus presses on any tile surface as one OnContentClick event with the tile as sender.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Sharp.TouchAndTray.WorkareaControls
{
    class StackView : ItemsControl
    {
        /// <summary>
        /// Defaults to Visible, the zero Visibility value, so the row pitch initially includes the
        /// thumbnail.
        /// </summary>
        private Visibility thumbnailVisibility;

        /// <summary>
        /// The empty delegate lets the item handlers raise it without a null check when nothing is
        /// subscribed.
        /// </summary>
        public event EventHandler OnContentClick = delegate { };

        /// <summary>
        /// These sizes are copied into each tile in AddItem, so later changes do not affect tiles
        /// already added.
        /// </summary>
        public double ContentWidth { get; set; }

        public double ThumbHeight { get; set; }

        public double TitleHeight { get; set; }

        public double TitleFontSize { get; set; }

        /// <summary>
        /// 左上のマージン
        /// </summary>
        public Thickness ContentMargin { get; set; }

        /// <summary>
        /// １行または1列に並べるアイテムの数
        /// </summary>
        private int MaxItemsOnShortSide { get; set; }

        /// <summary>
        /// 現在の大きさに対しての最大行数
        /// </summary>
        public int MaxRow
        {
            // When the control is not taller than wide, rows = (Height, else ActualHeight, plus
            // the top margin) / row pitch, truncated; adding the margin once lets the last row
            // omit its trailing gap. E.g. 400 high: (400 + 10) / 144 = 2 with thumbnails, (400 +
            // 10) / 36 = 11 without.
            get
            {
                if (ActualWidth >= ActualHeight)
                {
                    double height = this.Height;
                    if (Double.IsNaN(Height))
                    {
                        height = ActualHeight;
                    }
                    return (int)((height + ContentMargin.Top) / GetItemAreaHeight());
                }
                else
                {
                    return MaxItemsOnShortSide;
                }
            }
        }

        /// <summary>
        /// 現在の大きさに対しての最大列数
        /// </summary>
        public int MaxColumn
        {
            // Mirrors MaxRow: only a taller-than-wide control derives columns from its width, e.g.
            // (300 + 22) / 144 = 2 with thumbnails; otherwise the result is MaxItemsOnShortSide.
            get
            {
                if (ActualWidth < ActualHeight)
                {
                    double width = this.Width;
                    if (Double.IsNaN(Width))
                    {
                        width = ActualWidth;
                    }
                    return (int)((width + ContentMargin.Left) / GetItemAreaHeight());//itemHeightを流用する
                }
                else
                {
                    return MaxItemsOnShortSide;
                }
            }
        }

        /// <summary>
        /// 現在の大きさに対しての最大表示個数（行数x列数）
        /// </summary>
        public int MaxCount
        {
            // DrawAll does not read this; tiles beyond it still get further columns.
            get
            {
                return MaxRow * MaxColumn;
            }
        }

        /// <summary>
        /// サムネイルの表示/非表示
        /// </summary>
        public Visibility ThumbnailVisibility
        {
            get { return thumbnailVisibility; }
            // Unchanged values skip the relayout; a change alters the row pitch, and with it
            // MaxRow and every tile position.
            set
            {
                if (thumbnailVisibility == value)
                {
                    return;
                }
                thumbnailVisibility = value;
                DrawAll();
            }
        }

        public StackView()
            : base()
        {
            MaxItemsOnShortSide = 11;
            ContentWidth = 108.0;
            ThumbHeight = 108.0;
            TitleHeight = 26.0;
            TitleFontSize = 10.0;
            ContentMargin = new Thickness(22.0, 10.0, 0.0, 0.0);

            // A Canvas host means tiles are placed by the Canvas.Left and Canvas.Top values that
            // DrawAll sets.
            var fef = new FrameworkElementFactory(typeof(Canvas));
            fef.SetValue(Canvas.IsItemsHostProperty, true);
            ItemsPanel = new ItemsPanelTemplate
            {
                VisualTree = fef
            };

            // DrawAll's Canvas.SetLeft and SetTop are local values, which take precedence over
            // these style bindings for Top and Left.
            var style = new Style(typeof(StackViewItem));

            var ptSetter = new Setter
            {
                Property = Canvas.TopProperty,
                Value = new Binding("TOP")
            };
            var plSetter = new Setter
            {
                Property = Canvas.LeftProperty,
                Value = new Binding("Left")
            };
            var phSetter = new Setter
            {
                Property = FrameworkElement.HeightProperty,
                Value = new Binding("Height")
            };
            var pwSetter = new Setter
            {
                Property = FrameworkElement.WidthProperty,
                Value = new Binding("Width")
            };
            style.Setters.Add(ptSetter);
            style.Setters.Add(plSetter);
            style.Setters.Add(phSetter);
            style.Setters.Add(pwSetter);

            ItemContainerStyle = style;
        }

        public StackViewItem this[int index]
        {
            get
            {
                return Items[index] as StackViewItem;
            }
        }

        /// <summary>
        /// アイテムを追加する
        /// </summary>
        /// <param name="stackViewItem"></param>
        public void AddItem(StackViewItem stackViewItem)
        {
            stackViewItem.BorderTitle.Height = TitleHeight;

            stackViewItem.tbkTitle.Width = ContentWidth;
            stackViewItem.tbkTitle.FontSize = TitleFontSize;

            stackViewItem.imgThumb.Height = ThumbHeight;
            stackViewItem.imgThumb.Width = ContentWidth;

            // RemoveItem detaches these same handlers, so a removed tile stops raising
            // OnContentClick.
            stackViewItem.StylusDown += Item_StylusDown;
            stackViewItem.MouseLeftButtonDown += Item_MouseLeftButtonDown;
            Items.Add(stackViewItem);
            DrawAll();
        }

        /// <summary>
        /// アイテムを削除する
        /// </summary>
        /// <param name="stackViewItem"></param>
        public void RemoveItem(StackViewItem stackViewItem)
        {
            // Matches by reference; an absent item leaves everything unchanged, without a
            // relayout.
            foreach (var item in Items)
            {
                if (item == stackViewItem)
                {
                    stackViewItem.StylusDown -= Item_StylusDown;
                    stackViewItem.MouseLeftButtonDown -= Item_MouseLeftButtonDown;
                    Items.Remove(item);
                    DrawAll();
                    // Leaving the loop at once is required: Items was just modified, so continuing
                    // the foreach would fail on its enumerator.
                    break;
                }
            }
        }

        /// <summary>
        /// 各アイテムを列方向に並べて描画する
        /// </summary>
        private void DrawAll()
        {
            // Column-major: tile i goes to column i / MaxRow and row i % MaxRow. With thumbnails
            // and MaxRow 2, tile 3 gets Left = 1 × (108 + 2 + 22) = 132 and Top = 1 × 144 = 144.
            for (int i = 0; i < Items.Count; i++)
            {
                var item = this[i];
                item.imgThumb.Visibility = ThumbnailVisibility;
                Canvas.SetLeft(item, ((i / MaxRow) * (ContentWidth + 2.0 + ContentMargin.Left)));
                Canvas.SetTop(item, (i % MaxRow) * GetItemAreaHeight());
            }
        }

        /// <summary>
        /// 描画領域の高さを取得（パディング込みの高さ）
        /// </summary>
        /// <returns></returns>
        private double GetItemAreaHeight()
        {
            // Tile height plus top margin. With the defaults this is 108 + 26 + 10 = 144 with
            // thumbnails and 26 + 10 = 36 without.
            if (ThumbnailVisibility == Visibility.Visible)
            {
                return ThumbHeight + TitleHeight + ContentMargin.Top;
            }
            else
            {
                return TitleHeight + ContentMargin.Top;
            }
        }

        /// <summary>
        /// 描画したアイテムがマウスで選択されたときの処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Item_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Touch and stylus input also raise promoted mouse events that carry a StylusDevice;
            // skipping them keeps one tap from firing OnContentClick twice alongside
            // Item_StylusDown.
            if (e.StylusDevice == null)
            {
                OnContentClick(sender, new EventArgs());
            }
        }

        /// <summary>
        /// 描画したアイテムがタッチで選択されたときの処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Item_StylusDown(object sender, StylusDownEventArgs e)
        {
            if (e.StylusDevice != null)
            {
                OnContentClick(sender, new EventArgs());
            }
        }
    }
}
