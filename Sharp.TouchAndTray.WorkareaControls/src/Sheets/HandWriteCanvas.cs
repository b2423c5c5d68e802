/*
 * Adds file-backed undo/redo and display scaling to an ink canvas. Setting IsfFilePath loads
 * strokes from a stroke file, either at once or when the canvas loads, and scales them from the
 * canvas's original size to the target element's current size. Each change to the live stroke
 * collection pushes a full snapshot into a history list that Undo and Redo step through. SaveIsf
 * scales a copy back to original size and writes it through a temporary file. The pen, marker and
 * eraser setters choose the editing mode, and strokes are told apart as pen or marker only by
 * their alpha value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media;
using Sharp.TouchAndTray.General;

namespace Sharp.TouchAndTray.WorkareaControls.Sheets
{
    /// <summary>手書き描画キャンバス</summary>
    internal class HandWriteCanvas : System.Windows.Controls.InkCanvas
    {
        /// <summary>ペンの不透明度（255）</summary>
        private const byte OPenAlpha = 255;

        /// <summary>
        /// Undo/Redo用ストロークリスト
        /// </summary>
        private List<System.Windows.Ink.StrokeCollection> strokeList = new System.Collections.Generic.List<StrokeCollection>();

        /// <summary>
        /// Undo/Redo用リスト現在位置
        /// </summary>
        private int currentIdx = -1;

        /// <summary>
        /// Filter applied by HandWriteCanvas_StrokeErasing; Both cancels nothing, so any stroke can
        /// be erased.
        /// </summary>
        private SheetBase.EraserMode _eraserMode = SheetBase.EraserMode.Both;
        /// <summary>
        /// Strokes as read from the file, at display scale. This is the base state before the first
        /// recorded change, and Undo returns to it from history index 0. It is null when no file
        /// was read.
        /// </summary>
        private System.Windows.Ink.StrokeCollection loadStroke;
        /// <summary>
        /// Ratio of the target element's size to OriginalCanvasSize that is currently applied to
        /// the on-screen strokes. It is (1,1) when no original size is known, and SaveIsf uses it
        /// to map strokes back before writing.
        /// </summary>
        private System.Windows.Size strokeScale = new System.Windows.Size(1, 1);

        /// <summary>
        /// Unscaled brush settings chosen by the mode setters; DefaultDrawingAttributes is always
        /// rebuilt as a scaled clone of this.
        /// </summary>
        internal System.Windows.Ink.DrawingAttributes OriginalDrawingAttributes;

        /// <summary>
        /// マーカー不透明度
        /// </summary>
        public static byte MarkerAlpha { get; set; }
        /// <summary>
        /// Element whose actual size is divided by OriginalCanvasSize to get strokeScale; ImageFile
        /// sets it to its image.
        /// </summary>
        public System.Windows.FrameworkElement TargetCanvas { get; set; }
        private string _isfFilePath = null;
        public string IsfFilePath
        {
            set
            {
                // The path comparison ignores case. Any real change, including the first non-null
                // value, clears _isfLoaded so SaveIsf will not write until a load has finished.
                // Going from null to null changes nothing.
                if (_isfFilePath != null)
                {
                    if (!_isfFilePath.Equals(value, System.StringComparison.CurrentCultureIgnoreCase))
                    {
                        IsfFilePath_Changed();
                    }
                }
                else if (value != null)
                {
                    IsfFilePath_Changed();
                }

                _isfFilePath = value;
                // When already loaded, the file is read again even if the path is unchanged;
                // otherwise HandWriteCanvas_Loaded loads it later.
                if (IsLoaded)
                {
                    LoadIsf(_isfFilePath);
                }
            }
        }

        /// <summary>
        /// Set only at the end of LoadIsf, and also when the file is missing or unreadable. SaveIsf
        /// refuses to write while it is false.
        /// </summary>
        private bool _isfLoaded = false;
        /// <summary>
        /// Set by every recorded stroke change and by StorokeAllClear; cleared when a load ends and
        /// when a save begins.
        /// </summary>
        private bool _strokeUpdated = false;
        /// <summary>isfが上書きされたかどうか。</summary>
        public bool IsStrokeUpdated
        {
            get { return this._strokeUpdated; }
        }

        /// <summary>
        /// When true, SaveIsf returns without writing.
        /// </summary>
        public bool ReadOnly { get; set; }

        /// <summary>既存データの背景透過閾値</summary>
        public double HWCanvasTransparencyThresholdValue { get; set; }

        /// <summary>透過色</summary>
        public Color HWCanvasTransparencyColor { get; set; }


        public HandWriteCanvas()
        {
            // This subscription is bound to the current collection object, so every place that
            // replaces Strokes has to subscribe the new collection again.
            Strokes.StrokesChanged += new System.Windows.Ink.StrokeCollectionChangedEventHandler(this.Strokes_StrokesChanged);
            StrokeErasing += new System.Windows.Controls.InkCanvasStrokeErasingEventHandler(this.HandWriteCanvas_StrokeErasing);

            // Nothing can be drawn until SetPenMode, SetMarkerMode or SetEraseMode runs; the
            // inverted (stylus eraser) end erases whole strokes.
            this.EditingMode = System.Windows.Controls.InkCanvasEditingMode.None;
            this.EditingModeInverted = System.Windows.Controls.InkCanvasEditingMode.EraseByStroke;
            // Captured before any scaling and kept as the unscaled base for later size
            // adjustments.
            OriginalDrawingAttributes = DefaultDrawingAttributes.Clone();
            this.SizeChanged += HandWriteCanvas_SizeChanged;
            Loaded += HandWriteCanvas_Loaded;
        }

        /// <summary>
        /// IsfFilePath が変更された時の処理
        /// </summary>
        private void IsfFilePath_Changed()
        {
            _isfLoaded = false;
        }

        /// <summary>
        /// HandWriteCanvasロード時
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void HandWriteCanvas_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_isfFilePath != null)
            {
                LoadIsf(_isfFilePath);
            }
        }

        /// <summary>
        /// 既存華線データの背景を白くして、読みやすくする透過処理を設定かける。
        /// </summary>
        /// <param name="transparencyValue">透過率</param>
        public void SetTransparency(double transparencyValue)
        {
            // The value is divided by 100 and reduced modulo 10; for example 50 becomes 0.5.
            // Opacity is set only if the result is between 0 and
            // HWCanvasTransparencyThresholdValue; otherwise the new brush keeps full opacity.
            this.Background = new SolidColorBrush(HWCanvasTransparencyColor);
            // 透過率
            transparencyValue = (transparencyValue / 100) % 10;
            // 透過率基準値チェック。透過率が基準値以下なら透過処理をする。
            if (transparencyValue >= 0d && transparencyValue <= HWCanvasTransparencyThresholdValue)
            {
                // 背瑞の透過を設定
                this.Background.Opacity = transparencyValue;
            }
        }

        /// <summary>
        /// 既存データの白透過処理をクリアにする。
        /// </summary>
        public void ClearTransparency()
        {
            // 背瑞に透過処理がされているかどうか確認する
            if (this.Background.Opacity != 1)
            {
                // 背景の透過なしに設定する
                this.Background = new SolidColorBrush(System.Windows.Media.Colors.Transparent);
                // The Invoke below is synchronous, so this method returns only after the
                // dispatcher has worked through queued items of higher priority than Background.
                this.Background.Opacity = 1;

                // 背景設定の反映を待つため、Backgroundの優先度で空の処理を実行する
                this.Dispatcher.Invoke(() =>
                {
                }, System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// キャンバスサイズ変更ハンドラー
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void HandWriteCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Nothing is rescaled until OriginalCanvasSize is known.
            if (this.OriginalCanvasSize != null)
            {
                var oldScale = this.strokeScale;
                // Strokes are first mapped back with the old ratio, then forward with the new one.
                // For example, with an original width of 800, a target that shrinks from 400 to
                // 200 moves strokeScale.Width from 0.5 to 0.25.
                this.strokeScale = new Size(TargetCanvas.ActualWidth / this.OriginalCanvasSize.Value.Width, TargetCanvas.ActualHeight / this.OriginalCanvasSize.Value.Height);
                this.UpdateStrokeScale(this.Strokes, oldScale.Width, oldScale.Height, ScaleMode.ToOriginal);
                this.UpdateStrokeScale(this.Strokes, this.strokeScale.Width, this.strokeScale.Height, ScaleMode.ToDisplay);
                if (this.loadStroke != null)
                {
                    this.UpdateStrokeScale(this.loadStroke, oldScale.Width, oldScale.Height, ScaleMode.ToOriginal);
                    this.UpdateStrokeScale(this.loadStroke, this.strokeScale.Width, this.strokeScale.Height, ScaleMode.ToDisplay);
                }

                // The brush is rebuilt from the unscaled settings on each resize, so the factors
                // never build up. For example, an original width of 4 on an 800-wide original at a
                // new width of 400 gives 2. An eraser size set directly on
                // DefaultDrawingAttributes is lost here.
                this.DefaultDrawingAttributes = this.OriginalDrawingAttributes.Clone();
                this.DefaultDrawingAttributes.Width *= e.NewSize.Width / this.OriginalCanvasSize.Value.Width;
                this.DefaultDrawingAttributes.Height *= e.NewSize.Height / this.OriginalCanvasSize.Value.Height;
            }
        }

        /// <summary>
        /// 拡大・縮小処理時、キャンバスのサイズを変更させないキャンバスサイズの情報
        /// </summary>
        public System.Windows.Size? OriginalCanvasSize { get; set; }

        /// <summary>描画内容全削除</summary>
        public void Clear()
        {
            // 描画内容はすべて消える
            this.Strokes.Clear();               
        }

        /// <summary>アンドゥ処理1つ前に戻る</summary>
        public void Undo()
        {
            // strokeList[i] is the whole stroke set after change i+1. Stepping back from index 2
            // shows snapshot 1, and the handler is detached so this restore is not itself
            // recorded.
            if (currentIdx > 0)
            {
                currentIdx--;

                // 処理中にStrokes_StrokesChanged再度呼ばないように
                this.Strokes.StrokesChanged -= Strokes_StrokesChanged;
                this.Strokes.Clear();

                this.Strokes.Add(strokeList[currentIdx]);
                this.Strokes.StrokesChanged += Strokes_StrokesChanged;
            }
            else if (currentIdx == 0)
            {
                // Index 0 is the oldest change, so undoing it goes to -1 and shows the loaded
                // strokes, or an empty canvas if nothing was loaded.
                currentIdx--;

                // 処理中にStrokes_StrokesChanged再度呼ばないように
                this.Strokes.StrokesChanged -= Strokes_StrokesChanged;
                this.Strokes.Clear();

                if (this.loadStroke != null)
                {
                    // A fresh clone keeps loadStroke intact for later undos. The new collection is
                    // the one subscribed on the next line.
                    this.Strokes = this.loadStroke.Clone();
                }
                this.Strokes.StrokesChanged += Strokes_StrokesChanged;
            }
        }

        /// <summary>リドゥ処理1つ前に進む</summary>
        public void Redo()
        {
            // Only possible after Undo; any new stroke change drops the entries beyond currentIdx,
            // so Redo has nothing left to step to.
            if (currentIdx < strokeList.Count - 1)
            {
                currentIdx++;

                // 処理中にStrokes_StrokesChanged再度呼ばないように
                this.Strokes.StrokesChanged -= Strokes_StrokesChanged;
                this.Strokes.Clear();

                this.Strokes.Add(strokeList[currentIdx]);
                this.Strokes.StrokesChanged += Strokes_StrokesChanged;
            }
        }

        /// <summary>アンドゥ処理可能かどうか</summary>
        public bool IsUndoable
        {
            // True down to index 0, because undoing the first change still returns to the loaded
            // state.
            get { return currentIdx >= 0; }
        }

        /// <summary>リドゥ処理可能かどうか</summary>
        public bool IsRedoable
        {
            get { return currentIdx < strokeList.Count - 1; }
        }

        /// <summary>ペンモード</summary>
        public void SetPenMode(Color color, double size)
        {
            // Pen strokes are forced to alpha 255 so that the eraser filter can tell them apart
            // from marker strokes, which use MarkerAlpha.
            EditingMode = System.Windows.Controls.InkCanvasEditingMode.Ink;

            // 不透明の描線が重なると、最初に描いた色のみ有効になる件対応
            color.A = OPenAlpha;

            this.OriginalDrawingAttributes.Color = color;
            this.OriginalDrawingAttributes.Width = size;
            this.OriginalDrawingAttributes.Height = size;
            this.DefaultDrawingAttributes = this.OriginalDrawingAttributes.Clone();
            // ActualWidth is 0 before layout, and then the brush stays unscaled until SizeChanged
            // runs. For example, a size of 6 at 400 wide on an 800-wide original becomes 3.
            if (this.OriginalCanvasSize != null && this.ActualWidth != 0)
            {
                var ratio = this.ActualWidth / this.OriginalCanvasSize.Value.Width;
                this.DefaultDrawingAttributes.Width *= ratio;
                this.DefaultDrawingAttributes.Height *= ratio;
            }
        }

        /// <summary>マーカーモード</summary>
        public void SetMarkerMode(Color color, double size)
        {
            EditingMode = System.Windows.Controls.InkCanvasEditingMode.Ink;

            // MarkerAlpha is the only mark of a marker stroke. If it equals 255, PenOnly blocks
            // every erase and MarkerOnly allows every erase.
            color.A = MarkerAlpha;
            this.OriginalDrawingAttributes.Color = color;
            this.OriginalDrawingAttributes.Width = size;
            this.OriginalDrawingAttributes.Height = size;
            this.DefaultDrawingAttributes = this.OriginalDrawingAttributes.Clone();
            if (this.OriginalCanvasSize != null && this.ActualWidth != 0)
            {
                var ratio = this.ActualWidth / this.OriginalCanvasSize.Value.Width;
                this.DefaultDrawingAttributes.Width *= ratio;
                this.DefaultDrawingAttributes.Height *= ratio;
            }
        }

        /// <summary>消しゴムモード</summary>
        public void SetEraseMode(SheetBase.EraserMode mode, double size)
        {
            // Erasing removes whole strokes, and each pending erase goes through
            // HandWriteCanvas_StrokeErasing.
            EditingMode = System.Windows.Controls.InkCanvasEditingMode.EraseByStroke;

            // Only the scaled default attributes are changed here; OriginalDrawingAttributes keeps
            // the last pen or marker settings.
            DefaultDrawingAttributes.Width = size;
            DefaultDrawingAttributes.Height = size;
            EraserShape = new EllipseStylusShape(size, size);
            _eraserMode = mode;
        }

        private void HandWriteCanvas_StrokeErasing(object sender, System.Windows.Controls.InkCanvasStrokeErasingEventArgs e)
        {
            // Setting Cancel keeps the stroke. MarkerOnly spares any stroke whose alpha differs
            // from MarkerAlpha, and PenOnly spares strokes whose alpha matches it.
            if (this._eraserMode == SheetBase.EraserMode.MarkerOnly)
            {
                Color c = e.Stroke.DrawingAttributes.Color;
                if (c.A != MarkerAlpha)
                {
                    e.Cancel = true;
                }
            }
            else if (this._eraserMode == SheetBase.EraserMode.PenOnly)
            {
                if (e.Stroke.DrawingAttributes.Color.A == MarkerAlpha)
                {
                    e.Cancel = true;
                }
            }
        }

        /// <summary>Undo/Redo用のリストに変更直後の内容を保管</summary>
        private void Strokes_StrokesChanged(object sender, StrokeCollectionChangedEventArgs e)
        {
            try
            {
                // Undo/Redo用のリスト処理
               //Undo後に新たな描画が行われると、Undo以降の履歴を削除する
                //履歴の整合性を保つため。Windows の動きと合わせる
                if(currentIdx < strokeList.Count - 1)
                {
                    // For example, with 5 entries and currentIdx 2, the entries at indices 3 and 4
                    // are removed. At -1, every entry is removed.
                    strokeList.RemoveRange(currentIdx + 1, strokeList.Count - 1 - currentIdx);
                }
                                           
                // ヒストリリストへ追加
                strokeList.Add(this.Strokes.Clone());

                // 現在の位置設定
                currentIdx++;
                // Exceptions in this block are swallowed, so a failed snapshot leaves the history
                // unchanged.
                this._strokeUpdated = true;
            }
            catch
            { }
        }

        /// <summary>
        /// ISFファイル保存
        /// </summary>
        public void SaveIsf(string documentPath)
        {
            // Writes only when a path is set, its load has finished, strokes have changed since
            // then, and the canvas is writable.
            if (this._isfFilePath == null || !_isfLoaded || !this._strokeUpdated || this.ReadOnly)
            {
                return;
            }
            // Without a stored original size or a laid-out canvas, there is nothing to measure the
            // scale against.
            if (this.OriginalCanvasSize == null && this.ActualWidth == 0)
            {
                return;
            }

            // The original canvas size is kept alongside the document. If the document has no
            // stored size, or this canvas has none yet, the target's current size becomes the
            // original and is stored.
            var size = Sharp.TouchAndTray.ContentsControl.IsfContentsHelper.GetIsfCanvasSize(documentPath);
            //ファイル内に情報がない場合は新たに保存する
            if ((this.OriginalCanvasSize == null && this.ActualWidth != 0) || (size.Width == 0 || size.Height == 0))
            {
                this.OriginalCanvasSize = new Size(TargetCanvas.ActualWidth, TargetCanvas.ActualHeight);
                Sharp.TouchAndTray.ContentsControl.IsfContentsHelper.SaveIsfCanvasSize(documentPath, this.OriginalCanvasSize.Value);
            }
            // Cleared before writing, so a write that fails below is not tried again until the
            // next stroke change.
            this._strokeUpdated = false;
            PlatformUtility.CheckThread(Dispatcher, () =>
            {
                var tmpPath = null as string;

                try
                {
                    // An empty canvas deletes the existing file instead of writing an empty one.
                    if (this.Strokes.Count == 0)
                    {
                        if (File.Exists(this._isfFilePath))
                        {
                            FileUtility.ForceDeleteFile(this._isfFilePath);
                        }
                    }
                    else
                    {
                        // The strokes are saved to a new temporary file and then copied over the
                        // target, so an exception during Save leaves the old file untouched. A
                        // clone is scaled back to original size so the on-screen strokes keep
                        // their display scale.
                        tmpPath = GetTempIsfFilePath();
                        using (var stream = new FileStream(tmpPath, FileMode.Create))
                        {
                            var strokes = this.Strokes.Clone();
                            this.UpdateStrokeScale(strokes, this.strokeScale.Width, this.strokeScale.Height, ScaleMode.ToOriginal);
                            strokes.Save(stream);
                        }
                        File.Copy(tmpPath, this._isfFilePath, true);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex);
                }
                finally
                {
                    // The temporary file is removed on both success and failure.
                    if (tmpPath != null && File.Exists(tmpPath))
                    {
                        FileUtility.ForceDeleteFile(tmpPath);
                    }
                }
            });
        }

        /// <summary>isfファイルの作業用テンポラリファイルパスを取得する</summary>
        /// <returns></returns>
        private static string GetTempIsfFilePath()
        {
            string fileName;
            string path;

            // New GUID names are drawn until one does not already exist in the temp folder.
            do
            {
                fileName = Guid.NewGuid().ToString();
                path = Path.Combine(Path.GetTempPath(), fileName + ".isf");
            } while (File.Exists(path));

            return path;
        }

        /// <summary>全ての描線を削除する</summary>
        internal void StorokeAllClear()
        {
            // Strokes.Clear fires Strokes_StrokesChanged and records an empty snapshot; clearing
            // the list afterwards discards it, so this order has to stay.
            this.Strokes.Clear();
            this.strokeList.Clear();
            this.currentIdx = -1;
            this._strokeUpdated = true;
        }

        /// <summary>isfファイルをロードする</summary>
        /// <param name="isfFilePath"></param>
        private void LoadIsf(string isfFilePath)
        {
            // 描線とUndo/Redo履歴を初期化する
            StorokeAllClear();
            // Reset before reading, so a missing or unreadable file leaves Undo with no loaded
            // state to return to.
            loadStroke = null;

            // inkキャンバスに線を書き留める
            if (File.Exists(isfFilePath))
            {
                try
                {
                    using (var stream = new FileStream(isfFilePath, FileMode.Open, FileAccess.Read))
                    {
                          loadStroke = new StrokeCollection(stream);
                        
                    
                        // Scaleが0になる場合は指定しない
                        if (this.ActualWidth > 0 )
                        {
                            // OriginalCanvasSize（元の幅・高さ）が存在するかどうか
                            if (this.OriginalCanvasSize != null)
                            {                                
                                // ファイル描画されたTargetCanvasが0場合はWidth、Heightの値を使用する
                                double targetCanvasWidth = TargetCanvas.ActualWidth > 0 ? TargetCanvas.ActualWidth : TargetCanvas.Width;
                                double targetCanvasHeight = TargetCanvas.ActualHeight > 0 ? TargetCanvas.ActualHeight : TargetCanvas.Height;
                          
                                // For example, an original of 1000×750 shown on a 500×375 target
                                // gives a strokeScale of (0.5, 0.5). When the target has not been
                                // laid out yet, its set Width and Height are used.
                                this.strokeScale = new Size(targetCanvasWidth / this.OriginalCanvasSize.Value.Width, targetCanvasHeight / this.OriginalCanvasSize.Value.Height);

                                this.UpdateStrokeScale(loadStroke, this.strokeScale.Width, this.strokeScale.Height, ScaleMode.ToDisplay);
                            }
                            else
                            {
                                this.strokeScale = new Size(1, 1);
                            }
                        }
                        else
                        {
                            this.strokeScale = new Size(1, 1);
                        }

                        // The on-screen collection is a clone, so edits never change loadStroke.
                        // Removing the handler before adding it keeps it to a single subscription.
                        this.Strokes = loadStroke.Clone();
                        this.Strokes.StrokesChanged -= Strokes_StrokesChanged;
                        this.Strokes.StrokesChanged += Strokes_StrokesChanged;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex);
                }
            }
            // Reached even after a read error, so the state counts as loaded with whatever strokes
            // are present. The StorokeAllClear flag is reset so loading alone never triggers a
            // save.
            _isfLoaded = true;
            _strokeUpdated = false;
            
        }

        private enum ScaleMode
        {
            /// <summary> 表示 ⇒ 実寸 </summary>
            ToOriginal,
            /// <summary> 実寸 ⇒ 表示 </summary>
            ToDisplay,
        }

        private void UpdateStrokeScale(System.Windows.Ink.StrokeCollection strokes, double ratioW, double ratioH, ScaleMode mode)
        {
            // Nothing is scaled when the width ratio is not positive or no original size is known;
            // the bool tells the helper which direction to use.
            if (ratioW > 0)
            {
                // 原本のサイズが存在する場合はスケールで調整
                if (OriginalCanvasSize != null)
                {
                    ImageUtility.StrokeScaleChange(strokes, ratioW, ratioH, mode == ScaleMode.ToDisplay);
                }
            }
        }
    }
}
