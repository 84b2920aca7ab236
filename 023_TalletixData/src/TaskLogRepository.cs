/*
 * Persists task log lines in the SQLite table task_logs through a shared SqliteDatabase, wrapping
 * every statement in ExecuteLocked so commands from other repositories on the same connection
 * cannot interleave with them. The constructor creates the schema, so no other method can run
 * before the table exists. Timestamps are written through Format and read back with round-trip
 * kind, so stored values are UTC text in one fixed-width layout.
 */
using System.Globalization;

namespace Talletix.Data;

/// <summary>
/// One log line of a script task.
/// </summary>
public class TaskLogEntry
{
    /// <summary>
    /// Zero until Insert writes back the rowid that SQLite assigned.
    /// </summary>
    public long Id { get; set; }
    public string TaskId { get; set; } = string.Empty;
    public string Level { get; set; } = "INFO";
    public string Message { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
}

/// <summary>
/// Durable task logs in the history database (table task_logs), so a finished task's log can be
/// read back after its live buffer is gone.
/// </summary>
public class TaskLogRepository
{
    private readonly SqliteDatabase _db;

    public TaskLogRepository(SqliteDatabase db)
    {
        _db = db;
        _db.ExecuteLocked(() =>
        {
            // IF NOT EXISTS lets the repository open an existing file; the TaskId index serves
            // GetByTaskId and the Timestamp index serves DeleteOlderThan.
            using var c = _db.CreateCommand(@"
                CREATE TABLE IF NOT EXISTS task_logs (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    TaskId TEXT NOT NULL,
                    Level TEXT NOT NULL,
                    Message TEXT NOT NULL,
                    Timestamp TEXT NOT NULL);
                CREATE INDEX IF NOT EXISTS idx_task_logs_task ON task_logs(TaskId);
                CREATE INDEX IF NOT EXISTS idx_task_logs_timestamp ON task_logs(Timestamp);");
            c.ExecuteNonQuery();
        });
    }

    public void Insert(TaskLogEntry entry)
    {
        _db.ExecuteLocked(() =>
        {
            // last_insert_rowid is per connection, so running it in the same locked command keeps
            // another insert on the shared connection from landing in between.
            using var c = _db.CreateCommand(
                "INSERT INTO task_logs (TaskId, Level, Message, Timestamp) VALUES (@TaskId, @Level, @Message, @Timestamp); SELECT last_insert_rowid();");
            c.Parameters.AddWithValue("@TaskId", entry.TaskId);
            c.Parameters.AddWithValue("@Level", entry.Level);
            c.Parameters.AddWithValue("@Message", entry.Message);
            c.Parameters.AddWithValue("@Timestamp", Format(entry.Timestamp));
            entry.Id = Convert.ToInt64(c.ExecuteScalar(), CultureInfo.InvariantCulture);
        });
    }

    /// <summary>
    /// The task's lines in the order they were written.
    /// </summary>
    public List<TaskLogEntry> GetByTaskId(string taskId)
    {
        return _db.ExecuteLocked(() =>
        {
            // AUTOINCREMENT ids only grow, so ordering by Id gives write order even when two lines
            // carry the same timestamp.
            using var c = _db.CreateCommand("SELECT Id, TaskId, Level, Message, Timestamp FROM task_logs WHERE TaskId = @TaskId ORDER BY Id");
            c.Parameters.AddWithValue("@TaskId", taskId);
            using var reader = c.ExecuteReader();
            var entries = new List<TaskLogEntry>();
            while (reader.Read())
            {
                entries.Add(new TaskLogEntry
                {
                    Id = reader.GetInt64(0),
                    TaskId = reader.GetString(1),
                    Level = reader.GetString(2),
                    Message = reader.GetString(3),
                    Timestamp = DateTime.Parse(reader.GetString(4), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                });
            }
            return entries;
        });
    }

    /// <summary>
    /// Returns the number of lines removed.
    /// </summary>
    public int DeleteOlderThan(DateTime cutoff)
    {
        return _db.ExecuteLocked(() =>
        {
            // This is a plain text comparison; it orders by time because the stored values and the
            // cutoff are all UTC in the same fixed-width "O" layout.
            using var c = _db.CreateCommand("DELETE FROM task_logs WHERE Timestamp < @Cutoff");
            c.Parameters.AddWithValue("@Cutoff", Format(cutoff));
            return c.ExecuteNonQuery();
        });
    }

    /// <summary>
    /// An Unspecified value is taken as already UTC and only relabelled, while Local is converted:
    /// at UTC+2 a Local 14:00 is stored as 12:00 with a trailing Z.
    /// </summary>
    private static string Format(DateTime value) =>
        (value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(value, DateTimeKind.Utc) : value.ToUniversalTime())
            .ToString("O", CultureInfo.InvariantCulture);
}
