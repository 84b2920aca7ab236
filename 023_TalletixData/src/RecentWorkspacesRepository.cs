/*
 * Keeps a newest-first list of opened workspaces in a LiteDB collection, capped at ten.
 * RecordOpened stamps and stores an entry and then trims the oldest, GetRecent reads entries back
 * newest first, and Remove deletes one by path.
 */
using LiteDB;

namespace Talletix.Data;

public class RecentWorkspacesRepository : IRecentWorkspacesRepository
{
    private const int MaxRecentWorkspaces = 10;
    private readonly ILiteCollection<RecentWorkspace> _workspaces;

    public RecentWorkspacesRepository(SettingsDatabase db)
    {
        _workspaces = db.GetCollection<RecentWorkspace>("recent_workspaces");
    }

    public void RecordOpened(string path, string name)
    {
        var workspace = new RecentWorkspace
        {
            Path = path,
            Name = name,
            LastOpened = DateTime.UtcNow
        };

        // Upsert inserts the entry, or replaces a stored one with the same id, which refreshes its
        // LastOpened.
        _workspaces.Upsert(workspace);

        // Keep only the most recent N
        var all = _workspaces.FindAll()
            .OrderByDescending(w => w.LastOpened)
            .ToList();

        if (all.Count > MaxRecentWorkspaces)
        {
            // The list is sorted newest first, so the entries past the tenth are the oldest: with
            // 12 stored, the last two are deleted.
            foreach (var old in all.Skip(MaxRecentWorkspaces))
            {
                _workspaces.Delete(old.Path);
            }
        }
    }

    public IEnumerable<RecentWorkspace> GetRecent()
    {
        // The cap is applied again on read, so at most ten entries come back whatever the
        // collection holds.
        return _workspaces.FindAll()
            .OrderByDescending(w => w.LastOpened)
            .Take(MaxRecentWorkspaces);
    }

    public void Remove(string path)
    {
        _workspaces.Delete(path);
    }
}
