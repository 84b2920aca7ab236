namespace Talletix;

/// <summary>
/// Represents a command that can be executed via the command palette.
/// </summary>
public class PaletteCommand
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public CommandCategory Category { get; init; }
    public string? Shortcut { get; init; }
    public string[] Keywords { get; init; } = Array.Empty<string>();

    /// <summary>Action to execute. Can be async.</summary>
    public Func<Task>? ExecuteAsync { get; init; }

    /// <summary>Synchronous execute for simple commands.</summary>
    public Action? Execute { get; init; }

    /// <summary>Whether the command is currently enabled.</summary>
    public Func<bool>? IsEnabled { get; init; }

    /// <summary>
    /// Built on every read; CalculateScore calls it once per command per search.
    /// </summary>
    public string SearchText => string.Join(" ", new[] { Name, Description }.Concat(Keywords)).ToLowerInvariant();
}

/// <summary>
/// Registry of available commands with search and recent tracking.
/// </summary>
public class CommandRegistry
{
    private readonly List<PaletteCommand> _commands = new();
    private readonly List<string> _recentCommandIds = new();
    private const int MaxRecentCommands = 5;

    public IReadOnlyList<PaletteCommand> Commands => _commands;
    public IReadOnlyList<string> RecentCommandIds => _recentCommandIds;

    public void Register(PaletteCommand command)
    {
        _commands.Add(command);
    }

    public void RegisterAll(IEnumerable<PaletteCommand> commands)
    {
        _commands.AddRange(commands);
    }

    /// <summary>
    /// Searches commands by query with fuzzy matching and relevance scoring.
    /// </summary>
    public List<PaletteCommand> Search(string query)
    {
        // An empty query lists recent commands in use order, then the rest by category and name.
        // Ids of commands that are not registered are dropped.
        if (string.IsNullOrWhiteSpace(query))
        {
            // Return recent commands first, then all others
            var recent = _recentCommandIds
                .Select(id => _commands.FirstOrDefault(c => c.Id == id))
                .Where(c => c != null)
                .Cast<PaletteCommand>()
                .ToList();

            var others = _commands
                .Where(c => !_recentCommandIds.Contains(c.Id))
                .OrderBy(c => c.Category)
                .ThenBy(c => c.Name)
                .ToList();

            return [.. recent, .. others];
        }

        var lowerQuery = query.ToLowerInvariant();
        // Every space-separated part must match; one miss gives the command a score of 0, which
        // filters it out.
        var queryParts = lowerQuery.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        return _commands
            .Select(c => new { Command = c, Score = CalculateScore(c, queryParts) })
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Command.Name.Length) // Shorter names first for equal scores
            .Select(x => x.Command)
            .ToList();
    }

    private double CalculateScore(PaletteCommand command, string[] queryParts)
    {
        double score = 0;
        var searchText = command.SearchText;
        var name = command.Name.ToLowerInvariant();

        // Each part scores only its best tier. For "open tab" against the name "open new tab":
        // "open" starts the name (10) and "tab" is contained (5), so 15.
        foreach (var part in queryParts)
        {
            // Exact name start match (highest score)
            if (name.StartsWith(part))
            {
                score += 10;
            }
            // Name contains (medium score)
            else if (name.Contains(part))
            {
                score += 5;
            }
            // Search text contains (lower score)
            else if (searchText.Contains(part))
            {
                score += 2;
            }
            // Fuzzy match on name
            else if (FuzzyMatch(name, part))
            {
                score += 1;
            }
            else
            {
                return 0; // Any non-matching part = no match
            }
        }

        // Boost for recently used
        var recentIndex = _recentCommandIds.IndexOf(command.Id);
        if (recentIndex >= 0)
        {
            // Most recent gets +2.5, the fifth +0.5: enough to reorder near-equal matches, never
            // enough to outweigh a full tier.
            score += (MaxRecentCommands - recentIndex) * 0.5;
        }

        return score;
    }

    /// <summary>
    /// True when the pattern's characters appear in order, not necessarily adjacent: "ntb" matches
    /// "new tab". An empty pattern matches.
    /// </summary>
    private bool FuzzyMatch(string text, string pattern)
    {
        int patternIndex = 0;
        foreach (char c in pattern)
        {
            patternIndex = text.IndexOf(c, patternIndex);
            if (patternIndex < 0) return false;
            patternIndex++;
        }
        return true;
    }

    /// <summary>
    /// Marks a command as recently used.
    /// </summary>
    public void MarkUsed(string commandId)
    {
        // Removing first keeps ids unique, so a reused command moves to the front rather than
        // appearing twice. The list is capped at five.
        _recentCommandIds.Remove(commandId);
        _recentCommandIds.Insert(0, commandId);

        if (_recentCommandIds.Count > MaxRecentCommands)
        {
            _recentCommandIds.RemoveAt(_recentCommandIds.Count - 1);
        }
    }

    /// <summary>
    /// Executes a command by ID.
    /// </summary>
    public async Task ExecuteAsync(string commandId)
    {
        var command = _commands.FirstOrDefault(c => c.Id == commandId);
        if (command == null) return;

        // A disabled command neither runs nor counts as used. An unknown id is ignored silently.
        if (command.IsEnabled != null && !command.IsEnabled())
            return;

        MarkUsed(commandId);

        // When both delegates are set, only ExecuteAsync runs.
        if (command.ExecuteAsync != null)
        {
            await command.ExecuteAsync();
        }
        else
        {
            command.Execute?.Invoke();
        }
    }
}
