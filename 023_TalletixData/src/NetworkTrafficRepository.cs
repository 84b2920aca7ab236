/*
 * Stores captured HTTP traffic as rows in the SQLite table network_traffic, while request and
 * response bodies go to gzip files under a capture directory and each row keeps only their
 * relative paths and uncompressed sizes. Construction creates that directory and brings the table
 * to the current schema, moving rows out of an older layout that held a RequestBody BLOB column.
 * Inserts write the body files first, filling in the entry's path and size fields, then bind the
 * entry to a row. Search returns rows without bodies, while GetById reads the bodies back from
 * disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Talletix.Data
{
    public class NetworkTrafficRepository : INetworkTrafficRepository
    {
        /// <summary>
        /// Every SQL statement here runs inside a callback passed to _db.ExecuteLocked.
        /// </summary>
        private readonly SqliteDatabase _db;
        /// <summary>
        /// Root folder for body files; row paths are relative to it and are joined back with
        /// Path.Combine on read and delete.
        /// </summary>
        private readonly string _captureBasePath;

        public NetworkTrafficRepository(SqliteDatabase db, string captureBasePath)
        {
            _db = db;
            _captureBasePath = captureBasePath;
            // The directory is created before any insert, and the table is migrated or created
            // here, so the repository is usable as soon as the constructor returns.
            Directory.CreateDirectory(_captureBasePath);
            MigrateOrCreateTable();
        }

        private void MigrateOrCreateTable()
        {
            _db.ExecuteLocked(() =>
            {
                // 1. 检查表是否已存在
                bool tableExists = false;
                using (var checkCmd = _db.CreateCommand("SELECT count(*) FROM sqlite_master WHERE type='table' AND name='network_traffic'"))
                {
                    tableExists = Convert.ToInt32(checkCmd.ExecuteScalar()) > 0;
                }

                // 2. 旧数据迁移
                bool hasOldColumn = false;
                if (tableExists)
                {
                    using (var pragmaCmd = _db.CreateCommand("PRAGMA table_info(network_traffic)"))
                    using (var reader = pragmaCmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var colName = reader.GetString(1);
                            var colType = reader.GetString(2).ToUpperInvariant();
                            if (colName == "RequestBody" && colType == "BLOB")
                            {
                                hasOldColumn = true;
                                break;
                            }
                        }
                    }
                }

                // An existing table without the old BLOB column is left as it is, and only its
                // indexes are ensured below.
                if (hasOldColumn)
                {
                    // Renaming frees the name network_traffic so that CreateNewTable can build the
                    // current schema under it.
                    using (var cmd = _db.CreateCommand("ALTER TABLE network_traffic RENAME TO network_traffic_old"))
                    { cmd.ExecuteNonQuery(); }
                    
                    CreateNewTable();
                    
                    // Only metadata columns are copied: body bytes from the old layout are not
                    // carried over, so migrated rows get NULL body paths and zero body sizes from
                    // the column defaults.
                    using (var cmd = _db.CreateCommand(@"
                    INSERT INTO network_traffic (Id, TabId, TabName, Timestamp, Method, Url,
                        RequestHeaders, RequestBodyTruncated, ResponseStatusCode, ResponseReasonPhrase,
                        ResponseHeaders, ResponseBodyTruncated, ContentType, ContentLength,
                        ResourceType, Initiator, DurationMs)
                    SELECT Id, TabId, TabName, Timestamp, Method, Url,
                        RequestHeaders, RequestBodyTruncated, ResponseStatusCode, ResponseReasonPhrase,
                        ResponseHeaders, ResponseBodyTruncated, ContentType, ContentLength,
                        ResourceType, Initiator, DurationMs
                    FROM network_traffic_old"))
                    { cmd.ExecuteNonQuery(); }
                    
                    // Dropping the old table also drops any indexes that moved with it on rename,
                    // so CreateIndexes, which runs after this, is not skipped by IF NOT EXISTS
                    // finding a same-named index.
                    using (var cmd = _db.CreateCommand("DROP TABLE network_traffic_old"))
                    { cmd.ExecuteNonQuery(); }
                }
                else if (!tableExists)
                {
                    CreateNewTable();
                }

                // 3. 确保索引存在 (无论表是新建、迁移还是原本就存在)
                CreateIndexes();
            });
        }

        private void CreateNewTable()
        {
            // Paths and sizes replace the old body BLOBs; text columns default to '' or '{}' so
            // rows read back with GetString do not hit NULL in the NOT NULL columns.
            using var cmd = _db.CreateCommand(@"
                CREATE TABLE IF NOT EXISTS network_traffic (
                    Id TEXT PRIMARY KEY,
                    TabId TEXT NOT NULL DEFAULT '',
                    TabName TEXT NOT NULL DEFAULT '',
                    Timestamp TEXT NOT NULL,
                    Method TEXT NOT NULL DEFAULT '',
                    Url TEXT NOT NULL DEFAULT '',
                    RequestHeaders TEXT NOT NULL DEFAULT '{}',
                    RequestBodyPath TEXT,
                    RequestBodySize INTEGER NOT NULL DEFAULT 0,
                    RequestBodyTruncated INTEGER NOT NULL DEFAULT 0,
                    ResponseStatusCode INTEGER NOT NULL DEFAULT 0,
                    ResponseReasonPhrase TEXT,
                    ResponseHeaders TEXT NOT NULL DEFAULT '{}',
                    ResponseBodyPath TEXT,
                    ResponseBodySize INTEGER NOT NULL DEFAULT 0,
                    ResponseBodyTruncated INTEGER NOT NULL DEFAULT 0,
                    ContentType TEXT,
                    ContentLength INTEGER NOT NULL DEFAULT 0,
                    ResourceType TEXT NOT NULL DEFAULT 'Other',
                    Initiator TEXT,
                    DurationMs INTEGER NOT NULL DEFAULT 0
                )");
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Indexes cover the columns that Search filters or sorts on; every statement uses IF NOT
        /// EXISTS, so running this on each startup is harmless.
        /// </summary>
        private void CreateIndexes()
        {
            using var cmd1 = _db.CreateCommand("CREATE INDEX IF NOT EXISTS idx_traffic_url ON network_traffic(Url)");
            cmd1.ExecuteNonQuery();
            using var cmd2 = _db.CreateCommand("CREATE INDEX IF NOT EXISTS idx_traffic_timestamp ON network_traffic(Timestamp)");
            cmd2.ExecuteNonQuery();
            using var cmd3 = _db.CreateCommand("CREATE INDEX IF NOT EXISTS idx_traffic_tabid ON network_traffic(TabId)");
            cmd3.ExecuteNonQuery();
            using var cmd4 = _db.CreateCommand("CREATE INDEX IF NOT EXISTS idx_traffic_method ON network_traffic(Method)");
            cmd4.ExecuteNonQuery();
            using var cmd5 = _db.CreateCommand("CREATE INDEX IF NOT EXISTS idx_traffic_status ON network_traffic(ResponseStatusCode)");
            cmd5.ExecuteNonQuery();
        }

        public void Insert(NetworkTrafficEntry entry)
        {
            // Body files are written before the database call, and PrepareBodyFiles sets the path
            // fields that InsertCore then binds.
            PrepareBodyFiles(entry);
            _db.ExecuteLocked(() =>
            {
                InsertCore(entry, null);
            });
        }

        public void InsertBatch(IReadOnlyList<NetworkTrafficEntry> entries)
        {
            // An empty list returns at once, with no files written and no transaction opened.
            if (entries.Count == 0) return;

            // 在锁外写入 blob 文件
            foreach (var entry in entries)
                PrepareBodyFiles(entry);

            _db.ExecuteLocked(() =>
            {
                // All rows go in under one transaction; if any insert throws, the transaction is
                // disposed without Commit and none of the batch's rows are kept, though the body
                // files already written stay on disk.
                using var transaction = _db.Connection.BeginTransaction();
                foreach (var entry in entries)
                    InsertCore(entry, transaction);
                transaction.Commit();
            });
        }

        /// <summary>将 body 二进制写入 gz 文件并设置路径字段</summary>
        private void PrepareBodyFiles(NetworkTrafficEntry entry)
        {
            // Null or zero-length bodies get no file, leaving the path null and the size at
            // whatever the entry already held.
            if (entry.RequestBody is { Length: > 0 })
            {
                entry.RequestBodyPath = GetBodyPath(entry.Timestamp, entry.Id, "req");
                // The stored size is the uncompressed byte count, not the size of the .gz file.
                entry.RequestBodySize = entry.RequestBody.Length;
                WriteGzipFile(Path.Combine(_captureBasePath, entry.RequestBodyPath), entry.RequestBody);
            }
            if (entry.ResponseBody is { Length: > 0 })
            {
                entry.ResponseBodyPath = GetBodyPath(entry.Timestamp, entry.Id, "res");
                entry.ResponseBodySize = entry.ResponseBody.Length;
                WriteGzipFile(Path.Combine(_captureBasePath, entry.ResponseBodyPath), entry.ResponseBody);
            }
        }

        /// <summary>写入数据库行（不含 body 二进制，body 已通过 gz 文件存储）</summary>
        private void InsertCore(NetworkTrafficEntry entry, SqliteTransaction? transaction)
        {
            using var cmd = _db.CreateCommand(@"
                INSERT INTO network_traffic (Id, TabId, TabName, Timestamp, Method, Url,
                    RequestHeaders, RequestBodyPath, RequestBodySize, RequestBodyTruncated,
                    ResponseStatusCode, ResponseReasonPhrase, ResponseHeaders, ResponseBodyPath, ResponseBodySize, ResponseBodyTruncated,
                    ContentType, ContentLength, ResourceType, Initiator, DurationMs)
                VALUES (@Id, @TabId, @TabName, @Timestamp, @Method, @Url,
                    @RequestHeaders, @RequestBodyPath, @RequestBodySize, @RequestBodyTruncated,
                    @ResponseStatusCode, @ResponseReasonPhrase, @ResponseHeaders, @ResponseBodyPath, @ResponseBodySize, @ResponseBodyTruncated,
                    @ContentType, @ContentLength, @ResourceType, @Initiator, @DurationMs)");
            // A null transaction is valid here and makes the command run on its own, as Insert
            // does.
            cmd.Transaction = transaction;
            BindEntry(cmd, entry);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Filters are optional and combined with AND; rows come back without body bytes or body
        /// paths, since those columns are not selected.
        /// </summary>
        public IEnumerable<NetworkTrafficEntry> Search(
            string? urlPattern,
            string? method,
            int? statusMin,
            int? statusMax,
            string? contentType,
            string? tabId,
            DateTime? from,
            DateTime? to,
            int skip,
            int take,
            string? sortBy = null,
            bool ascending = false)
        {
            return _db.ExecuteLocked(() =>
            {
                // The body path and size columns are left out on purpose, and
                // ReadEntryWithoutBodies reads only the columns named here.
                var sql = "SELECT Id, TabId, TabName, Timestamp, Method, Url, RequestHeaders, RequestBodyTruncated, ResponseStatusCode, ResponseReasonPhrase, ResponseHeaders, ResponseBodyTruncated, ContentType, ContentLength, ResourceType, Initiator, DurationMs FROM network_traffic";

                var conditions = new List<string>();
                // Whitespace-only URL patterns are ignored, while the other string filters are
                // ignored only when null or empty; the same checks are repeated below so each
                // condition gets its parameter.
                if (!string.IsNullOrWhiteSpace(urlPattern))
                    conditions.Add("Url LIKE @UrlPattern");
                // COLLATE NOCASE makes a filter of "get" match rows stored as "GET".
                if (!string.IsNullOrEmpty(method))
                    conditions.Add("Method = @Method COLLATE NOCASE");
                // Both status bounds are inclusive, so statusMin 400 and statusMax 499 select the
                // 4xx responses.
                if (statusMin.HasValue)
                    conditions.Add("ResponseStatusCode >= @StatusMin");
                if (statusMax.HasValue)
                    conditions.Add("ResponseStatusCode <= @StatusMax");
                if (!string.IsNullOrEmpty(contentType))
                    conditions.Add("ContentType LIKE @ContentType");
                if (!string.IsNullOrEmpty(tabId))
                    conditions.Add("TabId = @TabId");
                // Timestamps are compared as text in round-trip "o" format, the same format
                // BindEntry writes, so the bounds work by string order.
                if (from.HasValue)
                    conditions.Add("Timestamp >= @From");
                if (to.HasValue)
                    conditions.Add("Timestamp <= @To");

                if (conditions.Count > 0)
                    sql += " WHERE " + string.Join(" AND ", conditions);

                // Only column names from this fixed map reach the SQL text; any other sortBy
                // value, including null, sorts by Timestamp.
                var orderColumn = sortBy switch
                {
                    "url" => "Url",
                    "status" => "ResponseStatusCode",
                    "size" => "ContentLength",
                    "duration" => "DurationMs",
                    "method" => "Method",
                    _ => "Timestamp"
                };
                // By default the order is descending, so the newest rows come first when sorting
                // by time.
                var direction = ascending ? "ASC" : "DESC";

                // Take and Skip are bound as parameters; for example, take 50 with skip 100
                // returns the third page of 50.
                sql += $" ORDER BY {orderColumn} {direction} LIMIT @Take OFFSET @Skip";

                using var cmd = _db.CreateCommand(sql);
                if (!string.IsNullOrWhiteSpace(urlPattern))
                    cmd.Parameters.AddWithValue("@UrlPattern", $"%{urlPattern}%");
                if (!string.IsNullOrEmpty(method))
                    cmd.Parameters.AddWithValue("@Method", method);
                if (statusMin.HasValue)
                    cmd.Parameters.AddWithValue("@StatusMin", statusMin.Value);
                if (statusMax.HasValue)
                    cmd.Parameters.AddWithValue("@StatusMax", statusMax.Value);
                if (!string.IsNullOrEmpty(contentType))
                    cmd.Parameters.AddWithValue("@ContentType", $"%{contentType}%");
                if (!string.IsNullOrEmpty(tabId))
                    cmd.Parameters.AddWithValue("@TabId", tabId);
                if (from.HasValue)
                    cmd.Parameters.AddWithValue("@From", from.Value.ToString("o"));
                if (to.HasValue)
                    cmd.Parameters.AddWithValue("@To", to.Value.ToString("o"));
                cmd.Parameters.AddWithValue("@Take", take);
                cmd.Parameters.AddWithValue("@Skip", skip);

                var results = new List<NetworkTrafficEntry>();
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    results.Add(ReadEntryWithoutBodies(reader));
                }
                return results;
            });
        }

        public NetworkTrafficEntry? GetById(string id)
        {
            return _db.ExecuteLocked(() =>
            {
                // SELECT * is needed here because ReadFullEntry reads the body path and size
                // columns that Search leaves out.
                using var cmd = _db.CreateCommand("SELECT * FROM network_traffic WHERE Id = @Id");
                cmd.Parameters.AddWithValue("@Id", id);
                using var reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    return ReadFullEntry(reader);
                }
                // A missing id gives null rather than an exception.
                return null;
            });
        }

        public int DeleteOlderThan(DateTime cutoff)
        {
            // 先查询需要删除的记录的 body 文件路径
            var (count, pathPairs) = _db.ExecuteLocked(() =>
            {
                // The body paths are collected inside the same callback as the delete, so the list
                // matches the rows that callback removes.
                var pathPairs = new List<(string?, string?)>();
                using (var selectCmd = _db.CreateCommand("SELECT RequestBodyPath, ResponseBodyPath FROM network_traffic WHERE Timestamp < @Cutoff"))
                {
                    selectCmd.Parameters.AddWithValue("@Cutoff", cutoff.ToString("o"));
                    using var reader = selectCmd.ExecuteReader();
                    while (reader.Read())
                    {
                        string? reqPath = reader.IsDBNull(0) ? null : reader.GetString(0);
                        string? resPath = reader.IsDBNull(1) ? null : reader.GetString(1);
                        pathPairs.Add((reqPath, resPath));
                    }
                }
                using var deleteCmd = _db.CreateCommand("DELETE FROM network_traffic WHERE Timestamp < @Cutoff");
                deleteCmd.Parameters.AddWithValue("@Cutoff", cutoff.ToString("o"));
                // The returned count is the number of rows deleted, whether or not their body
                // files existed.
                return (deleteCmd.ExecuteNonQuery(), pathPairs);
            });
            // 锁外删除 body 文件
            foreach (var (reqPath, resPath) in pathPairs)
                DeleteBodyFiles(reqPath, resPath);
            // Body files go first so their date folders can be empty by the time they are checked
            // here.
            CleanEmptyDateFolders();
            return count;
        }

        public int Clear()
        {
            // The row count is returned after the wipe; a failure while deleting folders is
            // swallowed and does not change it.
            var count = _db.ExecuteLocked(() =>
            {
                using var cmd = _db.CreateCommand("DELETE FROM network_traffic");
                return cmd.ExecuteNonQuery();
            });
            // 清理捕获目录
            try
            {
                if (Directory.Exists(_captureBasePath))
                {
                    // Only subdirectories (the per-date body folders) are removed; files placed
                    // directly in the capture root are kept.
                    foreach (var dir in Directory.GetDirectories(_captureBasePath))
                        Directory.Delete(dir, recursive: true);
                }
            }
            catch { }
            return count;
        }

        public int Count()
        {
            return _db.ExecuteLocked(() =>
            {
                using var cmd = _db.CreateCommand("SELECT COUNT(*) FROM network_traffic");
                return Convert.ToInt32(cmd.ExecuteScalar());
            });
        }

        public long GetTotalBodySize()
        {
            return _db.ExecuteLocked(() =>
            {
                // Sums the uncompressed sizes saved by PrepareBodyFiles, not the space the .gz
                // files take; COALESCE turns an empty table's NULL sums into 0.
                using var cmd = _db.CreateCommand(
                    "SELECT COALESCE(SUM(RequestBodySize),0) + COALESCE(SUM(ResponseBodySize),0) FROM network_traffic");
                return Convert.ToInt64(cmd.ExecuteScalar());
            });
        }

        /// <summary>
        /// Nullable fields are bound as DBNull, header dictionaries as JSON text, booleans as 0 or
        /// 1, and the timestamp in round-trip "o" format.
        /// </summary>
        private static void BindEntry(SqliteCommand cmd, NetworkTrafficEntry entry)
        {
            cmd.Parameters.AddWithValue("@Id", entry.Id);
            cmd.Parameters.AddWithValue("@TabId", entry.TabId);
            cmd.Parameters.AddWithValue("@TabName", entry.TabName);
            cmd.Parameters.AddWithValue("@Timestamp", entry.Timestamp.ToString("o"));
            cmd.Parameters.AddWithValue("@Method", entry.Method);
            cmd.Parameters.AddWithValue("@Url", entry.Url);
            cmd.Parameters.AddWithValue("@RequestHeaders", JsonSerializer.Serialize(entry.RequestHeaders));
            cmd.Parameters.AddWithValue("@RequestBodyPath", (object?)entry.RequestBodyPath ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@RequestBodySize", entry.RequestBodySize);
            cmd.Parameters.AddWithValue("@RequestBodyTruncated", entry.RequestBodyTruncated ? 1 : 0);
            cmd.Parameters.AddWithValue("@ResponseStatusCode", entry.ResponseStatusCode);
            cmd.Parameters.AddWithValue("@ResponseReasonPhrase", (object?)entry.ResponseReasonPhrase ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ResponseHeaders", JsonSerializer.Serialize(entry.ResponseHeaders));
            cmd.Parameters.AddWithValue("@ResponseBodyPath", (object?)entry.ResponseBodyPath ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ResponseBodySize", entry.ResponseBodySize);
            cmd.Parameters.AddWithValue("@ResponseBodyTruncated", entry.ResponseBodyTruncated ? 1 : 0);
            cmd.Parameters.AddWithValue("@ContentType", (object?)entry.ContentType ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ContentLength", entry.ContentLength);
            cmd.Parameters.AddWithValue("@ResourceType", entry.ResourceType);
            cmd.Parameters.AddWithValue("@Initiator", (object?)entry.Initiator ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@DurationMs", entry.DurationMs);
        }

        /// <summary>
        /// Columns are found by name, so this works on any reader whose query selects at least
        /// these columns; body bytes are set to null.
        /// </summary>
        private static NetworkTrafficEntry ReadEntryWithoutBodies(SqliteDataReader reader)
        {
            return new NetworkTrafficEntry
            {
                Id = reader.GetString(reader.GetOrdinal("Id")),
                TabId = reader.GetString(reader.GetOrdinal("TabId")),
                TabName = reader.GetString(reader.GetOrdinal("TabName")),
                Timestamp = DateTime.Parse(reader.GetString(reader.GetOrdinal("Timestamp"))),
                Method = reader.GetString(reader.GetOrdinal("Method")),
                Url = reader.GetString(reader.GetOrdinal("Url")),
                RequestHeaders = DeserializeHeaders(reader.GetString(reader.GetOrdinal("RequestHeaders"))),
                RequestBodyTruncated = reader.GetInt32(reader.GetOrdinal("RequestBodyTruncated")) != 0,
                ResponseStatusCode = reader.GetInt32(reader.GetOrdinal("ResponseStatusCode")),
                ResponseReasonPhrase = reader.IsDBNull(reader.GetOrdinal("ResponseReasonPhrase")) ? null : reader.GetString(reader.GetOrdinal("ResponseReasonPhrase")),
                ResponseHeaders = DeserializeHeaders(reader.GetString(reader.GetOrdinal("ResponseHeaders"))),
                ResponseBodyTruncated = reader.GetInt32(reader.GetOrdinal("ResponseBodyTruncated")) != 0,
                ContentType = reader.IsDBNull(reader.GetOrdinal("ContentType")) ? null : reader.GetString(reader.GetOrdinal("ContentType")),
                ContentLength = reader.GetInt64(reader.GetOrdinal("ContentLength")),
                ResourceType = reader.GetString(reader.GetOrdinal("ResourceType")),
                Initiator = reader.IsDBNull(reader.GetOrdinal("Initiator")) ? null : reader.GetString(reader.GetOrdinal("Initiator")),
                DurationMs = reader.GetInt64(reader.GetOrdinal("DurationMs")),
                RequestBody = null,
                ResponseBody = null
            };
        }

        /// <summary>
        /// Needs a reader that selects the body path and size columns, because GetOrdinal fails for
        /// columns the query does not return.
        /// </summary>
        private NetworkTrafficEntry ReadFullEntry(SqliteDataReader reader)
        {
            var entry = ReadEntryWithoutBodies(reader);
            var reqPathOrdinal = reader.GetOrdinal("RequestBodyPath");
            var resPathOrdinal = reader.GetOrdinal("ResponseBodyPath");
            entry.RequestBodyPath = reader.IsDBNull(reqPathOrdinal) ? null : reader.GetString(reqPathOrdinal);
            entry.ResponseBodyPath = reader.IsDBNull(resPathOrdinal) ? null : reader.GetString(resPathOrdinal);
            entry.RequestBodySize = reader.GetInt64(reader.GetOrdinal("RequestBodySize"));
            entry.ResponseBodySize = reader.GetInt64(reader.GetOrdinal("ResponseBodySize"));
            // 从 gz 文件读取 body
            if (entry.RequestBodyPath != null)
                entry.RequestBody = ReadGzipFile(Path.Combine(_captureBasePath, entry.RequestBodyPath));
            if (entry.ResponseBodyPath != null)
                entry.ResponseBody = ReadGzipFile(Path.Combine(_captureBasePath, entry.ResponseBodyPath));
            return entry;
        }

        /// <summary>
        /// JSON that is malformed, or that is the literal null, becomes an empty dictionary, so
        /// callers never see null headers.
        /// </summary>
        private static Dictionary<string, string> DeserializeHeaders(string json)
        {
            try
            {
                return JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new Dictionary<string, string>();
            }
            catch
            {
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Gives a relative path such as "&lt;yyyy-MM-dd&gt;/abc_req.gz" for id "abc" and suffix
        /// "req", grouping files by day under the capture root.
        /// </summary>
        private static string GetBodyPath(DateTime timestamp, string id, string suffix)
            => Path.Combine(timestamp.ToString("yyyy-MM-dd"), $"{id}_{suffix}.gz");

        private static void WriteGzipFile(string filePath, byte[] data)
        {
            // The date folder is created on demand, and FileMode.Create overwrites any file
            // already there for the same id and suffix.
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            using var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write);
            // The GZipStream is disposed before the FileStream, because the using declarations
            // unwind in reverse order, which flushes the compressed trailer before the file is
            // closed.
            using var gz = new GZipStream(fs, CompressionLevel.Fastest);
            gz.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Returns null when the file is missing or cannot be decompressed, so one bad file does
        /// not fail the whole read.
        /// </summary>
        private static byte[]? ReadGzipFile(string filePath)
        {
            if (!File.Exists(filePath)) return null;
            try
            {
                using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                using var gz = new GZipStream(fs, CompressionMode.Decompress);
                using var ms = new MemoryStream();
                gz.CopyTo(ms);
                return ms.ToArray();
            }
            catch { return null; }
        }

        private void DeleteBodyFiles(string? reqPath, string? resPath)
        {
            // Each file is deleted in its own try, so a failure on the request body does not stop
            // deletion of the response body.
            try { if (reqPath != null) File.Delete(Path.Combine(_captureBasePath, reqPath)); } catch { }
            try { if (resPath != null) File.Delete(Path.Combine(_captureBasePath, resPath)); } catch { }
        }

        /// <summary>
        /// Only direct children of the capture root are checked, and only folders holding no files
        /// and no subfolders are deleted; any error ends the pass silently.
        /// </summary>
        private void CleanEmptyDateFolders()
        {
            try
            {
                foreach (var dir in Directory.GetDirectories(_captureBasePath))
                {
                    if (Directory.GetFiles(dir).Length == 0 && Directory.GetDirectories(dir).Length == 0)
                        Directory.Delete(dir);
                }
            }
            catch { }
        }
    }
}
