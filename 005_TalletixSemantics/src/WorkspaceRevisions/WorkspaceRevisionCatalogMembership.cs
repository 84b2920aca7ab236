/*
 * Produces and checks small JSON index documents that list the member paths of a catalog owner in
 * canonical order. WriteIndex builds a document, validates it and serializes it with fixed
 * options. VerifyIndex parses stored bytes, validates them again, then requires the record's path,
 * a byte-for-byte reserialization and the record's dependency edges to agree with that document.
 * Both methods share Validate and JsonOptions, so VerifyIndex accepts only the exact bytes that
 * WriteIndex would produce.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>
/// Builds, binds and locally verifies generated catalog membership indexes.
/// </summary>
public static class WorkspaceRevisionCatalogMembership
{
    public const string IndexKind = "catalog-membership-index";
    public const string IndexSchema = "talletix.workspace-catalog-membership.v1";
    public const string IndexDirectory = "__talletix/catalog-membership";
    public const int MaximumIndexBytes = 64 * 1024;
    public const long MaximumTotalIndexBytes = 128L * 1024L * 1024L;
    public const int MaximumGeneratedIndexes = 16_384;
    public const int MaximumMembershipEdges = 1_000_000;
    /// <summary>
    /// Unknown properties are rejected and names match case-sensitively, so a document with extra
    /// or differently cased fields fails to parse and is never accepted.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 4,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        PropertyNameCaseInsensitive = false
    };

    public static bool AllowsMembership(string kind) =>
        kind is "extractor-catalog" or "extractor-manifest" or "pipeline-catalog" or
            "destination-catalog" or "tool-catalog" or IndexKind;

    /// <summary>
    /// For mode "catalog-member", the kind must allow membership; for any other mode, every kind
    /// except the index kind itself is accepted.
    /// </summary>
    public static bool IsValidOwner(string kind, string mode) =>
        mode == "catalog-member" ? AllowsMembership(kind) : kind != IndexKind;

    /// <summary>
    /// For example, level 1 and ordinal 42 give a file named "01-000042.json" under a directory
    /// named by the SHA-256 of the owner's UTF-8 bytes.
    /// </summary>
    public static string IndexPath(string owner, int level, int ordinal) =>
        $"{IndexDirectory}/{WorkspaceRevisionHash.Sha256(Encoding.UTF8.GetBytes(owner))}/{level:D2}-{ordinal:D6}.json";

    public static byte[] WriteIndex(
        string owner, int level, int ordinal, IReadOnlyList<string> members)
    {
        var document = new IndexDocument(IndexSchema, owner, level, ordinal, members);
        Validate(document);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(document, JsonOptions);
        // The size is checked after serialization because Validate bounds the member count but not
        // the length of each path.
        if (bytes.Length > MaximumIndexBytes) throw Invalid();
        return bytes;
    }

    /// <summary>
    /// Verifies the exact, canonical bytes of an index and returns its canonical owner.
    /// Paths, schema and signed edges must therefore agree.
    /// </summary>
    public static string VerifyIndex(WorkspaceRevisionCatalogRecord record, ReadOnlySpan<byte> bytes)
    {
        // The kind and size are checked before any parsing is attempted.
        if (record.DeployableKind != IndexKind || bytes.Length is < 1 or > MaximumIndexBytes)
            throw Invalid();
        try
        {
            var document = JsonSerializer.Deserialize<IndexDocument>(bytes, JsonOptions) ??
                throw Invalid();
            Validate(document);
            // Reserializing and comparing bytes rejects extra whitespace or reordered fields. Null
            // dependencies count as empty, which can never match the one or more members a valid
            // document has.
            if (record.Path != IndexPath(document.Owner, document.Level, document.Ordinal) ||
                !bytes.SequenceEqual(WriteIndex(
                    document.Owner, document.Level, document.Ordinal, document.Members)) ||
                !(record.Dependencies ?? []).Select(edge => edge.Path)
                    .SequenceEqual(document.Members, StringComparer.Ordinal) ||
                (record.Dependencies ?? [])
                    .Any(edge => edge.Mode != "catalog-member" || edge.GeneratedBinding is not null))
                throw Invalid();
            return document.Owner;
        }
        catch (JsonException) { throw Invalid(); }
    }

    private static void Validate(IndexDocument index)
    {
        WorkspaceRevisionPortablePath.RequireCanonical(index.Owner);
        // Rejects a member equal to the owner ignoring case, so an index cannot list its own owner
        // under a different casing.
        if (index.Schema != IndexSchema || index.Level is < 0 or > 3 ||
            index.Ordinal is < 0 or >= MaximumGeneratedIndexes || index.Members is null ||
            index.Members.Count is < 1 or > 128 ||
            index.Members.Any(path => string.Equals(path, index.Owner, StringComparison.OrdinalIgnoreCase)))
            throw Invalid();
        WorkspaceRevisionPortablePath.RequireCanonicalOrder(index.Members);
    }

    private static WorkspaceRevisionContractException Invalid() => new(
        "workspace-revision-membership-index-invalid",
        "A catalog membership index must exactly bind its canonical owner, bounded members and signed dependency edges.",
        null);

    private sealed record IndexDocument(
        string Schema, string Owner, int Level, int Ordinal, IReadOnlyList<string> Members);
}
