/*
 * Keeps action sequences in one LiteDB collection. ActionSequenceStorage opens the database file,
 * creating its folder first, and passes it to LiteDbSequenceRepository, which handles every query
 * and write. Each write first stamps UpdatedAt and refreshes the URL domain. Reads load the whole
 * collection in Name order and filter in memory, and URL lookups rank matches by pattern
 * specificity. The storage owns the database and disposes it.
 */
using System.IO;
using LiteDB;
using Newtonsoft.Json;
using Talletix.Actions;

namespace Talletix.Data;

/// <summary>
/// The app's saved action sequences: one LiteDB file, reached through Repository or the few
/// list-style helpers the discovery workflow uses.
/// </summary>
public sealed class ActionSequenceStorage : IDisposable
{
    private readonly LiteDatabase _db;

    public ActionSequenceStorage(string dbPath)
    {
        // Resolving the full path first lets a bare file name map to the current directory; the
        // check skips a path whose directory name is null or empty, such as a root.
        var folder = Path.GetDirectoryName(Path.GetFullPath(dbPath));
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        // Shared connection mode lets other processes open the same database file.
        _db = new LiteDatabase($"Filename={dbPath};Connection=shared");
        Repository = new LiteDbSequenceRepository(_db);
    }

    public ISequenceRepository Repository { get; }

    /// <summary>
    /// Each read builds a new list from the whole collection, in Name order.
    /// </summary>
    public IReadOnlyList<ActionSequence> Sequences => Repository.GetAll().ToList();

    public void AddSequence(ActionSequence sequence) => Repository.Upsert(sequence);

    public bool DeleteSequence(string id) => Repository.Delete(id);

    public ActionSequence? FindMatchingSequence(string url) => Repository.FindByUrlMatch(url);

    public void Dispose() => _db.Dispose();
}

/// <summary>ISequenceRepository over a LiteDB collection of sequences.</summary>
public sealed class LiteDbSequenceRepository : ISequenceRepository
{
    private readonly ILiteCollection<ActionSequence> _sequences;

    public LiteDbSequenceRepository(LiteDatabase db)
    {
        _sequences = db.GetCollection<ActionSequence>("sequences");
        RebuildIndexes();
    }

    /// <summary>
    /// Every write path runs Prepare first, so UpdatedAt and the URL domain are refreshed before
    /// LiteDB stores the document.
    /// </summary>
    public void Insert(ActionSequence sequence) { Prepare(sequence); _sequences.Insert(sequence); }
    public bool Update(ActionSequence sequence) { Prepare(sequence); return _sequences.Update(sequence); }
    public void Upsert(ActionSequence sequence) { Prepare(sequence); _sequences.Upsert(sequence); }
    public bool Delete(string id) => _sequences.Delete(id);

    public ActionSequence? GetById(string id) => _sequences.FindById(id);
    /// <summary>
    /// The other list queries build on this, so each loads every sequence and filters in memory
    /// instead of using the Name or Type index.
    /// </summary>
    public IEnumerable<ActionSequence> GetAll() => _sequences.FindAll().OrderBy(s => s.Name);
    public IEnumerable<ActionSequence> GetByType(SequenceType type) => GetAll().Where(s => s.Type == type);
    public IEnumerable<ActionSequence> GetByCompany(string companyId) => GetAll().Where(s => s.CompanyId == companyId);
    public IEnumerable<ActionSequence> GetByTag(string tag) => GetAll().Where(s => s.Tags.Contains(tag, StringComparer.OrdinalIgnoreCase));
    public IEnumerable<ActionSequence> SearchByName(string query) => GetAll().Where(s => s.Name.Contains(query, StringComparison.OrdinalIgnoreCase));
    public IEnumerable<string> GetAllTags() => GetAll().SelectMany(s => s.Tags).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(t => t);

    /// <summary>The most specific matching pattern wins.</summary>
    public ActionSequence? FindByUrlMatch(string url, SequenceType? type = null) => FindAllByUrlMatch(url, type).FirstOrDefault();

    /// <summary>
    /// OrderByDescending is stable, so sequences of equal specificity keep their Name order and
    /// FindByUrlMatch returns the alphabetically first of them.
    /// </summary>
    public IEnumerable<ActionSequence> FindAllByUrlMatch(string url, SequenceType? type = null) => GetAll()
        .Where(s => (type == null || s.Type == type) && s.MatchesUrl(url))
        .OrderByDescending(s => s.GetPatternSpecificity());

    public ActionSequence? FindExtractionSequence(string url) => FindByUrlMatch(url, SequenceType.Extraction);
    public IEnumerable<ActionSequence> FindUtilitySequences(string url) => FindAllByUrlMatch(url, SequenceType.Utility);

    /// <summary>Imports a JSON array of sequences (or one sequence), replacing same-id entries.</summary>
    public int ImportFromJson(string json)
    {
        var trimmed = json.TrimStart();
        // Only the first non-whitespace character decides the shape: '[' reads a list, anything
        // else a single sequence.
        var list = trimmed.StartsWith('[')
            ? JsonConvert.DeserializeObject<List<ActionSequence>>(json) ?? []
            : [JsonConvert.DeserializeObject<ActionSequence>(json)!];
        foreach (var sequence in list) Upsert(sequence);
        // The count covers every parsed entry, whether it was inserted or replaced an existing id.
        return list.Count;
    }

    public string ExportToJson() => JsonConvert.SerializeObject(GetAll().ToList(), Formatting.Indented);
    public int ImportFromFile(string filePath) => ImportFromJson(File.ReadAllText(filePath));

    public Dictionary<SequenceType, int> GetCountsByType() => GetAll().GroupBy(s => s.Type).ToDictionary(g => g.Key, g => g.Count());
    public int Count() => _sequences.Count();

    public void MarkUsed(string id)
    {
        // An unknown id is ignored; this update skips Prepare, so UpdatedAt and the URL domain
        // stay as they were.
        var sequence = GetById(id);
        if (sequence is null) return;
        sequence.LastUsedAt = DateTime.UtcNow;
        _sequences.Update(sequence);
    }

    /// <summary>
    /// EnsureIndex leaves an existing index in place, so running this on every construction repeats
    /// safely.
    /// </summary>
    public void RebuildIndexes()
    {
        _sequences.EnsureIndex(s => s.Name);
        _sequences.EnsureIndex(s => s.Type);
    }

    private static void Prepare(ActionSequence sequence)
    {
        sequence.UpdatedAt = DateTime.UtcNow;
        sequence.UpdateUrlDomain();
    }
}
