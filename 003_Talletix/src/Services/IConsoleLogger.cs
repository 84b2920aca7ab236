/*
 * Declares logging by level, optionally tied to a task, plus recent-entry retrieval.
 */
using Newtonsoft.Json;

namespace Talletix.Services;

public interface IConsoleLogger
{
    void Log(string level, string message);
    void Log(string level, string message, string taskId);
    IReadOnlyList<LogEntry> GetRecentLogs(int count = 100);
}
