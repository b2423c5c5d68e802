/*
 * Keeps items in a list arranged as a binary min-heap by CompareTo, and every public member locks
 * the same object so several threads can share the queue. Offer sifts a new item up, and Poll
 * reads the root without removing it. Remove, Find, FindAll, FindRemove and Clear take items out
 * by equality or by a predicate, working on the list directly; after taking items out the heap is
 * rebuilt, so Poll again returns the first item in priority.
 */
using System;
using System.Collections.Generic;

namespace Sharp.TouchAndTray.ContentsControl
{
    /// <summary>
    /// 中身をソートして格納するキュー
    /// </summary>
    /// <typeparam name="T"></typeparam>
    class PriorityQueue<T> where T : IComparable
    {
        /// <summary>
        /// Heap storage: the parent of index i is at (i - 1) / 2.
        /// </summary>
        private System.Collections.Generic.List<T> dataLlist;
        private readonly object interfaceLock = new object();

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public PriorityQueue()
        {
            dataLlist = new List<T>();
        }

        /// <summary>
        /// キューに追加
        /// </summary>
        /// <param name="item">データ</param>
        public void Offer(T item)
        {
            // Example: with four items stored, a new one lands at index 3 and is compared with
            // index 1. If it is smaller they swap, and it is then compared with index 0; it stops
            // at the first parent that is not larger.
            lock (interfaceLock)
            {
                dataLlist.Add(item);
                
                // ソートし直し
                int currentCount = dataLlist.Count - 1;
                int ancestorCount;
                while (currentCount > 0)
                {
                    ancestorCount = (currentCount - 1) / 2;
                    // Only a strictly smaller item moves up, so an item equal to its parent stays
                    // below it.
                    if (dataLlist[currentCount].CompareTo(dataLlist[ancestorCount]) < 0)
                    {
                        T swapTmp = dataLlist[currentCount];
                        dataLlist[currentCount] = dataLlist[ancestorCount];
                        dataLlist[ancestorCount] = swapTmp;
                    }
                    else
                    {
                        break;
                    }
                    currentCount = ancestorCount;
                }
            }
        }

        /// <summary>
        /// 一番小さい値を見る
        /// </summary>
        /// <returns>データ</returns>
        public T Poll()
        {
            lock (interfaceLock)
            {
                // An empty queue returns default(T), which is null for reference types and cannot
                // be told apart from a stored default value.
                if (dataLlist.Count == 0)
                {
                    return default(T);
                }

                T poll = dataLlist[0];
                return poll;
            }
        }

        /// <summary>
        /// リストの件数
        /// </summary>
        public int Count
        {
            get
            {
                lock (interfaceLock)
                {
                    return dataLlist.Count;
                }
            }
        }

        /// <summary>
        /// 指定の値が存在するか判定
        /// </summary>
        /// <param name="item">データ</param>
        /// <returns>判定結果</returns>
        public bool Exist(T item)
        {
            lock (interfaceLock)
            {
                // Contains uses Equals, not CompareTo, so an item that only compares as equal is
                // not found.
                return this.dataLlist.Contains(item);
            }
        }

        /// <summary>
        /// キューの要素を検索
        /// </summary>
        /// <param name="match">比較方法</param>
        /// <param name="isTake">Trueの場合検索後削除</param>
        /// <returns>Tデータ</returns>
        public T Find(Predicate<T> match, bool isTake = false)
        {
            lock (interfaceLock)
            {
                // With isTake, the found item is removed by equality, which takes out the first
                // Equal entry.
                T data = dataLlist.Find(match);
                if (isTake)
                {
                    dataLlist.Remove(data);
                    Rebuild();
                }
                return data;
            }
        }

        /// <summary>
        /// キューの要素を検索
        /// </summary>
        /// <param name="match">比較方法</param>
        /// <param name="isTake">Trueの場合検索後削除</param>
        /// <returns>Tデータ</returns>
        public List<T> FindAll(Predicate<T> match, bool isTake = false)
        {
            lock (interfaceLock)
            {
                List<T> data = new List<T>();
                // Walking backwards keeps the indices still to be visited valid after RemoveAt, so
                // the result lists matches in reverse storage order.
                for (int i = this.dataLlist.Count - 1; i >= 0; --i)
                {
                    if (match(this.dataLlist[i]))
                    {
                        data.Add(this.dataLlist[i]);
                        if (isTake)
                        {
                            this.dataLlist.RemoveAt(i);
                        }
                    }
                }
                Rebuild();

                return data;
            }
        }

        /// <summary>
        /// Listより指定の値を削除する
        /// </summary>
        /// <param name="match">比較方法</param>
        public void FindRemove(Predicate<T> match)
        {
            lock (interfaceLock)
            {
                // Walking backwards keeps the indices still to be visited valid after each
                // RemoveAt, so every matching item is removed.
                for (int i = this.dataLlist.Count - 1; i >= 0; --i)
                {
                    if (match(this.dataLlist[i]))
                    {
                        this.dataLlist.RemoveAt(i);
                    }
                }
                Rebuild();
            }
        }

        /// <summary>
        /// キューに格納されているデータをすべてクリアする
        /// </summary>
        public void Clear()
        {
            lock (interfaceLock)
            {
                dataLlist.Clear();
            }
        }

        /// <summary>
        /// 指定の値を削除する
        /// </summary>
        /// <param name="item">データ</param>
        public void Remove(T item)
        {
            lock (interfaceLock)
            {
                dataLlist.Remove(item);
                Rebuild();
            }
        }

        /// <summary>
        /// Puts the remaining items back into heap order after some were taken out of the middle
        /// of the list. Called with the lock held; Offer takes it again, which Monitor allows.
        /// </summary>
        private void Rebuild()
        {
            List<T> items = dataLlist;
            dataLlist = new List<T>();
            items.ForEach(Offer);
        }
    }
}
