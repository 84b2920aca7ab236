/*
 * Line-delimited JSON spool files for intermediate release-build records. The generic writer
 * serializes each value as one compact line; the reader takes one line at a time, deserializes it
 * with the writer's options and turns malformed or null lines into release-spool-invalid. The
 * sealed subclasses fix the record type for facts, assignments, catalog records and catalog nodes,
 * so a reader must be paired with the writer of the same type.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Enterprise.Release;

/// <summary>
/// Appends records to a new spool file, one compact JSON document per line. The file is created
/// new, so an existing spool is never overwritten.
/// </summary>
public class WorkspaceRevisionReleaseSpoolWriter<T> : IDisposable
{
    /// <summary>
    /// Shared with the reader so both sides agree on property names.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly StreamWriter _writer;

    /// <summary>
    /// CreateNew throws if the file exists, and FileShare.None keeps any other handle from opening
    /// it while writing; UTF8Encoding(false) writes no byte-order mark.
    /// </summary>
    protected WorkspaceRevisionReleaseSpoolWriter(string path) =>
        _writer = new StreamWriter(new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None), new UTF8Encoding(false));

    public void Write(T value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Serialization escapes control characters inside strings, so a record never contains a
        // raw line feed and one record per line holds.
        _writer.Write(JsonSerializer.Serialize(value, JsonOptions));
        _writer.Write('\n');
    }

    /// <summary>
    /// Output is buffered until Dispose flushes it, so a spool read before its writer is disposed
    /// may lack records.
    /// </summary>
    public void Dispose() => _writer.Dispose();
}

/// <summary>Reads a spool file written by <see cref="WorkspaceRevisionReleaseSpoolWriter{T}"/> in order.</summary>
public class WorkspaceRevisionReleaseSpoolReader<T> : IDisposable where T : class
{
    private readonly StreamReader _reader;

    protected WorkspaceRevisionReleaseSpoolReader(string path) =>
        _reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read), new UTF8Encoding(false, true));

    public bool TryRead([MaybeNullWhen(false)] out T value)
    {
        // A blank line is not skipped; it reaches Deserialize and fails as malformed.
        string? line = _reader.ReadLine();
        if (line is null) { value = null; return false; }
        try { value = JsonSerializer.Deserialize<T>(line, WorkspaceRevisionReleaseSpoolWriter<T>.JsonOptions); }
        catch (JsonException exception) { throw new WorkspaceRevisionReleaseException("release-spool-invalid", "A release spool record is malformed.", exception); }
        return value is not null ? true : throw new WorkspaceRevisionReleaseException("release-spool-invalid", "A release spool record is empty.");
    }

    public void Dispose() => _reader.Dispose();
}

public sealed class WorkspaceRevisionReleaseFactWriter(string path) : WorkspaceRevisionReleaseSpoolWriter<WorkspaceRevisionReleaseFileFact>(path);

public sealed class WorkspaceRevisionReleaseFactReader(string path) : WorkspaceRevisionReleaseSpoolReader<WorkspaceRevisionReleaseFileFact>(path);

public sealed class WorkspaceRevisionReleaseAssignmentWriter(string path) : WorkspaceRevisionReleaseSpoolWriter<WorkspaceRevisionReleasePackAssignment>(path);

public sealed class WorkspaceRevisionReleaseAssignmentReader(string path) : WorkspaceRevisionReleaseSpoolReader<WorkspaceRevisionReleasePackAssignment>(path);

public sealed class WorkspaceRevisionReleaseCatalogRecordWriter(string path) : WorkspaceRevisionReleaseSpoolWriter<WorkspaceRevisionCatalogRecord>(path);

public sealed class WorkspaceRevisionReleaseCatalogRecordReader(string path) : WorkspaceRevisionReleaseSpoolReader<WorkspaceRevisionCatalogRecord>(path);

public sealed class WorkspaceRevisionReleaseCatalogNodeWriter(string path) : WorkspaceRevisionReleaseSpoolWriter<WorkspaceRevisionReleaseCatalogNode>(path);

public sealed class WorkspaceRevisionReleaseCatalogNodeReader(string path) : WorkspaceRevisionReleaseSpoolReader<WorkspaceRevisionReleaseCatalogNode>(path);
