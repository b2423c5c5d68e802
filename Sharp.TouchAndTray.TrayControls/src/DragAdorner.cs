/*
 * Draws a translucent snapshot of a UserControl above its owner while dragging, with a rotated
 * count badge when two or more items move. The constructor builds a single Rectangle child.
 * Setting LeftOffset or TopOffset recentres that child on the pointer and asks the adorner layer
 * to redraw, and GetDesiredTransform applies the stored offsets as a translation.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Sharp.TouchAndTray.TrayControls {
	//! ドラッグ時の装飾用Adorner
	internal class DragAdorner : Adorner {
		private UIElement child;												//ドラッグ時のレンダー
		private double centerX;                                                 // ドラッグ時の中心(X)
		private double centerY;													// ドラッグ時の中心(Y)
		private double leftOffset;												//左方向へのオフセット
		private double topOffset;												//上方向へのオフセット

		//! コンストラクタ
		public DragAdorner(UIElement owner, UIElement adornElement, double opacity, int count, int angle = 0)
			: base(owner) {			
			UserControl us = adornElement as UserControl;

			// Any adornElement that is not a UserControl throws here, because its ActualWidth and
			// ActualHeight size the preview.
			if(us == null) {
				throw new System.NullReferenceException();
			}

			double width = us.ActualWidth;
			double height = us.ActualHeight;
			Rectangle rect = new Rectangle() { Width = width, Height = height };

			this.centerX = width * 0.5;
			this.centerY = height * 0.5;

			//header追加時不透明なDesignItemが重なるのを回避するためのレンダラ
			Grid hide_grid = new Grid(){ Width=width, Height=height};
			hide_grid.Background = new VisualBrush(adornElement){ Opacity=opacity, Stretch = Stretch.None};

			//カウンタ表示
			if(count >= 2) {				
				Border border = new Border() { BorderBrush=Brushes.White,
					BorderThickness = new Thickness(2.0),
					HorizontalAlignment = HorizontalAlignment.Center,
					VerticalAlignment = VerticalAlignment.Center,
					RenderTransform = new RotateTransform(angle),
					RenderTransformOrigin = new Point(0.5,0.5) };

				TextBlock textBlock = new TextBlock() { Text = count.ToString(),
					TextAlignment = TextAlignment.Center,
					HorizontalAlignment = HorizontalAlignment.Center,
					VerticalAlignment = VerticalAlignment.Center,
					Background = Brushes.Blue,
					Foreground = Brushes.White,
					FontSize = 18.0,
					FontWeight = FontWeights.UltraBold	};
				border.Child = textBlock;
				//hide_gridへ追加
				hide_grid.Children.Add(border);
			}

			// The rectangle is painted from the grid rather than containing it, so the adorner
			// keeps exactly one visual child.
			rect.Fill = new VisualBrush(hide_grid) { Stretch = Stretch.None };
			//ドラッグ表示Adonerの子要素
			this.child = rect;
		}

		//! ドラッグ開始位置
		public double LeftOffset {
			get {
				return this.leftOffset;
			}
			set {
				// Subtracting half the width centres the preview on the given point: with width
				// 100 and value 250, the stored offset is 200, so the preview spans 200 to 300.
				this.leftOffset = value - this.centerX;
				this.UpdatePosition();
			}
		}

		//! ドラッグ開始位置
		public double TopOffset {
			get {
				return this.topOffset;
			}
			set {
				this.topOffset = value - this.centerY;
				this.UpdatePosition();
			}
		}

		//! 子要素を1つのみに限定
		protected override int VisualChildrenCount {
			get {
				return 1;
			}
		}

		//! 望ましい変換情報
		public override GeneralTransform GetDesiredTransform(GeneralTransform transform) {
			GeneralTransformGroup result = new GeneralTransformGroup();
			result.Children.Add(base.GetDesiredTransform(transform));
			// The translation is appended after the base transform, so the offset moves the
			// preview relative to the adorned element.
			result.Children.Add(new TranslateTransform(this.leftOffset, this.TopOffset));
			return result;
		}

		//! 指定された位置の子要素(今回はchildのみ)の呼び出し
		protected override Visual GetVisualChild(int index) {
			return this.child;
		}

		//! 指定されたサイズに対する子要素の望ましいサイズを返す
		protected override Size MeasureOverride(Size finalSize) {
			this.child.Measure(finalSize);
			return this.child.DesiredSize;
		}

		//! 配置している子要素の位置を調整して実際に使用するサイズを返す
		protected override Size ArrangeOverride(Size finalSize) {
			// The child is placed at the origin at its measured size; movement comes only from the
			// desired transform.
			this.child.Arrange(new Rect(this.child.DesiredSize)); //子要素の配置
			return finalSize;
		}

		//! UI要素の配置を更新する
		private void UpdatePosition() {
			AdornerLayer adornerLayer = this.Parent as AdornerLayer;
			// Before the adorner joins a layer there is nothing to refresh, so setting an offset
			// only stores it.
			if(adornerLayer != null) {
				adornerLayer.Update(this.AdornedElement);
			}
		}
	}
}
