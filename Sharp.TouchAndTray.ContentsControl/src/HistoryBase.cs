/*
 * Base class that lets history and restore classes look up the cache record for a document path
 * through ContentsManager.
 */
namespace Sharp.TouchAndTray.ContentsControl
{
    /// <summary>
    /// 履歴管理の基底となるクラス
    /// </summary>
    public class HistoryBase
    {
        /// <summary>
        /// 指定したドキュメントパスに対応するCacheInfoを取得
        /// </summary>
        /// <param name="path">ドキュメントパス</param>
        /// <returns>対応するCacheInfo</returns>
        public ContentsManager.CacheInfo getCacheInfo(string path)
        {
            ContentsManager.CacheInfo info = ContentsManager.GetCacheInfo(path);
            return info;
        }
    }
}
