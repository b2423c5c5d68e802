using System.Windows;

namespace Sharp.TouchAndTray.WorkareaControls
{
    /// <summary>
    /// WorkAreaItem 에 Layout 를 제공해줌
    /// WorkAreaSheet[Empty Sheet] 위에 다양한 WorkAreaView 를 구성 할수 있게됨
    /// WorkAreaSheet[Empty Sheet]에 다양한 Template 를 가질수 있음
    /// </summary>
    public class ItemLayoutManager : WorkAreaViewItem
    {
        /// <summary>
        /// 레이아웃 포지션
        /// </summary>
        public enum LayoutPosition
        {
            None,
            Top,
            Right,
            Bottom,
            Left,
        }

        /// <summary>
        /// Fraction of the available size given to the panel's short side: 0.3 of 1000 wide gives a
        /// 300-wide Left or Right panel.
        /// </summary>
        double layoutOffset = 0.3;
        /// <summary>
        /// 해당하는 WorkAreaSheet 에 레벨아웃 설정 LayoutPosition.None 은 설정 안함
        /// </summary>
        /// <param name="targetSheet">WorkAreaSheet</param>
        /// <param name="maxSheetSize">최대 띄울수 있는 WorkAreaSheet 사이즈</param>
        /// <param name="fixLayoutPosition">고정 위치</param>
        public void SetLayout(WorkAreaViewItem targetSheet,Size maxSheetSize,LayoutPosition fixLayoutPosition )
        {
            switch(fixLayoutPosition)
            {
                case LayoutPosition.Top :
                    // Width, RenderWidth and Center are all set so the panel is fully placed by
                    // this call.
                    targetSheet.Width = targetSheet.RenderWidth =  maxSheetSize.Width;
                    targetSheet.Height = targetSheet.RenderHeight = maxSheetSize.Height * layoutOffset;
                    // Center is the panel midpoint in sheet coordinates, so it is half the panel
                    // size in from the edge it hugs.
                    targetSheet.Center = new Point(maxSheetSize.Width * 0.5 , targetSheet.Height * 0.5);
                    
                break;
                case LayoutPosition.Right :
                    targetSheet.Width = targetSheet.RenderWidth =  maxSheetSize.Width * layoutOffset;
                    targetSheet.Height = targetSheet.RenderHeight = maxSheetSize.Height;
                    // Right edge: with 1000 wide and a 300 panel, center x is 1000 - 150 = 850.
                    targetSheet.Center = new Point(maxSheetSize.Width - targetSheet.Width * 0.5 , targetSheet.Height * 0.5);
                break;
                case LayoutPosition.Bottom :
                    targetSheet.Width = targetSheet.RenderWidth =  maxSheetSize.Width;
                    targetSheet.Height = targetSheet.RenderHeight = maxSheetSize.Height * layoutOffset;
                    // Bottom edge: with 600 high and a 180 panel, center y is 600 - 90 = 510.
                    targetSheet.Center = new Point(maxSheetSize.Width * 0.5, maxSheetSize.Height - targetSheet.Height * 0.5);
                break;
                case LayoutPosition.Left :
                    targetSheet.Width = targetSheet.RenderWidth =  maxSheetSize.Width * layoutOffset;
                    targetSheet.Height = targetSheet.RenderHeight = maxSheetSize.Height ;
                    targetSheet.Center = new Point(targetSheet.Width * 0.5, targetSheet.Height*0.5);
                break;
                // None and any other value leave size and center unchanged.
                default:
                break;
            }
        }
    }

}
