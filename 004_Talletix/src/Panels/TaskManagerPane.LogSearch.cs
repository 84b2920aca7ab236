using System.Windows;
using System.Windows.Input;
using Talletix.Data;
using Talletix.Scripting;

namespace Talletix.Panels;

public partial class TaskManagerPane
{
    /// <summary>
    /// Enter searches the logs of every listed task (live buffers of running tasks, the log
    /// repository for the rest) and shows matching lines, prefixed with their task. An empty box
    /// goes back to the selected task's own log.
    /// </summary>
    private void LogSearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        var query = LogSearchBox.Text.Trim();
        if (query.Length == 0)
        {
            if (_selectedTaskVm is { } selected) LoadLogs(selected);
            return;
        }

        var matches = new List<(DateTime At, LogDisplayItem Item)>();
        foreach (var vm in _tasks)
        {
            IEnumerable<TaskLogEntry> logs = vm.Status == ScriptTaskStatus.Running
                ? vm.Task.RecentLogs
                : TaskLogRepository?.GetByTaskId(vm.Id) ?? [];
            foreach (var entry in logs.Where(l => l.Message.Contains(query, StringComparison.OrdinalIgnoreCase)))
            {
                var item = LogDisplayItem.FromEntry(entry);
                item.Message = $"[{vm.Name}] {item.Message}";
                matches.Add((entry.Timestamp, item));
            }
        }
        _showingLogSearchResults = true;
        _allLogItems = [.. matches.OrderBy(m => m.At).Select(m => m.Item)];
        ApplyFilter();
    }
}
