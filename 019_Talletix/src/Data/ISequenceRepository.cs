using System.Collections.Generic;
using Talletix.Actions;

namespace Talletix.Data;

/// <summary>
/// Repository interface for action sequences.
/// </summary>
public interface ISequenceRepository
{
    // ===== CRUD =====

    /// <summary>
    /// Inserts a new sequence.
    /// </summary>
    void Insert(ActionSequence sequence);

    /// <summary>
    /// Updates an existing sequence.
    /// </summary>
    bool Update(ActionSequence sequence);

    /// <summary>
    /// Inserts or updates a sequence.
    /// </summary>
    void Upsert(ActionSequence sequence);

    /// <summary>
    /// Deletes a sequence by ID.
    /// </summary>
    bool Delete(string id);

    // ===== Queries =====

    /// <summary>
    /// Gets a sequence by ID.
    /// </summary>
    ActionSequence? GetById(string id);

    /// <summary>
    /// Gets all sequences.
    /// </summary>
    IEnumerable<ActionSequence> GetAll();

    /// <summary>
    /// Gets sequences by type.
    /// </summary>
    IEnumerable<ActionSequence> GetByType(SequenceType type);

    /// <summary>
    /// Gets sequences by company ID.
    /// </summary>
    IEnumerable<ActionSequence> GetByCompany(string companyId);

    /// <summary>
    /// Gets sequences containing a specific tag.
    /// </summary>
    IEnumerable<ActionSequence> GetByTag(string tag);

    /// <summary>
    /// Searches sequences by name or description.
    /// </summary>
    IEnumerable<ActionSequence> SearchByName(string query);

    /// <summary>
    /// Gets all unique tags.
    /// </summary>
    IEnumerable<string> GetAllTags();

    // ===== URL Matching =====

    /// <summary>
    /// Finds the best matching sequence for a URL.
    /// </summary>
    ActionSequence? FindByUrlMatch(string url, SequenceType? type = null);

    /// <summary>
    /// Finds all sequences that match a URL, ordered by specificity and priority.
    /// </summary>
    IEnumerable<ActionSequence> FindAllByUrlMatch(string url, SequenceType? type = null);

    /// <summary>
    /// Finds the best matching extraction sequence for a URL.
    /// </summary>
    ActionSequence? FindExtractionSequence(string url);

    /// <summary>
    /// Gets utility sequences matching URL.
    /// </summary>
    IEnumerable<ActionSequence> FindUtilitySequences(string url);

    // ===== Import/Export =====

    /// <summary>
    /// Imports sequences from JSON.
    /// </summary>
    int ImportFromJson(string json);

    /// <summary>
    /// Exports sequences to JSON.
    /// </summary>
    string ExportToJson();

    /// <summary>
    /// Imports sequences from a JSON file.
    /// </summary>
    int ImportFromFile(string filePath);

    // ===== Statistics =====

    /// <summary>
    /// Gets count of sequences by type.
    /// </summary>
    Dictionary<SequenceType, int> GetCountsByType();

    /// <summary>
    /// Gets total sequence count.
    /// </summary>
    int Count();

    /// <summary>
    /// Updates LastUsedAt for a sequence.
    /// </summary>
    void MarkUsed(string id);

    /// <summary>
    /// Rebuilds the database indexes.
    /// </summary>
    void RebuildIndexes();
}
