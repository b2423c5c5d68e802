/*
 * Arranges the sheet items of a ScatterView into a grid on each display. It picks the sheets whose
 * center lies on a display, either those of one color marker or those in a given list. It derives
 * a column/row count from their number and shrinks that grid until every placed sheet stays above
 * the minimum size. It then scales, centers and unrotates each sheet in its cell. Cell sizes and
 * positions come from fixed tables in 1920x1200 units, one for landscape displays and one for
 * portrait, multiplied per axis by WorkAreaView.DisplayRatio. SetWorkAreaSize must be called
 * before either public Align overload, with two lists of equal length, where entry i of the
 * alignment list offsets the results for display i.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Sharp.TouchAndTray.General;
using Sharp.TouchAndTray.WorkareaControls.Sheets;
using System.Windows.Media;

namespace Sharp.TouchAndTray.WorkareaControls
{
    /// <summary>
    /// シート整頓制御クラス
    /// </summary>
    internal class Alignment
    {
        /// <summary>
        /// 最大作成可能数
        /// </summary>
        private const int MAX_SHEET_COUNT = 12;
        /// <summary>
        /// Per-display cap on aligned sheets for portrait displays, applied in DivideSheetListDisp;
        /// with 6 sheets CalcuMatrix gives a 3x2 matrix, which is looked up as the portrait entry
        /// with 2 columns and 3 rows.
        /// </summary>
        private const int MAX_SHEET_COUNT_FOR_PORTRAIT = 6;

        public System.Windows.Point Dpi { get; set; }
	
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="scatterView">ScatterView</param>
        /// <param name="minSheetWidth">シート描画の最小幅(収まらない場合はErrorとする)</param>
        /// <param name="minSheetHeight">シート描画の最小高さ(収まらない場合はErrorとする)</param>
        public Alignment(ScatterView scatterView, int minSheetWidth, int minSheetHeight)
        {
			// Landscape tables: each entry gives columns, rows, cell width and height, then the
			// left and top of every cell in row-major order; e.g. in the 2x2 entry cell 3 starts
			// at (1071, 510). The six column/row pairs are exactly the matrices CalcuMatrix yields
			// for 1 to 12 sheets, and also every step the shrink loop in Align can pass through.
			_paternData = new List<AlignmentPaternData>()
			{ 
                // 1 x 1
                // 1920x1200枠
                // シートのサイズは(DrawArea/1920)を掛けなくてはならない
                // Left リストの順番はシートの順番と一致していなくてはならない
                new AlignmentPaternData(1, 1, 1634, 900,
                    new List<double>() { 218 }, new List<double>(){40}),

                // 2 x 1
                // 1920x1200枠
				new AlignmentPaternData(2, 1,  783, 900,
                    new List<double>() { 218, 1071 }, new List<double>() { 40, 40 }),

                // 2 x 2
                // 1920x1200枠
				new AlignmentPaternData(2, 2, 783, 430,
                    new List<double>() { 218, 1071, 218, 1071 }, new List<double>() { 40, 40, 510, 510 }),

                // 3 x 2
                // 1920x1200枠
				new AlignmentPaternData(3, 2, 500, 430,
                    new List<double>() { 218, 785, 1352, 218, 785, 1352 }, new List<double>() { 40, 40, 40, 510, 510, 510 }),

                // 3 x 3
                // 1920x1200枠
                new AlignmentPaternData(3, 3, 500, 274,
                    new List<double>() { 218, 785, 1352, 218, 785, 1352, 218, 785, 1352 }, new List<double>() { 40, 40, 40, 353, 353, 353, 666, 666, 666 }),

                // 4 x 3
                // 1920x1200枠
                new AlignmentPaternData(4, 3, 359, 274,
                    new List<double>() { 218, 643, 1068, 1493, 218, 643, 1068, 1493, 218, 643, 1068, 1493 }, new List<double>() {  40, 40, 40, 40, 353, 353, 353, 353,  666, 666, 666, 666 }),
			};
            // Portrait tables are generated by Create with a left margin of 80, a top margin of 68
            // and gaps of 24 or 25 between cells. Lookups read their ColumnNumber and RowNumber
            // swapped against the matrix, so a matrix 2 wide and 1 high uses the 1-column, 2-row
            // entry and its cells stack vertically.
            _portraitPaternData = new List<AlignmentPaternData>()
			{
				AlignmentPaternData.Create(1, 1, 920, 1712, 80, 68, 24, 24),
				AlignmentPaternData.Create(1, 2, 920, 844, 80, 68, 24, 24),
				AlignmentPaternData.Create(2, 2, 448, 844, 80, 68, 24, 24),
				AlignmentPaternData.Create(2, 3, 448, 554, 80, 68, 24, 25),
				AlignmentPaternData.Create(3, 3, 290, 554, 80, 68, 25, 25),
				AlignmentPaternData.Create(3, 4, 290, 410, 80, 68, 25, 24),
			};

            this.scatterView = scatterView;
            // A sheet fails the minimum only when both its fitted width and its fitted height fall
            // below these values.
            this.minSheetWidth = minSheetWidth;
            this.minSheetHeight = minSheetHeight;
        }

        /// <summary>
        /// パターンデータ定義
        /// </summary>
        class AlignmentPaternData
        {
            // column
            public int ColumnNumber;
            // row
            public int RowNumber;
            // シートのサイズ
            public double FrameWidth;
            public double FrameHeight;

            // シート左位置座標
            public List<double> WidthStartPositions;
            /// <summary>
            /// One entry per cell in row-major order; CalucCenter reads entry i for the sheet at
            /// index i of the sorted list.
            /// </summary>
            public List<double> HeightStartPositions;

			public AlignmentPaternData(int column, int row, double width, double height,
				List<double> widthStartPositions, List<double> heightStartPositions)
			{
				ColumnNumber = column;
				RowNumber = row;
				FrameWidth = width;
				FrameHeight = height;
				WidthStartPositions = widthStartPositions;
				HeightStartPositions = heightStartPositions;
			}

			/// <summary>
			/// 指定テーブル形式からAlignmentPaternDataを作成する                
			/// </summary>
			/// <param name="columnCount">列の数</param>
			/// <param name="rowCount">行の数</param>
			/// <param name="width">シート幅。Unit = 1920x1200</param>
			/// <param name="height">シート高さ。Unit = 1920x1200</param>
			/// <param name="cellOffsetHor">セルのスペース横。シートの間隔。Unit = 1920x1200</param>
			public static AlignmentPaternData Create(int columnCount, int rowCount, double width, double height,
				double leftOffset, double topOffset, double cellOffsetHor, double cellOffsetVer)
			{
				// Builds row-major start positions: for row i and column j, left = leftOffset +
				// j*(width + cellOffsetHor) and top = topOffset + i*(height + cellOffsetVer). For
				// Create(2, 2, 448, 844, 80, 68, 24, 24) the lefts are 80, 552, 80, 552 and the
				// tops are 68, 68, 936, 936.
				var widthStartPositions = new List<double>();
				var heightStartPositions = new List<double>();
				for (var i = 0; i < rowCount; ++i)
				{
					for (var j = 0; j < columnCount; ++j)
					{
						widthStartPositions.Add(leftOffset + cellOffsetHor * j + width * j);
						heightStartPositions.Add(topOffset + cellOffsetVer * i + height * i);
					}
				}

				return new AlignmentPaternData(columnCount, rowCount, width, height, widthStartPositions, heightStartPositions);
			}
        }

		/// <summary>
		/// Both tables are built once in the constructor and only read afterwards, by getFrameSize
		/// and CalucCenter.
		/// </summary>
		private readonly List<AlignmentPaternData> _paternData;
		private readonly List<AlignmentPaternData> _portraitPaternData; 

        /// <summary>
        /// 整頓
        /// </summary>
        /// <param name="dispRect">ディスプレイのサイズ</param>
        private void Align(Rect dispRect, Rect alignRect, List<WorkAreaViewItem> itemList)
        {

            // Sorting happens in place, so the caller's list is reordered too, with the front-most
            // sheet first. That order decides which sheet gets which cell and, when the grid
            // shrinks, which sheets are left out.
            itemList = SortListByZOrder(itemList);

            SetActive(itemList);
            // 行列の長さを計算
            Size matrix = CalcuMatrix(itemList.Count);

            // Starting grid: e.g. 5 sheets give 3 columns by 2 rows.
            int widthNumber = (int)matrix.Width;
            int heightNumber = (int)matrix.Height;

            Size frameSize;
            // Shrink loop: the current grid is tried first. If any of its first
            // widthNumber*heightNumber sheets would fall below the minimum in both directions, a
            // column is removed when there are more columns than rows, otherwise a row. From 4x3
            // the steps are 3x3, 3x2, 2x2, 2x1 and 1x1; if 1x1 also fails, the row count reaches 0
            // and the loop ends.
            do
            {
                // 該当する枠サイズを取得
                frameSize = getFrameSize(dispRect, widthNumber, heightNumber);

                if (checkUnderMinSize(itemList, frameSize, widthNumber * heightNumber)) break;

                //大小が逆だったら入れ替え
                if (widthNumber > heightNumber) widthNumber--;
                else heightNumber--;

            } while (widthNumber >= 1 && heightNumber >= 1);

            // Zero means even a single full cell was too small, so no sheet on this display is
            // scaled or repositioned; the sort and SetActive have already run.
            if (widthNumber == 0 || heightNumber == 0)
            {
                Logger.Debug("Align no scale down", Logger.ClientMethodType.DISPLAY);
                return;
            }

            Logger.Debug("Align frame widthNum = " + widthNumber + " heightNum = " + heightNumber, Logger.ClientMethodType.DISPLAY);

            // With a shrunken grid only one cell's worth of sheets per cell is placed; e.g. 12
            // sheets shrunk to 3x3 place 9, and the remaining 3 keep their current size and
            // position.
            int maxSheetInFrame = widthNumber * heightNumber;
            int sheetNum = maxSheetInFrame > itemList.Count ? itemList.Count : maxSheetInFrame;
            for (int i = 0; i < sheetNum; i++)
            {
                // シートサイズを取得
                Size originalSheetSize = new Size(itemList[i].DrawingSize.Width, itemList[i].DrawingSize.Height);
                // シートのサイズを算出
                Size resizedSize = CalucSheetSize(originalSheetSize, frameSize);
                // Receives the size the sheet will actually occupy: the full cell for a Browser,
                // the fitted drawing size otherwise. On landscape displays CalucCenter offsets the
                // center by half of it.
                Size targetSheetSize = new Size();
                // Same test that checkUnderMinSize already passed for these sheets in the chosen
                // grid; if it is ever hit, the exception leaves the earlier sheets of this call
                // already rearranged.
                if (resizedSize.Width < minSheetWidth && resizedSize.Height < minSheetHeight)
                {
                    Logger.Debug("Align minsize error", Logger.ClientMethodType.DISPLAY);
                    Logger.Debug("resizedSize.Width = " + resizedSize.Width, Logger.ClientMethodType.DISPLAY);
                    Logger.Debug("resizedSize.Height = " + resizedSize.Height, Logger.ClientMethodType.DISPLAY);
                    throw new Exception("Align minsize error");
                }

                // Browser content is resized to fill the whole cell rather than scaled, so its
                // shape follows the cell's aspect ratio.
                if (itemList[i].Content is Browser)
                {
                    itemList[i].RenderWidth = frameSize.Width;
                    itemList[i].RenderHeight = frameSize.Height;
                    itemList[i].Width = frameSize.Width;
                    itemList[i].Height = frameSize.Height;
                    targetSheetSize.Width = frameSize.Width;
                    targetSheetSize.Height = frameSize.Height;
                }
                else
                {
                    // シート表示倍率を算出
                    var ratio = CalucSheetRatio(itemList[i], originalSheetSize, frameSize);

                    // 拡大率を設定
                    itemList[i].SetScaleStart(ratio, WorkAreaViewItem.BasePos.TopLeft);
                    // スケールの設定を強制の解除
                    itemList[i].SetScaleEnd(false);

                    // シートサイズとタッチアイテムサイズは同じ.
                    targetSheetSize.Width = originalSheetSize.Width * ratio;
                    targetSheetSize.Height = originalSheetSize.Height * ratio;
                }

                // 中心座標を求める
                Point center = CalucCenter(i, widthNumber, heightNumber, targetSheetSize, dispRect);

                // 複数画面を考慮
                center.X += alignRect.X;
                center.Y += alignRect.Y;

                // Center is computed relative to the display and then shifted by alignRect's
                // origin, so alignRect, not dispRect, decides where in the work area the grid
                // lands.
                itemList[i].Center = center;
                // 回転角を初期化
                itemList[i].Orientation = 0.0d;

				// LayoutInfo is refreshed last, after scale, center and orientation have all
				// changed.
				itemList[i].LayoutInfo = itemList[i].GetLayout();
            }
        }

        /// <summary>
        /// 整列
        /// </summary>
        public List<WorkAreaViewItem> Align(Color selectedColor)
        {
            // Both lists come from SetWorkAreaSize; without them, or with different lengths, there
            // is no pairing of a display with its offset.
            if (displayRectList == null || alignmentRectList == null)
            {
                throw new Exception("not called SetWorkAreaSize()");
            }
            if (displayRectList.Count != alignmentRectList.Count)
            {
                throw new Exception("RectList is diff!");
            }

            // ディスプレイバーの高さを合わせる為
            double dispHeight = 0.0;
            double dispWidth = 0.0;
            // Bounding rect from the origin to the largest right and bottom edges; e.g. displays
            // (0,0,1920,1080) and (1920,0,1920,1200) give (0,0,3840,1200). It bounds the clamp
            // applied to off-screen sheet centers.
            for (int i = 0; i < displayRectList.Count; i++)
            {
                if (dispHeight < displayRectList[i].Bottom)
                {
                    var tmp = displayRectList[i];
                    dispHeight = tmp.Bottom;
                }
                if (dispWidth < displayRectList[i].Right)
                {
                    dispWidth = displayRectList[i].Right;
                }
            }
            var dispMaxRect = new Rect(0, 0, dispWidth, dispHeight);

            // 生成したシートリスト
            var sheetList = new List<WorkAreaViewItem>(0);

            // Displays are handled in list order, and through IsOnEarlierDisplay that order also
            // decides which display claims a sheet whose center lies on a shared edge. A display
            // with no matching sheets adds nothing to the result.
            for (int i = 0; i < displayRectList.Count; i++)
            {
                // ディスプレイの四角形領域に存在するシートを配置する
                var sheets = CreateAlignmentSheetList(displayRectList[i], dispMaxRect, selectedColor);
                if (sheets.Count == 0)
                {
                    continue;
                }

                Align(displayRectList[i], alignmentRectList[i], sheets);

                sheetList.AddRange(sheets);
            }
            // Returns every sheet handed to the private Align, including those it left unplaced
            // because the grid shrank or no grid fitted.
            return sheetList;
        }

        /// <summary>
        /// 整列(指定シートのみ)
        /// </summary>
        /// <param name="alignmentSheetList">整列対象のシートリスト</param>
        public List<WorkAreaViewItem> Align(List<WorkAreaViewItem> alignmentSheetList)
        {
            if (displayRectList == null || alignmentRectList == null)
            {
                throw new Exception("not called SetWorkAreaSize()");
            }
            if (displayRectList.Count != alignmentRectList.Count)
            {
                throw new Exception("RectList is diff!");
            }

            // 全ディスプレイを含む領域を求める
            double maxBottom = 0.0;
            double maxRight = 0.0;
            foreach (var rect in displayRectList)
            {
                if (maxBottom < rect.Bottom)
                {
                    maxBottom = rect.Bottom;
                }
                if (maxRight < rect.Right)
                {
                    maxRight = rect.Right;
                }
            }
            var maxRect = new Rect(0, 0, maxRight, maxBottom);

            // 整列したシートリスト
            var alignedList = new List<WorkAreaViewItem>(0);

            // Same per-display pass as Align(Color), except the candidates are the given list
            // rather than the sheets of one color; list entries that are not in the ScatterView or
            // lack CanAlignment are ignored.
            for (int index = 0; index < displayRectList.Count; index++)
            {
                // ディスプレイ内に存在する指定シートのみ配置する
                var displaySheets = DivideSheetListDisp(displayRectList[index], maxRect, alignmentSheetList);
                if (displaySheets.Count == 0)
                {
                    continue;
                }

                Align(displayRectList[index], alignmentRectList[index], displaySheets);

                alignedList.AddRange(displaySheets);
            }
            return alignedList;
        }

        /// <summary>
        /// リスト要素を前に
        /// </summary>
        private void SetActive(List<WorkAreaViewItem> sheetList)
        {
            // Calls ZIndexChange from the last item to the first, so the first item of the sorted
            // list receives the final call.
            for (int i = sheetList.Count - 1; i >= 0; i--)
            {
                scatterView.ZIndexChange(sheetList[i]);
            }
        }

        // 描画リストの中に最小領域よりも下回るものがあるかどうか
        private bool checkUnderMinSize(List<WorkAreaViewItem> sheetList, Size targetFrameSize, int frameNum)
        {
            // Returns true as soon as the index reaches frameNum, because sheets beyond the grid's
            // capacity are not placed and need not fit. Returns false at the first placed sheet
            // whose fitted size is below the minimum in both width and height; a sheet below only
            // one of the two minimums still passes.
            for (int i = 0; i < sheetList.Count; i++)
            {
                if (i >= frameNum)
                {
                    return true;
                }

                // シートサイズを取得
                Size originalSheetSize = new Size(sheetList[i].DrawingSize.Width, sheetList[i].DrawingSize.Height);
                // シートのサイズを算出
                Size resizedSize = CalucSheetSize(originalSheetSize, targetFrameSize);

                if (resizedSize.Width < minSheetWidth && resizedSize.Height < minSheetHeight)
                {
                    Logger.Debug("Align minsize error", Logger.ClientMethodType.DISPLAY);
                    Logger.Debug("resizedSize.Width = " + resizedSize.Width, Logger.ClientMethodType.DISPLAY);
                    Logger.Debug("resizedSize.Height = " + resizedSize.Height, Logger.ClientMethodType.DISPLAY);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// シートが全画面に収まるための倍率割合を算出
        /// </summary>
        private double CalucSheetRatio(WorkAreaViewItem sheet, Size drawingSize, Size frameSize)
        {
            // The ratio is taken from the rounded fitted width, e.g. a width of 2000 fitted to 500
            // gives 0.25; Align hands it to SetScaleStart.
            var sheetSize = CalucSheetSize(drawingSize, frameSize);

            double ratio = sheetSize.Width / drawingSize.Width;

            return ratio;
        }

        /// <summary>
        /// シートが全画面に収まるサイズを算出
        /// -数学的な計算-
        /// プレビュー枠のアスペクト比とシートのアスペクト比を見比べ、
        /// シートのアスペクト比が小さいうち（シートのほうが横長なら）横（width）基準、
        /// シートのアスペクト比が大きいうち（シートのほうが縦長なら）縦（height）基準で計算。
        /// </summary>
        private Size CalucSheetSize(Size orgSize, Size frameSize)
        {
            // Divides by whichever overflow factor, width or height, is larger, so the result fits
            // the frame on both axes and keeps the aspect ratio. E.g. 2000x1000 in a 500x430 frame
            // gives factors 4 and about 2.33, hence 500x250. A factor below 1 enlarges the sheet:
            // 100x50 in the same frame becomes 500x250. Results are rounded to whole units.
            double sheetInc = (double)orgSize.Width / frameSize.Width;
            double targetInc = (double)orgSize.Height / frameSize.Height;

            double ratio = Math.Max(sheetInc, targetInc);
            return new Size()
            {
                Width = (int)Math.Round(orgSize.Width / ratio),
                Height = (int)Math.Round(orgSize.Height / ratio)
            };
        }

		/// <summary>
		/// 配置先の計算で計算した配置位置を使用して描画する為、
		/// ZオーダーでソートされたシートリストからZの小さいものから描画する
		/// </summary>
		private List<WorkAreaViewItem> SortListByZOrder(List<WorkAreaViewItem> list)
		{
			// The comparison b minus a sorts by descending ZIndex, so the front-most sheet comes
			// first and is given cell 0.
			list.Sort((a, b) => b.ZIndex - a.ZIndex);

			return list;
		}

		/// <summary>
		/// 枠サイズを取得
		/// </summary>
		private Size getFrameSize(Rect dispRect, int widthNum, int heightNum)
		{
			AlignmentPaternData paramData = null;
			// A display counts as landscape only when it is strictly wider than tall, so a square
			// display uses the portrait table. In that table columns and rows are swapped, so the
			// matrix's column count, which is the larger one, becomes the number of rows.
			if (dispRect.Width > dispRect.Height)
			{
				paramData = _paternData.Find(i => i.ColumnNumber == widthNum && i.RowNumber == heightNum);
			}
			else
			{
				// 縦長
				paramData = _portraitPaternData.Find(i => i.ColumnNumber == heightNum && i.RowNumber == widthNum);
			}
			
            // Table units are scaled by DisplayRatio separately per axis; with a ratio of 1 on
            // both axes the 2x2 landscape cell stays 783x430.
            Point dispRatio = WorkAreaView.DisplayRatio;
            double displayHorRatio = dispRatio.X;
            double displayVerRatio = dispRatio.Y;
            // X方向のサイズを算出
            var calucWidth = paramData.FrameWidth * displayHorRatio;
            // Y方向のサイズを算出
            var calucHeight = paramData.FrameHeight * displayVerRatio;

            return new Size(calucWidth, calucHeight);
        }

        /// <summary>
        /// シートリスト作成(ディスプレイ内のシートのみ)
        /// ディスプレイの幅で指定されたディスプレイ内に存在するシートを作成
        /// </summary>
        private List<WorkAreaViewItem> CreateAlignmentSheetList(Rect dispRect, Rect maxRect, Color selectedColor)
        {
            // 戻り値
            var sheetList = new List<WorkAreaViewItem>(0);

            // 全シートから指定色と一致している物を取り出す
            int count = scatterView.Items.Count;
            // The first pass keeps sheets with the selected ColorMaker that allow alignment.
            // DivideSheetListDisp then rescans the ScatterView and keeps only those on this
            // display, so the result follows ScatterView order, not the order of this list.
            for (int i = 0; i < count; i++)
            {
                WorkAreaViewItem wsvi = scatterView.GetItem(i);

				SheetBase sheet = wsvi.Content as SheetBase;
                if (sheet == null)
                    continue;
				if (sheet.ColorMaker != selectedColor)
					continue;
				if (!wsvi.CanAlignment)
					continue;
				sheetList.Add(wsvi);
            }

		    sheetList = DivideSheetListDisp(dispRect, maxRect, sheetList);

			return sheetList;
		}

		/// <summary>
		/// Picks, in ScatterView order, the sheets from alignmentSheetList whose center belongs to
		/// dispRect, up to 12 on a landscape display or 6 on a portrait one; further sheets on that
		/// display are left out of the alignment.
		/// </summary>
		private List<WorkAreaViewItem> DivideSheetListDisp(Rect dispRect, Rect maxRect, List<WorkAreaViewItem> alignmentSheetList)
		{
			// 戻り値
			var sheetList = new List<WorkAreaViewItem>(0);

			int size = 0;
			// 全シートからディスプレイ内にある物を取り出す
			int count = scatterView.Items.Count;
			for (int i = 0; i < count; i++)
			{
				WorkAreaViewItem wsvi = scatterView.GetItem(i);

				SheetBase sheet = wsvi.Content as SheetBase;
				if (sheet == null)
					continue;

				// Point is a struct, so the clamp works on a copy and the item's own Center is
				// unchanged. A sheet dragged past the outer edges still counts for the display at
				// the edge it was clamped to.
				Point center = wsvi.Center;
				if (center.X < 0)
				{
					center.X = 0;
				}
				else if (center.X > maxRect.Width)
				{
					center.X = maxRect.Width;
				}

				if (center.Y < 0)
				{
					center.Y = 0;
				}
				else if (center.Y > maxRect.Height)
				{
					center.Y = maxRect.Height;
				}

				if (!dispRect.Contains(center))
					continue;
				// Rect.Contains includes edges, so a center on the border between two displays is
				// contained by both; the display earlier in displayRectList keeps it.
				if (IsOnEarlierDisplay(dispRect, center))
					continue;
				if (!alignmentSheetList.Contains(wsvi))
					continue;
				if (!wsvi.CanAlignment)
					continue;
				sheetList.Add(wsvi);

				// Only sheets actually added count toward the cap.
				++size;

				// 最大数まで(整とん処理後の表示があれなため)
				if (dispRect.Width > dispRect.Height)
				{
					if (MAX_SHEET_COUNT <= size)
						break;
				}
				else
				{
					if (MAX_SHEET_COUNT_FOR_PORTRAIT <= size)
						break;
				}
			}

			return sheetList;
		}

        /// <summary>
        /// 指定ディスプレイより前のディスプレイが中心座標を含むかどうか
        /// </summary>
        private bool IsOnEarlierDisplay(Rect dispRect, Point center)
        {
            // Scans only the displays listed before the first entry equal to dispRect by value.
            for (int i = 0; i < displayRectList.Count && displayRectList[i] != dispRect; i++)
            {
                if (displayRectList[i].Contains(center))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 整頓対象シート数(アラインメントが可能なシート)を取得
        /// </summary>
        private int GetAlignmentTargetCount()
        {
            // Counts every ScatterView item with CanAlignment, whatever its display, color or
            // content type.
            int sheetCount = scatterView.Items.Count;
            int alignmentTargetCount = 0;
            for (int i = 0; i < sheetCount; i++)
            {
                WorkAreaViewItem item = scatterView.GetItem(i);
                if (item.CanAlignment)
                {
                    alignmentTargetCount++;
                }
            }

            return alignmentTargetCount;
        }

        /// <summary>
        /// 行列数算出
        /// シートの数から行列数を出す
        /// 例(1=1x1,2=2x1,3=2x2,...,100=10x10)
        /// </summary>
        /// <param name="num">シート枚数</param>
        /// <returns>行列数</returns>
        private Size CalcuMatrix(int num)
        {
            // ルートを求める
            double root = Math.Sqrt(num);
            // 繰り上げ
            int wCount = (int)Math.Ceiling(root);
            // ルートの小数点以下を四捨五入
            int hCount = (int)Math.Round(root, MidpointRounding.AwayFromZero);
            // 行列
            var size = new Size(wCount, hCount);
            // Columns round the square root up and rows round it to nearest, so columns equal rows
            // or exceed them by one, and their product is at least num: 2 gives 2x1, 5 gives 3x2,
            // 7 gives 3x3 and 10 gives 4x3.
            return size;
        }

        private void TestWidthHeightCount()
        {
            // Logs the same column and row computation as CalcuMatrix for 1 through 100 sheets.
            for (int i = 1; i <= 100; i++)
            {
                // ルートを求める
                double root = Math.Sqrt(i);
                // 繰り上げ
                int wCount = (int)Math.Ceiling(root);
                // ルートの小数点以下を四捨五入
                int hCount = (int)Math.Round(root, MidpointRounding.AwayFromZero);
                Logger.Debug("root " + i + " widthCount = " + wCount + " heightCount = " + hCount, Logger.ClientMethodType.DISPLAY);
            }
        }

        /// <summary>
        /// 作業領域を行列数で割ったシートサイズを算出
        /// </summary>
        /// <param name="workAreaSize">作業領域のサイズ</param>
        /// <param name="matrix">行列数</param>
        /// <returns>シート１枚分のサイズ</returns>
        private Size CalcuTargetSheetSize(Size workAreaSize, Size matrix)
        {
            // Plain division of the work area by the matrix, e.g. 1920x1200 by 4x3 gives 480x400;
            // a zero count gives an infinite or NaN size.
            return new Size()
            {
                Width = workAreaSize.Width / matrix.Width,
                Height = workAreaSize.Height / matrix.Height
            };
        }

        /// <summary>
        /// シートの配置位置を求める
        /// </summary>
        /// <param name="frameSize">シート１枚分のサイズ</param>
        /// <param name="dispRect">ディスプレイのサイズ</param>
        private Point CalucCenter(int number, int widthNum, int heightNum, Size frameSize, Rect dispRect)
        {
            Point dispRatio = WorkAreaView.DisplayRatio;
            double displayHorRatio = dispRatio.X;
            double displayVerRatio = dispRatio.Y;
            var param = default(AlignmentPaternData);
            double centerX = 0.0d;
            double centerY = 0.0d;
            // On landscape displays the scaled table start is the sheet's top-left corner, so the
            // center adds half of the sheet's actual size and a sheet smaller than its cell sits
            // against the cell's left and top edges; e.g. for 2x1 cell 1 at ratio 1 with a 783x500
            // sheet, the center is (1462.5, 290). On portrait displays the center is the middle of
            // the table cell whatever the sheet's size.
            if (dispRect.Width > dispRect.Height)
            {
                param = _paternData.Find(i => i.ColumnNumber == widthNum && i.RowNumber == heightNum);
                double calucCenterX = param.WidthStartPositions[number] * displayHorRatio;
                centerX = calucCenterX + frameSize.Width * 0.5;
                double calucCenterY = param.HeightStartPositions[number] * displayVerRatio;
                centerY = calucCenterY + frameSize.Height * 0.5;
            }
            else
            {
                param = _portraitPaternData.Find(i => i.ColumnNumber == heightNum && i.RowNumber == widthNum);
                var leftOffset = param.WidthStartPositions[number];
                centerX = ( leftOffset + param.FrameWidth * 0.5) * displayHorRatio;
                var topOffset = param.HeightStartPositions[number];
                centerY = (topOffset + param.FrameHeight * 0.5) * displayVerRatio;
            }
            
            Point pt = new Point(centerX, centerY);
            return pt;
        }

        public void SetWorkAreaSize(List<Rect> displayRectList, List<Rect> alignmentRectList)
        {
            // Both lists are stored by reference, so later changes the caller makes to them are
            // seen by the next Align; entry i of one list pairs with entry i of the other.
            this.displayRectList = displayRectList;
            this.alignmentRectList = alignmentRectList;
        }
        private ScatterView scatterView;
        private List<Rect> displayRectList = null;
        private List<Rect> alignmentRectList = null;

        private int minSheetWidth = 0;
        private int minSheetHeight = 0;

    }
}
