/*
 * Base class for tray UserControls. It tracks the open/closed state, raises OnOpened or OnClosed
 * only on a real change, and records each opening in a TrayHistory. Subclasses override the empty
 * virtual hooks. The internal button events let other code in the assembly report when a button
 * action starts and ends.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Sharp.TouchAndTray.TrayControls
{
    /// <summary>
    /// トレイ基底クラス。
    /// オープンイベント通知などを行います。
    /// </summary>
    public abstract class Tray: UserControl
    {
        /// <summary>
        /// Replaced by a new instance whenever HistoryFilePath is set.
        /// </summary>
        protected TrayHistory history;

        /// <summary>
        /// 初回オープンかどうか。
        /// </summary>
        protected bool isFirstOpened;

        /// <summary>
        /// コンストラクタ。
        /// </summary>
        public Tray()
        {
            ButtonClickable = true;
            // Starts with no file path until HistoryFilePath is set.
            history = new TrayHistory();
        }

        /// <summary>
        /// Each event starts with an empty handler, so raising it never meets a null delegate.
        /// </summary>
        internal event EventHandler OnButtonStart = (param0,param1) => { return; };
        internal event EventHandler OnButtonEnd = (param0, param1) => { return; };
        internal void DoOnButtonStart(object sender,EventArgs e)
        {
            OnButtonStart(sender, e);
        }

        internal void DoOnButtonEnd(object sender, EventArgs e)
        {
            OnButtonEnd(sender, e);
        }

        /// <summary>
        /// 履歴保存先ファイルパス
        /// </summary>
        public string HistoryFilePath
        {
            get
            {
                return history.FilePath;
            }
            set
            {
                // A new instance is created, so entries in the previous history object are dropped
                // before loading from the new path.
                history = new TrayHistory();
                history.FilePath = value;
                history.Load();
            }
        }

        /// <summary>
        /// ボタンクリック許可フラグ
        /// </summary>
        public Boolean ButtonClickable { get; internal set; }

        /// <summary>
        /// オープン時に上がるイベント
        /// </summary>
        public event EventHandler OnOpened = (param0,param1) => { return; };

        /// <summary>
        /// クローズ時に上がるイベント
        /// </summary>
        public event EventHandler OnClosed = (param0, param1) => { return; };

        /// <summary>
        /// オープン、クローズ状態
        /// </summary>
        public bool IsOpened
        {
            get
            {
                return isOpened;
            }
            set
            {
                // Every change from closed to open sets isFirstOpened, adds "Open" to the history
                // and saves it before OnOpened fires. Nothing in this class resets isFirstOpened.
                if(value == true && isOpened == false)
                {
                    isFirstOpened = true;
                    //オープンの履歴を残しておく
                    history.AddTrayHistory("Open");
                    history.Save();
                }

                if (isOpened == value)
                {
                    //状態変更がない場合は何もしない
                    return;
                }
                // The state is stored before the event fires, so handlers read the new IsOpened
                // value.
                isOpened = value;
                if (isOpened)
                {
                    OnOpened(this, new EventArgs());
                }
                else
                {
                    OnClosed(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// 履歴情報を取得する
        /// </summary>
        /// <returns></returns>
        public TrayHistory GetHistory()
        {
            // Returns the live object. After HistoryFilePath is set again, a reference taken
            // earlier points to the old history.
            return history;
        }

        /// <summary>
        /// オープン、クローズ状態。オープン状態でtrue
        /// </summary>
        private bool isOpened = false;

        /// <summary>
        /// 表示状態になる際の呼び出し
        /// </summary>
        public virtual void Open() { }

        /// <summary>
        /// 閉じる際の呼び出し
        /// </summary>
        public virtual void Close() { }

        /// <summary>
        /// ロードする必要があるコントロールはここで行う
        /// </summary>
        public virtual void Load() { }

        /// <summary>
        /// アンロードする必要があるコントロールはここで行う
        /// </summary>
        public virtual void UnLoad() { }

        /// <summary>
        /// 枠を表示する処理
        /// </summary>
        public virtual void ShowBorder() { }

        /// <summary>
        /// 枠を非表示する処理
        /// </summary>
        public virtual void HiddenBorder() { }
    }
}
