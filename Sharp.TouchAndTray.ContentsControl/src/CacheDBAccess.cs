/*
 * Keeps a SQLite database, cache.db in a caller-given folder, that records for each document path
 * its cache folder name, the file's last-write time, whether thumbnail and image caches exist,
 * page size, page count, title color and attribute flags, plus a second table of named custom
 * attributes per document. One static connection is shared by every instance, so Open must run
 * first: it creates both tables in a new file, or adds the attribute table to an older file.
 * Writers use the connection without checking it, while most readers return null or an empty value
 * when it is closed. Open, Close and every write take one static lock, and the reads do not take
 * it. Close with a folder path copies the database to a timestamped backup file, keeping at most
 * five, and Restoration copies backups, newest first, over cache.db until one passes DBCheck.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Windows;

namespace Sharp.TouchAndTray.ContentsControl
{
    /// <summary>
    /// Holds no per-instance state, because both the connection and the lock are static, so any
    /// number of instances act on the same open database.
    /// </summary>
    class CacheDBAccess
    {
        /// <summary>
        /// Upper bound on backup*.db files in the folder after BackUp: it trims the set to one less
        /// than this and then adds one more.
        /// </summary>
        private const int BACKUP_MAX_COUNT = 5;

        /// <summary>
        /// File name joined to the folder path by Open, Restoration and BackUp.
        /// </summary>
        internal const string DB_NAME = "cache.db";

        /// <summary>
        /// Shared by all instances; null means closed. Open skips its work when this is set, and
        /// Close and the error paths set it back to null.
        /// </summary>
        static SQLiteConnection connection = null;

        /// <summary>
        /// Static, so it serializes Open, Close and writes across every instance; reads and
        /// Restoration run without it.
        /// </summary>
        static object updateLock = new object();

        /// <summary>
        /// Does nothing, because all state lives in the static fields.
        /// </summary>
        public CacheDBAccess()
        {
        }

        /// <summary>
        /// 開く
        /// </summary>
        /// <param name="folderPath"></param>
        /// <returns>成功:true 失敗:false</returns>
        public bool Open(string folderPath)
        {
            // Holding the lock across the check and the assignment lets only one caller create the
            // connection, even when several call Open at once.
            lock (updateLock)
            {
                //既に開いてたら開かない
                if (connection != null)
                {
                    // Returns true whenever a connection is already open, even if folderPath names
                    // a different folder than the one that was opened.
                    return true;
                }

                bool result = false;

                try
                {
                    // The file's existence is checked before the connection opens, because opening
                    // creates an empty file at dbPath, and after that a new database could no
                    // longer be told apart from an existing one.
                    bool isCreated = false;
                    var dbPath = Path.Combine(folderPath, DB_NAME);
                    if (!File.Exists(dbPath))
                    {
                        isCreated = true;
                    }

                    connection = new SQLiteConnection();
                    // The path is put into the connection string as given, and the library's
                    // version-3 format is requested.
                    connection.ConnectionString = "Data Source=" + dbPath + ";Version=3;";
                    connection.Open();

                    // A new file gets both tables; an existing file is assumed to have
                    // t_cache_info already and only gets the attribute table if that table is
                    // missing.
                    if (isCreated == true)
                    {
                        //作成
                        CreateTable();
                    }
                    else
                    {
                        //属性テーブルが無い場合は作成をチェック
                        CheckAndCreateAttributesTable();
                    }

                    // Reached only when the connection opened and the table setup ran without
                    // throwing.
                    result = true;

                }
                catch (Exception ex)
                {
                    // A connection that failed to open or to set up its tables is closed and
                    // dropped, so a later Open tries again.
                    General.Logger.Exception(ex, General.Logger.ClientMethodType.contentsControl);
                    Close();
                }

                return result;
            }
        }

        /// <summary>
        /// キャッシュが問題ないか確認します。
        /// </summary>
        /// <returns></returns>
        public bool DBCheck()
        {
            // Runs a query that reads the image column of t_cache_info and reports success as long
            // as the query executes without a SQLiteException, whether or not any row matches. A
            // missing table or a damaged file therefore gives false. It uses the static connection
            // directly, so it needs an open connection.
            bool result = false;
            try
            {
                var command = connection.CreateCommand();
                command.CommandText = "SELECT image FROM t_cache_info WHERE doc_file = 'ABC'";

                // Opening the reader is enough to make SQLite prepare the statement and touch the
                // file, and disposing it releases the statement; no row is read.
                using (var uoeader = command.ExecuteReader())
                {
                    //レコードを取得できればOK
                }
                // Only a SQLiteException is caught; any other exception, such as one from a null
                // connection, propagates to the caller.
                result = true;
            }
            catch (SQLiteException ex)
            {
                General.Logger.Exception(ex, General.Logger.ClientMethodType.contentsControl);
            }
            return result;
        }

        /// <summary>
        /// 復旧
        /// </summary>
        /// <param name="rootFolderPath"></param>
        /// <returns></returns>
        public bool Restoration(string rootFolderPath)
        {
            // Tries each backup in turn and keeps the first one that DBCheck accepts. Returns
            // false when the folder has no backups, when none pass, or when any step throws.
            try
            {
                var dbPath = Path.Combine(rootFolderPath, DB_NAME);

                // The pattern matches the backupyyyyMMddHHmmssfff.db names that BackUp writes.
                var paths = Directory.GetFiles(rootFolderPath, "backup*.db");

                // The timestamps are fixed width, so sorting by name and then reversing puts the
                // newest backup first. For example, backup20240102... comes before
                // backup20240101....
                Array.Sort(paths);
                Array.Reverse(paths);

                for (int i = 0; i < paths.Length; i++)
                {
                    // The current connection has to be released before cache.db can be deleted and
                    // overwritten.
                    Close();

                    // 壊れたファイルを消す
                    if (File.Exists(dbPath))
                    {
                        File.Delete(dbPath);
                    }

                    // The backup file itself stays in place, so a later Restoration or BackUp
                    // still sees it.
                    File.Copy(paths[i], dbPath);

                    // Opens the copied file directly and skips Open, so the table checks in Open
                    // do not run on a restored file.
                    connection = new SQLiteConnection();
                    connection.ConnectionString = "Data Source=" + dbPath + ";Version=3;";
                    connection.Open();

                    // 大丈夫なら抜ける
                    if (DBCheck())
                    {
                        // Leaves the restored connection open in the static field for the other
                        // methods to use.
                        return true;
                    }
                }
                // When every backup fails DBCheck, the last copy is closed, so the connection ends
                // up null and cache.db holds the last, oldest backup that was tried.
                Close();

            }
            catch (Exception ex)
            {
                General.Logger.Exception(ex, General.Logger.ClientMethodType.contentsControl);
            }

            return false;
        }

        /// <summary>
        /// 閉じる
        /// </summary>
        public void Close(string folderPath = null)
        {
            // Reuses the same lock as Open, so a close cannot interleave with an open in progress.
            lock (updateLock)
            {
                if (connection != null)
                {
                    // The connection is set to null right after closing, so later readers see it
                    // as closed, and a second Close does nothing.
                    connection.Close();
                    connection = null;
                    // The backup is taken only after the connection is closed, and only when one
                    // was open; calling Close on an already closed instance with a path makes no
                    // backup.
                    if (folderPath != null)
                    {
                        BackUp(folderPath);
                    }
                }
            }
        }


        #region テーブル作成

        /// <summary>
        /// テーブル作成
        /// </summary>
        private void CreateTable()
        {
            // Defines the cache row, with doc_file as primary key, so each document path has at
            // most one row. The flag and size columns default to 0 and title_color defaults to an
            // empty string, so rows inserted through the shorter Insert still read back as numbers
            // and strings.
            var command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE t_cache_info "
                + "(doc_file TEXT PRIMARY KEY, "
                + "cache_folder_name TEXT, file_time NUMERIC, "
                + "thumb INTEGER DEFAULT 0, image INTEGER DEFAULT 0, "
                + "width INTEGER DEFAULT 0, height INTEGER DEFAULT 0, "
                + "title_color TEXT DEFAULT '' , "
                + "page_count INTEGER DEFAULT 0, "
                + "attribute INTEGER DEFAULT 0)";

            command.ExecuteNonQuery();

            // The attribute table is keyed on both document path and attribute name, which allows
            // one value per name for each document.
            var subCommand = connection.CreateCommand();
            subCommand.CommandText = "CREATE TABLE t_attribute_info "
                + "(doc_file TEXT, attribute_name TEXT, "
                + "attribute_value TEXT DEFAULT '', "
                + "PRIMARY KEY (doc_file, attribute_name) )";

            subCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// テーブル属性テーブル存在チェック
        /// </summary>
        private void CheckAndCreateAttributesTable()
        {
            // Asks sqlite_master whether a table named t_attribute_info exists; ExecuteScalar
            // returns null when no row matches.
            var command = connection.CreateCommand();
            command.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name='t_attribute_info'";

            var checkResult = command.ExecuteScalar();

            // Adds the attribute table to a database file that was created with only t_cache_info;
            // the DDL matches the one in CreateTable.
            if (checkResult == null)
            {
                //属性テーブルが無い場合は作成
                var subCommand = connection.CreateCommand();
                subCommand.CommandText = "CREATE TABLE t_attribute_info "
                                + "(doc_file TEXT, attribute_name TEXT, "
                                + "attribute_value TEXT DEFAULT '', "
                                + "PRIMARY KEY (doc_file, attribute_name) )";

                subCommand.ExecuteNonQuery();
            }
        }

        #endregion


        #region キャッシュ管理

        /// <summary>
        /// 挿入
        /// </summary>
        /// <param name="documentPath"></param>
        /// <param name="folderName"></param>
        /// <param name="thumb"></param>
        /// <param name="image"></param>
        public void Insert(string documentPath, Guid folderName, bool thumb, bool image,
            ContentsManager.DocAttribute attribute)
        {
            // Builds a row from the arguments and the document's current last-write time. The
            // remaining columns take their defaults: 0 for width, height and page count, and an
            // empty title color. A second Insert with the same path breaks the doc_file primary
            // key and throws from ExecuteNonQuery.
            lock (updateLock)
            {

                int fieldThumb = thumb ? 1 : 0;
                int fieldImage = image ? 1 : 0;
                // Reads the file system time when the row is inserted, which is the value that the
                // Update methods later refresh.
                DateTime dtCreate = File.GetLastWriteTime(documentPath);

                var command = connection.CreateCommand();
                command.CommandText = "INSERT INTO t_cache_info"
                                        + "(doc_file, cache_folder_name, file_time, thumb, image,attribute) VALUES"
                                        + "(@documentPath, @folderName, @dtCreate, @fieldThumb, @fieldImage, @fieldAttribute)";
                command.Parameters.Add("documentPath", System.Data.DbType.String);
                command.Parameters.Add("folderName", System.Data.DbType.String);
                command.Parameters.Add("dtCreate", System.Data.DbType.Decimal);
                command.Parameters.Add("fieldThumb", System.Data.DbType.Int64);
                command.Parameters.Add("fieldImage", System.Data.DbType.Int64);
                command.Parameters.Add("fieldAttribute", System.Data.DbType.Int64);

                command.Parameters["documentPath"].Value = documentPath;
                command.Parameters["folderName"].Value = folderName.ToString();
                // Stores the DateTime as its ToBinary Int64, which carries both ticks and kind;
                // every reader turns it back with GetInt64 and DateTime.FromBinary.
                command.Parameters["dtCreate"].Value = dtCreate.ToBinary();
                command.Parameters["fieldThumb"].Value = fieldThumb;
                command.Parameters["fieldImage"].Value = fieldImage;
                // The attribute enum is stored as its integer value and cast back to DocAttribute
                // when read.
                command.Parameters["fieldAttribute"].Value = (int)attribute;

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 挿入
        /// </summary>
        /// <param name="cacheInfo"></param>
        public void Insert(ContentsManager.CacheInfo cacheInfo)
        {
            // Writes every column from an existing CacheInfo, for example one read earlier with
            // getCacheInfo. As with the other Insert, an existing doc_file makes the insert throw.
            lock (updateLock)
            {
                var command = connection.CreateCommand();
                command.CommandText = "INSERT INTO t_cache_info"
                                        + "(doc_file, cache_folder_name, file_time, thumb, image,width,height,title_color,page_count,attribute) VALUES"
                                        + "(@documentPath, @folderName, @dtCreate, @fieldThumb, @fieldImage, @fieldwidth, @fieldheight, @fieldtitle_color, @fieldpage_count, @fieldAttribute)";
                command.Parameters.Add("documentPath", System.Data.DbType.String);
                command.Parameters.Add("folderName", System.Data.DbType.String);
                command.Parameters.Add("dtCreate", System.Data.DbType.Decimal);
                command.Parameters.Add("fieldThumb", System.Data.DbType.Int64);
                command.Parameters.Add("fieldImage", System.Data.DbType.Int64);
                command.Parameters.Add("fieldwidth", System.Data.DbType.Int64);
                command.Parameters.Add("fieldheight", System.Data.DbType.Int64);
                command.Parameters.Add("fieldtitle_color", System.Data.DbType.String);
                command.Parameters.Add("fieldpage_count", System.Data.DbType.Int64);
                command.Parameters.Add("fieldAttribute", System.Data.DbType.Int64);

                command.Parameters["documentPath"].Value = cacheInfo.DocumentPath;
                // FolderName is stored as it is held on CacheInfo, a string, while the other
                // Insert converts a Guid with ToString.
                command.Parameters["folderName"].Value = cacheInfo.FolderName;
                command.Parameters["dtCreate"].Value = cacheInfo.TimeStamp.ToBinary();
                command.Parameters["fieldThumb"].Value = cacheInfo.CreatedThumb;
                command.Parameters["fieldImage"].Value = cacheInfo.CreatedImage;
                command.Parameters["fieldwidth"].Value = cacheInfo.PageSize.Width;
                command.Parameters["fieldheight"].Value = cacheInfo.PageSize.Height;
                // A null title color is stored as an empty string, so the column stays a string
                // that getCacheInfo and GetTitleColor read with GetString.
                command.Parameters["fieldtitle_color"].Value = String.IsNullOrEmpty(cacheInfo.TitleColor) ? "" : cacheInfo.TitleColor;
                command.Parameters["fieldpage_count"].Value = cacheInfo.PageCount;
                command.Parameters["fieldAttribute"].Value = (int)cacheInfo.Attribute;

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// キャッシュ情報を取得する
        /// </summary>
        /// <param name="documentPath"></param>
        /// <returns></returns>
        public ContentsManager.CacheInfo GetCacheInfo(string documentPath)
        {
            // Returns null both when the connection is closed and, through getCacheInfo, when no
            // row matches the path.
            if (connection == null)
            {
                return null;
            }

            var command = connection.CreateCommand();
            // The column order here must match the ordinals that getCacheInfo reads.
            command.CommandText = "SELECT doc_file, cache_folder_name, file_time, thumb, image,width,height,page_count,attribute,title_color"
                                    + " FROM t_cache_info WHERE doc_file = @documentPath";
            command.Parameters.Add("documentPath", System.Data.DbType.String);
            command.Parameters["documentPath"].Value = documentPath;

            return getCacheInfo(command);
        }

        /// <summary>
        /// キャッシュ情報を取得する
        /// </summary>
        /// <param name="folderName"></param>
        /// <returns></returns>
        public ContentsManager.CacheInfo GetCacheInfo(Guid folderName)
        {
            // Looks the row up by cache folder name instead of by document path.
            if (connection == null)
            {
                return null;
            }

            var command = connection.CreateCommand();
            // Uses the same column order as the path lookup, because both share getCacheInfo.
            command.CommandText = "SELECT doc_file, cache_folder_name, file_time, thumb, image,width,height,page_count,attribute,title_color"
                                    + " FROM t_cache_info WHERE cache_folder_name = @folderName";
            command.Parameters.Add("folderName", System.Data.DbType.String);
            // Guid.ToString gives the same form that the Guid overload of Insert stores, so the
            // two match as text.
            command.Parameters["folderName"].Value = folderName.ToString();

            return getCacheInfo(command);
        }

        /// <summary>
        /// キャッシュ情報を取得する
        /// </summary>
        /// <param name="noOfDays"></param>
        /// <returns></returns>
        public List<ContentsManager.CacheInfo> GetCacheInfo(int noOfDays)
        {
            // Returns null when the connection is closed and an empty list when no row falls in
            // the window. Only path, folder name and timestamp are filled on each result.
            if (connection == null)
            {
                return null;
            }

            var result = new List<ContentsManager.CacheInfo>();

            var command = connection.CreateCommand();
            // The window runs from noOfDays before now up to now, with both ends written as
            // ToBinary values in the SQL text. For example, noOfDays = 7 selects rows whose stored
            // file_time lies between the binary form of seven days ago and that of now.
            command.CommandText = "SELECT doc_file, cache_folder_name, file_time FROM t_cache_info WHERE file_time"
                + " BETWEEN '" + DateTime.Now.AddDays(-noOfDays).ToBinary()
                + "' AND '" + DateTime.Now.ToBinary() + "'";

            using (var reader = command.ExecuteReader())
            {
                // HasRows guards the loop, so an empty result leaves the list empty.
                if (reader.HasRows == true)
                {
                    while (reader.Read())
                    {
                        var cacheInfo = new ContentsManager.CacheInfo();
                        cacheInfo.DocumentPath = reader.GetString(0);
                        cacheInfo.FolderName = reader.GetString(1);
                        cacheInfo.TimeStamp = DateTime.FromBinary(reader.GetInt64(2));

                        result.Add(cacheInfo);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// キャッシュ情報取得
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        private ContentsManager.CacheInfo getCacheInfo(SQLiteCommand command)
        {
            // Shared reader for both single-row GetCacheInfo overloads; the command must select
            // the ten columns in the order used below.
            if (connection == null)
            {
                return null;
            }

            ContentsManager.CacheInfo cacheInfo = null;

            using (var reader = command.ExecuteReader())
            {
                // Reads only the first row. A folder-name lookup that matches several rows
                // therefore returns just one of them.
                if (reader.HasRows == true)
                {
                    reader.Read();

                    cacheInfo = new ContentsManager.CacheInfo();
                    cacheInfo.DocumentPath = reader.GetString(0);
                    cacheInfo.FolderName = reader.GetString(1);
                    cacheInfo.TimeStamp = DateTime.FromBinary(reader.GetInt64(2));
                    // The flags are stored as integers, so any non-zero value reads back as true.
                    cacheInfo.CreatedThumb = reader.GetInt32(3) != 0 ? true : false;
                    cacheInfo.CreatedImage = reader.GetInt32(4) != 0 ? true : false;
                    // Width and height are stored as integers and widened to double for the WPF
                    // Size.
                    cacheInfo.PageSize = new Size((double)reader.GetInt32(5), (double)reader.GetInt32(6));
                    cacheInfo.PageCount = reader.GetInt32(7);
                    cacheInfo.Attribute = (ContentsManager.DocAttribute)reader.GetInt32(8);
                    // Reads the title color as a string, which relies on the column holding text
                    // and not NULL.
                    cacheInfo.TitleColor = reader.GetString(9);
                }
            }

            return cacheInfo;
        }

        /// <summary>
        /// 最終更新日時更新
        /// </summary>
        /// <param name="documentPath"></param>
        public void UpdateInfo(string documentPath, bool thumb, bool image)
        {
            // Refreshes the stored last-write time and both cache flags for a document row.
            // Nothing happens when the document file no longer exists, and nothing changes when no
            // row matches the path.
            int fieldThumb = thumb ? 1 : 0;
            int fieldImage = image ? 1 : 0;

            // The existence check is needed because the file's last-write time has to be read for
            // the new file_time.
            if (System.IO.File.Exists(documentPath))
            {
                lock (updateLock)
                {
                    // The time is read inside the lock, so it matches the moment the update is
                    // made.
                    DateTime dtCreate = System.IO.File.GetLastWriteTime(documentPath);

                    var command = connection.CreateCommand();
                    command.CommandText = "UPDATE t_cache_info SET file_time = @dtCreate "
                                            + ",thumb = @fieldThumb, image = @fieldImage WHERE doc_file = @documentPath";
                    command.Parameters.Add("dtCreate", System.Data.DbType.Decimal);
                    command.Parameters.Add("fieldThumb", System.Data.DbType.Int64);
                    command.Parameters.Add("fieldImage", System.Data.DbType.Int64);
                    command.Parameters.Add("documentPath", System.Data.DbType.String);

                    command.Parameters["dtCreate"].Value = dtCreate.ToBinary();
                    command.Parameters["fieldThumb"].Value = fieldThumb;
                    command.Parameters["fieldImage"].Value = fieldImage;
                    command.Parameters["documentPath"].Value = documentPath;

                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// キャッシュの【画像】情報のみ更新します
        /// </summary>
        /// <param name="documentPath">ドキュメント パス</param>
        /// <param name="image">画像</param>
        public void UpdateImageInfo(string documentPath, bool image, ContentsManager.DocAttribute attribute)
        {
            // Updates only the image flag, the attribute and file_time, leaving the thumbnail flag
            // as it was. This has no effect when the document file is missing.
            int fieldImage = image ? 1 : 0;

            if (System.IO.File.Exists(documentPath))
            {
                lock (updateLock)
                {
                    DateTime dtCreate = System.IO.File.GetLastWriteTime(documentPath);

                    var command = connection.CreateCommand();
                    // file_time is refreshed here too, so any cache update also records the
                    // document's current last-write time.
                    command.CommandText = "UPDATE t_cache_info SET file_time = @dtCreate "
                                            + ", image = @fieldImage, attribute = @fieldAttribute WHERE doc_file = @documentPath";
                    command.Parameters.Add("dtCreate", System.Data.DbType.Decimal);
                    command.Parameters.Add("fieldImage", System.Data.DbType.Int64);
                    command.Parameters.Add("documentPath", System.Data.DbType.String);
                    command.Parameters.Add("fieldAttribute", System.Data.DbType.Int64);

                    command.Parameters["dtCreate"].Value = dtCreate.ToBinary();
                    command.Parameters["fieldImage"].Value = fieldImage;
                    command.Parameters["documentPath"].Value = documentPath;
                    command.Parameters["fieldAttribute"].Value = (int)attribute;

                    command.ExecuteNonQuery();
                }
            }
        }



        /// <summary>
        /// キャッシュのサムネ情報のみ更新します
        /// </summary>
        /// <param name="documentPath"></param>
        /// <param name="thumb"></param>
        public void UpdateThumbInfo(string documentPath, bool thumb)
        {
            // Updates only the thumbnail flag and file_time, leaving the image flag and attribute
            // untouched. This is skipped when the document file does not exist.
            int fieldThumb = thumb ? 1 : 0;

            if (System.IO.File.Exists(documentPath))
            {
                lock (updateLock)
                {
                    DateTime dtCreate = System.IO.File.GetLastWriteTime(documentPath);

                    var command = connection.CreateCommand();
                    command.CommandText = "UPDATE t_cache_info SET file_time = @dtCreate "
                                            + ", thumb = @fieldThumb WHERE doc_file = @documentPath";
                    command.Parameters.Add("dtCreate", System.Data.DbType.Decimal);
                    command.Parameters.Add("fieldThumb", System.Data.DbType.Int64);
                    command.Parameters.Add("documentPath", System.Data.DbType.String);

                    command.Parameters["dtCreate"].Value = dtCreate.ToBinary();
                    command.Parameters["fieldThumb"].Value = fieldThumb;
                    command.Parameters["documentPath"].Value = documentPath;

                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// タイトル色
        /// </summary>
        /// <param name="documentPath"></param>
        /// <param name="titleColor"></param>
        public void UpdateTitleColor(string documentPath, System.Windows.Media.Color titleColor)
        {
            // Unlike the other updates, this does not check that the document file exists and does
            // not change file_time.
            lock (updateLock)
            {
                var command = connection.CreateCommand();
                command.CommandText = "UPDATE t_cache_info SET title_color = @titleColor"
                                            + "  WHERE doc_file = @documentPath";
                command.Parameters.Add("titleColor", System.Data.DbType.String);
                command.Parameters.Add("documentPath", System.Data.DbType.String);

                // Color.ToString produces the WPF hex form, such as #FF112233, which GetTitleColor
                // parses back with ColorConverter.
                command.Parameters["titleColor"].Value = titleColor.ToString();
                command.Parameters["documentPath"].Value = documentPath;

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// カスタム属性情報を更新
        /// </summary>
        /// <param name="documentPath"></param>
        /// <param name="attributeType"></param>
        /// <param name="attributeValue"></param>
        public void UpdateCustomAttribute(string documentPath, string attributeType, string attributeValue)
        {
            // REPLACE in SQLite deletes any row with the same (doc_file, attribute_name) key
            // before inserting, so calling this again for the same name overwrites the value
            // instead of failing.
            lock (updateLock)
            {
                var command = connection.CreateCommand();
                command.CommandText = "REPLACE into "
                                        + " t_attribute_info (doc_file , attribute_name , attribute_value) values "
                                        + "(@documentPath, @attributeType, @attributeValue)";
                command.Parameters.Add("attributeValue", System.Data.DbType.String);
                command.Parameters.Add("documentPath", System.Data.DbType.String);
                command.Parameters.Add("attributeType", System.Data.DbType.String);

                command.Parameters["attributeValue"].Value = attributeValue;
                command.Parameters["documentPath"].Value = documentPath;
                command.Parameters["attributeType"].Value = attributeType;

                // Any failure is swallowed, so the caller gets no sign of whether the value was
                // stored.
                try
                {
                    command.ExecuteNonQuery();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// ページ数を更新
        /// </summary>
        /// <param name="documentPath"></param>
        /// <param name="pageCount"></param>
        public void UpdatePageCount(string documentPath, int pageCount)
        {
            // Sets page_count on an existing row only; no row is created when the path is not in
            // t_cache_info.
            lock (updateLock)
            {
                var command = connection.CreateCommand();
                command.CommandText = "UPDATE t_cache_info SET page_count = @pagecount"
                                            + "  WHERE doc_file = @documentPath";
                command.Parameters.Add("pagecount", System.Data.DbType.Int64);
                command.Parameters.Add("documentPath", System.Data.DbType.String);

                command.Parameters["pagecount"].Value = pageCount;
                command.Parameters["documentPath"].Value = documentPath;

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 取得
        /// </summary>
        /// <param name="documentPath"></param>
        public System.Windows.Media.Color? GetTitleColor(string documentPath)
        {
            // Returns null when the connection is closed, when no row matches, or when the stored
            // color is empty.
            if (connection == null)
            {
                return null;
            }

            System.Windows.Media.Color? result = null;

            var command = connection.CreateCommand();
            command.CommandText = "SELECT title_color FROM t_cache_info WHERE doc_file = @documentPath";
            command.Parameters.Add("documentPath", System.Data.DbType.String);
            command.Parameters["documentPath"].Value = documentPath;

            using (var reader = command.ExecuteReader())
            {
                if (reader.HasRows == true)
                {
                    reader.Read();
                    var colorString = reader.GetString(0);

                    if (String.IsNullOrEmpty(colorString) == false)
                    {
                        // ConvertFromString parses the text written by UpdateTitleColor and
                        // returns an object that is then unboxed to Color; text it cannot parse
                        // makes it throw, and nothing here catches that.
                        var color = System.Windows.Media.ColorConverter.ConvertFromString(colorString);

                        if (color != null)
                        {
                            result = (System.Windows.Media.Color)color;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// カスタム属性を取得
        /// </summary>
        /// <param name="documentPath"></param>
        /// <param name="attributeType"></param>
        /// <returns></returns>
        public string GetCustomAttribute(string documentPath, string attributeType)
        {
            // Returns the value for one attribute name, or null when the connection is closed, no
            // row matches, or the query throws.
            if (connection == null)
            {
                return null;
            }
            var command = connection.CreateCommand();
            command.CommandText = "SELECT attribute_value FROM t_attribute_info WHERE doc_file = @documentPath"
                                        + " AND attribute_name = @attributeType";
            command.Parameters.Add("documentPath", System.Data.DbType.String);
            command.Parameters.Add("attributeType", System.Data.DbType.String);

            command.Parameters["documentPath"].Value = documentPath;
            command.Parameters["attributeType"].Value = attributeType;

            try
            {
                using (var reader = command.ExecuteReader())
                {
                    if (reader.HasRows == true)
                    {
                        reader.Read();

                        // Returns from inside the using block, so the reader is still disposed.
                        return reader.GetString(0);

                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// カスタム属性を取得
        /// </summary>
        /// <param name="documentPath"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetCustomAttributes(string documentPath)
        {
            // Returns null when the connection is closed; otherwise a dictionary from attribute
            // name to value, empty when the document has none.
            if (connection == null)
            {
                return null;
            }

            var command = connection.CreateCommand();
            command.CommandText = "SELECT attribute_name, attribute_value FROM t_attribute_info WHERE doc_file = @documentPath";
            command.Parameters.Add("documentPath", System.Data.DbType.String);

            command.Parameters["documentPath"].Value = documentPath;
            Dictionary<string, string> result = new Dictionary<string, string>();
            // Errors are swallowed, so a failure partway through leaves whatever pairs were read
            // before it.
            try
            {
                using (var reader = command.ExecuteReader())
                {
                    if (reader.HasRows == true)
                    {
                        while (reader.Read())
                        {
                            // The composite primary key prevents the same name appearing twice for
                            // one document, so Add does not meet a duplicate key here.
                            result.Add(reader.GetString(0), reader.GetString(1));
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return result;
        }


        /// <summary>
        /// 取得
        /// </summary>
        /// <param name="documentPath"></param>
        /// <returns></returns>
        public Size GetPageSize(string documentPath)
        {
            // A closed connection gives a 0 by 0 Size, while a missing row gives Size.Empty, so
            // callers can tell the two cases apart.
            if (connection == null)
            {
                return new System.Windows.Size();
            }

            var command = connection.CreateCommand();
            command.CommandText = "SELECT width, height FROM t_cache_info WHERE doc_file = @documentPath";
            command.Parameters.Add("documentPath", System.Data.DbType.String);
            command.Parameters["documentPath"].Value = documentPath;

            // Size.Empty in WPF has negative-infinity width and height, unlike a zero-sized page.
            var result = Size.Empty;

            using (var reader = command.ExecuteReader())
            {
                if (reader.HasRows == true)
                {
                    reader.Read();

                    result = new Size((double)reader.GetInt32(0), (double)reader.GetInt32(1));
                }
            }

            return result;
        }

        /// <summary>
        /// ページの情報を更新
        /// </summary>
        /// <param name="documentPath"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        public void UpdatePageSize(string documentPath, int width, int height)
        {
            // Stores the page dimensions as integers on an existing row; no row is created when
            // the path is unknown.
            lock (updateLock)
            {
                var command = connection.CreateCommand();
                command.CommandText = "UPDATE t_cache_info SET width = @width, height = @height"
                                            + "  WHERE doc_file = @documentPath";
                command.Parameters.Add("documentPath", System.Data.DbType.String);
                command.Parameters.Add("width", System.Data.DbType.Int64);
                command.Parameters.Add("height", System.Data.DbType.Int64);

                command.Parameters["documentPath"].Value = documentPath;
                command.Parameters["width"].Value = width;
                command.Parameters["height"].Value = height;

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// ドキュメントの名称を変更した際の処理②
        /// ドキュメントの名称を変更されるとcache.db内のt_cache_infoに受渡されるパス(doc_file)が
        /// old_fileNameのままになり、プレビューが失敗する。そのため、DBのパスを書き換える処理を行う。
        /// </summary>
        /// <param name="oldDocumentPath"></param>
        /// <param name="newDocumentpath"></param>
        public bool UpdateFilePath(string oldDocumentPath, string newDocumentpath)
        {
            // Rewrites doc_file in t_cache_info from the old path to the new one and reports
            // whether the statement ran without an exception. It returns true even when no row had
            // the old path.
            lock (updateLock)
            {
                var result = false;

                try
                {
                    // Only t_cache_info is changed; rows in t_attribute_info stay under the old
                    // path.
                    var command = connection.CreateCommand();
                    command.CommandText = "UPDATE t_cache_info SET doc_file = @newDocumentpath "
                                                + "WHERE doc_file = @oldDocumentPath";
                    command.Parameters.Add("newDocumentpath", System.Data.DbType.String);
                    command.Parameters.Add("oldDocumentPath", System.Data.DbType.String);

                    command.Parameters["newDocumentpath"].Value = newDocumentpath;
                    command.Parameters["oldDocumentPath"].Value = oldDocumentPath;

                    // A new path that already has a row breaks the doc_file primary key; the
                    // exception is logged and the method returns false.
                    command.ExecuteNonQuery();

                    result = true;

                }
                catch (Exception ex)
                {
                    General.Logger.Exception(ex, General.Logger.ClientMethodType.contentsControl);
                }

                return result;
            
            }
        }

        /// <summary>
        /// 全初期化
        /// </summary>
        public void AllClear()
        {
            // Empties both tables but keeps their structure; the file keeps its size on disk until
            // Vaqume runs.
            lock (updateLock)
            {
                var command = connection.CreateCommand();
                command.CommandText = "DELETE FROM t_cache_info";
                command.ExecuteNonQuery();

                var subCommand = connection.CreateCommand();
                subCommand.CommandText = "DELETE FROM t_attribute_info";
                subCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// フォルダ存在確認
        /// </summary>
        /// <param name="folderName"></param>
        /// <returns>true:存在する、false:存在しない</returns>
        public bool FolderExists(string folderName)
        {
            // True when at least one cache row uses the given folder name. The query reads no
            // column value, since HasRows alone gives the result.
            bool result = false;

            var command = connection.CreateCommand();
            command.CommandText = "SELECT thumb FROM t_cache_info WHERE cache_folder_name = @folderName";
            command.Parameters.Add("folderName", System.Data.DbType.String);
            // The folder name is matched as text, so it must be in the same string form that the
            // Insert methods stored.
            command.Parameters["folderName"].Value = folderName;

            using (var reader = command.ExecuteReader())
            {
                result = reader.HasRows;
            }

            return result;
        }

        /// <summary>
        /// t_cache_infoにあるのに、ドキュメントが存在しなくなっていた時に消す
        /// </summary>
        /// <param name="documentPath"></param>
        public void DeleteRecord(string documentPath)
        {
            // Removes the document's cache row and all of its custom attributes in two statements;
            // each one simply affects no rows when nothing matches.
            lock (updateLock)
            {
                var command = connection.CreateCommand();
                command.CommandText = "DELETE FROM t_cache_info WHERE doc_file = @documentPath";
                command.Parameters.Add("documentPath", System.Data.DbType.String);
                command.Parameters["documentPath"].Value = documentPath;

                command.ExecuteNonQuery();

                var attrComamnd = connection.CreateCommand();
                attrComamnd.CommandText = "DELETE FROM t_attribute_info WHERE doc_file = @documentPath";
                attrComamnd.Parameters.Add("documentPath", System.Data.DbType.String);
                attrComamnd.Parameters["documentPath"].Value = documentPath;

                attrComamnd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// ドキュメント一覧情報を取得する
        /// </summary>
        /// <returns></returns>
        public List<ContentsManager.CacheInfo> GetDocmentList()
        {
            // Lists every cache row with only path, folder name, timestamp and the two flags
            // filled; size, page count, attribute and title color keep their CacheInfo defaults.
            var result = new List<ContentsManager.CacheInfo>();

            var command = connection.CreateCommand();
            command.CommandText = "SELECT doc_file, cache_folder_name, file_time, thumb, image FROM t_cache_info";

            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var cacheInfo = new ContentsManager.CacheInfo();
                    cacheInfo.DocumentPath = reader.GetString(0);
                    cacheInfo.FolderName = reader.GetString(1);
                    cacheInfo.TimeStamp = DateTime.FromBinary(reader.GetInt64(2));
                    cacheInfo.CreatedThumb = reader.GetInt32(3) != 0 ? true : false;
                    cacheInfo.CreatedImage = reader.GetInt32(4) != 0 ? true : false;

                    result.Add(cacheInfo);
                }
            }

            return result;
        }

        /// <summary>
        /// vaqume SQLコマンドを実行
        /// </summary>
        public void Vaqume()
        {
            // VACUUM rebuilds the database file to reclaim space left by deletes such as AllClear
            // and DeleteRecord; it runs under the lock so no other write interleaves.
            lock (updateLock)
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "vacuum;";
                    command.ExecuteNonQuery();
                }
            }
        }

        #endregion


        #region バックアップ

        /// <summary>
        /// バックアップを実施します
        /// </summary>
        public void BackUp(string rootFolderPath)
        {
            // Any failure while listing, deleting or copying is logged and swallowed, so Close
            // still finishes when a backup fails.
            try
            {
                // A backup is made only when cache.db exists in the folder; otherwise the method
                // does nothing.
                var dbPath = Path.Combine(rootFolderPath, DB_NAME);

                //ファイルが在る時のみ
                if (System.IO.File.Exists(dbPath) == true)
                {
                    //cache.dbは削除しない

                    var paths = Directory.GetFiles(rootFolderPath, "backup*.db");

                    //最大数を超えているときは、古いバックアップファイルを削除
                    if (paths.Length >= BACKUP_MAX_COUNT)
                    {
                        // The fixed-width timestamp names make a reverse name sort run from newest
                        // to oldest.
                        Array.Sort(paths);
                        Array.Reverse(paths);

                        // Deletes everything from index BACKUP_MAX_COUNT - 1 on, keeping the four
                        // newest. For example, seven backups lose indices 4, 5 and 6, and the copy
                        // below brings the count back to five.
                        for (int i = BACKUP_MAX_COUNT - 1; i < paths.Length; i++) //i=Max-1
                        {
                            System.IO.File.Delete(paths[i]);
                        }
                    }

                    var time = System.DateTime.Now;
                    // Millisecond precision in the name keeps two backups taken in the same second
                    // from having the same name; File.Copy throws if the name already exists.
                    var fileName = "backup" + time.ToString("yyyyMMddHHmmssfff") + ".db";

                    //ファイルコピーを行う
                    System.IO.File.Copy(dbPath, Path.Combine(rootFolderPath, fileName));
                }
            }
            catch (Exception ex)
            {
                // Logging is the only sign of a failed backup, because the method returns nothing.
                General.Logger.Exception(ex, General.Logger.ClientMethodType.contentsControl);
            }

        }

        #endregion
    }
}
