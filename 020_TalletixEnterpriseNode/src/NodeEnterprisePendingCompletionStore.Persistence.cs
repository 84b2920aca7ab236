/*
 * Keeps Enterprise lease completion requests as one encrypted JSON file per request under the Node
 * app-data directory, so they can be listed and removed later. SaveAsync validates and trims the
 * request, derives a record id by hashing its identifying fields, encrypts the payload through the
 * protect delegate, and writes it to a temporary file before moving it into place. ListAsync and
 * DeleteAsync find the same files by that id. SaveAsync, ListAsync and DeleteAsync each hold one
 * SemaphoreSlim, so they never overlap within an instance. ReadAsync reverses the save path and
 * rejects a file whose name, envelope id, recomputed id or timestamp disagree.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Talletix.Enterprise.Node;

public sealed class NodeEnterprisePendingCompletionStore
{
    /// <summary>
    /// Written into both the envelope and the payload; a read rejects a file where either carries
    /// another value.
    /// </summary>
    private const int SchemaVersion = 1;
    /// <summary>
    /// Up to MaximumRecords + 1 matching files are counted, so reaching the cap is detected without
    /// enumerating a large directory.
    /// </summary>
    private const int MaximumRecords = 16;
    /// <summary>
    /// Bounds the serialized envelope on save, and both the file length and the decoded ciphertext
    /// length on read.
    /// </summary>
    private const int MaximumEnvelopeBytes = 64 * 1024;
    /// <summary>
    /// Temporary files end in ".tmp", so the "*" + FileSuffix pattern never counts or lists them.
    /// </summary>
    private const string FileSuffix = ".pending-completion.json";
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading; saves and reads
    /// must share these options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The same entropy must be supplied to unprotect, so changing this label makes existing files
    /// fail with the "cannot be decrypted" error.
    /// </summary>
    private static readonly byte[] OptionalEntropy = SHA256.HashData(Encoding.UTF8.GetBytes(
        "Talletix.Node.enterprise.pending-completion.v1"));
    private readonly Talletix.Node.NodeRuntimePaths _paths;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// _protect and _unprotect must be inverses, or every ReadAsync fails.
    /// </summary>
    private readonly Func<byte[], byte[]> _protect;
    private readonly Func<byte[], byte[]> _unprotect;

    /// <summary>
    /// DPAPI with CurrentUser scope ties the ciphertext to the Windows user profile that wrote it.
    /// </summary>
    public NodeEnterprisePendingCompletionStore(Talletix.Node.NodeRuntimePaths paths)
        : this(paths,
            json => ProtectedData.Protect(json, OptionalEntropy, DataProtectionScope.CurrentUser),
            bytes => ProtectedData.Unprotect(bytes, OptionalEntropy, DataProtectionScope.CurrentUser))
    {
    }

    /// <summary>The payload protection is given apart from the journal, which owns everything else.</summary>
    internal NodeEnterprisePendingCompletionStore(Talletix.Node.NodeRuntimePaths paths, Func<byte[], byte[]> protect, Func<byte[], byte[]> unprotect)
    {
        _paths = paths;
        _protect = protect;
        _unprotect = unprotect;
    }

    internal async Task<NodeEnterprisePendingCompletion> SaveAsync(
        Talletix.Semantics.Execution.EnterpriseLeaseCompletionRequest request,
        string workspaceId,
        string? leaseWorkspaceIdentityHash,
        DateTimeOffset leaseExpiresAt,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before the gate, so bad input throws without touching the disk;
        // CreatedAt is stamped here in UTC.
        var payload = NormalizeAndValidate(new PendingPayload(
            SchemaVersion,
            request,
            workspaceId,
            leaseWorkspaceIdentityHash,
            leaseExpiresAt,
            DateTimeOffset.UtcNow));
        // The id comes from trimmed fields, so a lease id of " a" and one of "a" map to the same
        // record.
        var recordId = CreateRecordId(payload.Request);
        var record = ToRecord(recordId, payload);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        string? temporaryPath = null;
        try
        {
            var root = ResolveRoot();
            Directory.CreateDirectory(root);
            // The count is taken before the existence check and includes the record being saved if
            // it already exists.
            var existingCount = Directory.EnumerateFiles(root, "*" + FileSuffix, SearchOption.TopDirectoryOnly)
                .Take(MaximumRecords + 1)
                .Count();
            var finalPath = ResolveRecordPath(root, recordId);
            // A retry with an equivalent payload returns the stored record, with its original
            // CreatedAt, because Equivalent ignores CreatedAt; any other difference is a conflict.
            if (File.Exists(finalPath))
            {
                var existing = await ReadAsync(finalPath, cancellationToken).ConfigureAwait(false);
                if (!Equivalent(existing, record))
                    throw new InvalidDataException("The pending Enterprise completion conflicts with an existing record.");
                return existing;
            }

            // The cap applies only to new ids, so re-saving an equivalent record succeeds even
            // with 16 files present.
            if (existingCount >= MaximumRecords)
                throw new InvalidDataException("The pending Enterprise completion journal is at capacity.");
            var json = JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions);
            byte[] protectedPayload;
            try
            {
                protectedPayload = _protect(json);
            }
            finally
            {
                // The plaintext JSON is cleared even when protection throws.
                CryptographicOperations.ZeroMemory(json);
            }

            var envelope = new PendingEnvelope(
                SchemaVersion,
                recordId,
                payload.CreatedAt,
                Convert.ToBase64String(protectedPayload));
            CryptographicOperations.ZeroMemory(protectedPayload);
            var envelopeBytes = JsonSerializer.SerializeToUtf8Bytes(envelope, JsonOptions);
            if (envelopeBytes.Length > MaximumEnvelopeBytes)
                throw new InvalidDataException("The pending Enterprise completion exceeded its storage limit.");
            // A random GUID keeps concurrent or leftover temporary names distinct, and
            // FileMode.CreateNew fails rather than reusing one.
            temporaryPath = Path.Combine(root, "." + recordId + "." + Guid.NewGuid().ToString("N") + ".tmp");
            await using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 16 * 1024,
                FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                await stream.WriteAsync(envelopeBytes, cancellationToken).ConfigureAwait(false);
                // FlushAsync empties the stream buffer to the OS; Flush(flushToDisk: true) then
                // asks the OS to persist it before the move makes the file visible.
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                stream.Flush(flushToDisk: true);
            }
            // Move without overwrite throws if finalPath now exists; the temporary file is then
            // removed in finally.
            File.Move(temporaryPath, finalPath);
            // Clearing the path marks success, so finally leaves the final file in place.
            temporaryPath = null;
            return record;
        }
        finally
        {
            if (temporaryPath is not null)
            {
                // IOException and UnauthorizedAccessException are swallowed here, so the original
                // failure surfaces and the gate below is released.
                try { File.Delete(temporaryPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }

            _gate.Release();
        }
    }

    internal async Task<IReadOnlyList<NodeEnterprisePendingCompletion>> ListAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var root = ResolveRoot();
            if (!Directory.Exists(root))
                return [];
            // Sorting before Take makes the set of files read deterministic, and taking 17 lets an
            // over-full journal be detected.
            var paths = Directory.EnumerateFiles(root, "*" + FileSuffix, SearchOption.TopDirectoryOnly)
                .OrderBy(static path => path, StringComparer.Ordinal)
                .Take(MaximumRecords + 1)
                .ToArray();
            if (paths.Length > MaximumRecords)
                throw new InvalidDataException("The pending Enterprise completion journal exceeded its record limit.");
            var records = new List<NodeEnterprisePendingCompletion>(paths.Length);
            // One unreadable file throws and aborts the whole listing, not just that entry.
            foreach (var path in paths)
                records.Add(await ReadAsync(path, cancellationToken).ConfigureAwait(false));
            // Sorted by creation time; the ordinal id breaks ties between records with identical
            // timestamps.
            return records.OrderBy(static record => record.CreatedAt)
                .ThenBy(static record => record.RecordId, StringComparer.Ordinal)
                .ToArray();
        }
        finally
        {
            _gate.Release();
        }
    }

    internal async Task DeleteAsync(NodeEnterprisePendingCompletion record, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Only RecordId is used; the rest of the passed record is not compared with the stored
            // file.
            var path = ResolveRecordPath(ResolveRoot(), record.RecordId);
            // A missing file is a no-op, so deleting the same record twice does not throw.
            if (File.Exists(path))
                File.Delete(path);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Called by SaveAsync and ListAsync while they hold the gate.
    /// </summary>
    private async Task<NodeEnterprisePendingCompletion> ReadAsync(
        string path,
        CancellationToken cancellationToken)
    {
        var fileInfo = new FileInfo(path);
        // Empty files and files over 64 KiB are rejected before any bytes are read.
        if (!fileInfo.Exists || fileInfo.Attributes.HasFlag(FileAttributes.ReparsePoint)
            || fileInfo.Length <= 0
            || fileInfo.Length > MaximumEnvelopeBytes)
        {
            throw new InvalidDataException("A pending Enterprise completion file is invalid.");
        }
        var fileBytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        PendingEnvelope envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<PendingEnvelope>(fileBytes, JsonOptions)
                ?? throw new InvalidDataException("A pending Enterprise completion envelope is invalid.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("A pending Enterprise completion envelope is invalid.", exception);
        }
        // The file name must equal the envelope id plus suffix, so a file copied under another
        // record's name is rejected.
        if (envelope.SchemaVersion != SchemaVersion
            || !IsSha256(envelope.RecordId)
            || !string.Equals(Path.GetFileName(path), envelope.RecordId + FileSuffix, StringComparison.Ordinal))
        {
            throw new InvalidDataException("A pending Enterprise completion envelope identity is invalid.");
        }
        byte[] protectedBytes;
        try
        {
            protectedBytes = Convert.FromBase64String(envelope.ProtectedPayload);
        }
        catch (FormatException exception)
        {
            throw new InvalidDataException("A pending Enterprise completion payload is invalid.", exception);
        }
        // An empty Base64 string decodes to zero bytes and is rejected here.
        if (protectedBytes.Length <= 0 || protectedBytes.Length > MaximumEnvelopeBytes)
            throw new InvalidDataException("A pending Enterprise completion payload is invalid.");
        byte[] plaintext;
        try
        {
            // Only CryptographicException is mapped to InvalidDataException; other exceptions from
            // the delegate propagate unchanged.
            plaintext = _unprotect(protectedBytes);
        }
        catch (CryptographicException exception)
        {
            throw new InvalidDataException("A pending Enterprise completion payload cannot be decrypted.", exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(protectedBytes);
        }
        try
        {
            PendingPayload? payload;
            try
            {
                payload = JsonSerializer.Deserialize<PendingPayload>(plaintext, JsonOptions);
            }
            catch (JsonException exception)
            {
                throw new InvalidDataException("A pending Enterprise completion payload is invalid.", exception);
            }
            if (payload is null)
                throw new InvalidDataException("A pending Enterprise completion payload is invalid.");
            // Stored payloads pass the same validation as new ones, so limits are enforced on read
            // too.
            var normalized = NormalizeAndValidate(payload);
            // Recomputing the id from the decrypted request ties the ciphertext to its envelope;
            // CreatedAt must match exactly as well.
            if (!string.Equals(envelope.RecordId, CreateRecordId(normalized.Request), StringComparison.Ordinal)
                || envelope.CreatedAt != normalized.CreatedAt)
            {
                throw new InvalidDataException("A pending Enterprise completion payload identity is invalid.");
            }
            return ToRecord(envelope.RecordId, normalized);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    private string ResolveRoot()
    {
        // Both paths are made absolute so the prefix check compares resolved forms.
        var appData = Path.GetFullPath(_paths.AppDataPath);
        var root = Path.GetFullPath(Path.Combine(
            appData,
            "enterprise",
            "pending-completions",
            "v1"));
        // The trailing separator stops an app-data path like "data" from matching a sibling like
        // "data2"; the comparison ignores case.
        var prefix = appData.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        if (!root.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The pending Enterprise completion root escaped Node app data.");
        // Each level is checked only if it exists; missing levels are skipped and SaveAsync
        // creates them afterwards.
        EnsureExistingDirectoryIsNotReparsePoint(appData);
        EnsureExistingDirectoryIsNotReparsePoint(Path.Combine(appData, "enterprise"));
        EnsureExistingDirectoryIsNotReparsePoint(Path.Combine(appData, "enterprise", "pending-completions"));
        EnsureExistingDirectoryIsNotReparsePoint(root);
        return root;
    }

    private static void EnsureExistingDirectoryIsNotReparsePoint(string path)
    {
        if (Directory.Exists(path)
            && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
        {
            throw new InvalidDataException("The pending Enterprise completion root contains a reparse point.");
        }
    }

    private static string ResolveRecordPath(string root, string recordId)
    {
        // Rejecting anything but 64 lowercase hex characters keeps separators and ".." out of the
        // file name.
        if (!IsSha256(recordId))
            throw new InvalidDataException("The pending Enterprise completion id is invalid.");
        // The prefix check repeats ResolveRoot's containment test for the combined file path.
        var path = Path.GetFullPath(Path.Combine(root, recordId + FileSuffix));
        var prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The pending Enterprise completion path escaped its Node-owned root.");
        return path;
    }

    /// <summary>
    /// Length limits apply to trimmed values, but control characters are checked on the raw string.
    /// For example, a 520-character lease token with five spaces on each side trims to 510 and
    /// passes.
    /// </summary>
    private static PendingPayload NormalizeAndValidate(PendingPayload payload)
    {
        if (payload.SchemaVersion != SchemaVersion)
            throw new InvalidDataException("The pending Enterprise completion schema version is unsupported.");
        var request = payload.Request ?? throw new InvalidDataException("The pending Enterprise completion request is required.");
        ValidateId(request.TenantId, "tenant id");
        ValidateId(request.NodeId, "node id");
        ValidateId(request.LeaseId, "lease id");
        ValidateId(request.CompletionKey, "completion key");
        ValidateId(payload.WorkspaceId, "workspace id");
        if (string.IsNullOrWhiteSpace(request.LeaseToken)
            || request.LeaseToken.Trim().Length > 512
            || request.LeaseToken.Any(char.IsControl))
        {
            throw new InvalidDataException("The pending Enterprise completion lease token is invalid.");
        }
        // A null Summary passes because the lifted comparison null > 4000 is false; Summary is not
        // trimmed.
        if (string.IsNullOrWhiteSpace(request.ResultDigest)
            || request.ResultDigest.Trim().Length > 128
            || request.ResultDigest.Any(char.IsControl)
            || request.ItemCount < 0
            || request.Summary?.Length > 4000)
        {
            throw new InvalidDataException("The pending Enterprise completion result is invalid.");
        }
        // The hash must already be 64 lowercase hex characters, so the later Trim never changes
        // it.
        if (payload.LeaseWorkspaceIdentityHash is not null && !IsSha256(payload.LeaseWorkspaceIdentityHash))
            throw new InvalidDataException("The pending Enterprise completion workspace identity is invalid.");
        // default DateTimeOffset values are rejected, so a zero timestamp left after
        // deserialization fails.
        if (payload.LeaseExpiresAt == default || payload.CreatedAt == default)
            throw new InvalidDataException("The pending Enterprise completion timestamps are invalid.");
        // The returned copy holds trimmed values; the caller's request is not modified.
        return payload with
        {
            Request = request with
            {
                TenantId = request.TenantId.Trim(),
                NodeId = request.NodeId.Trim(),
                LeaseId = request.LeaseId.Trim(),
                LeaseToken = request.LeaseToken.Trim(),
                CompletionKey = request.CompletionKey.Trim(),
                ResultDigest = request.ResultDigest.Trim()
            },
            WorkspaceId = payload.WorkspaceId.Trim(),
            LeaseWorkspaceIdentityHash = payload.LeaseWorkspaceIdentityHash?.Trim()
        };
    }

    private static void ValidateId(string? value, string name)
    {
        // Null, empty and whitespace-only values fail; the 256-character limit is measured after
        // trimming.
        if (string.IsNullOrWhiteSpace(value)
            || value.Trim().Length > 256
            || value.Any(char.IsControl))
        {
            throw new InvalidDataException($"The pending Enterprise completion {name} is invalid.");
        }
    }

    private static string CreateRecordId(Talletix.Semantics.Execution.EnterpriseLeaseCompletionRequest request)
    {
        // ValidateId rejects control characters, '\n' included, so the newline-joined fields
        // cannot run into each other.
        var material = string.Join('\n',
            request.TenantId.Trim(),
            request.NodeId.Trim(),
            request.LeaseId.Trim(),
            request.CompletionKey.Trim());
        // Lowercase hex output is what IsSha256 and ResolveRecordPath accept.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material))).ToLowerInvariant();
    }

    private static bool Equivalent(NodeEnterprisePendingCompletion left, NodeEnterprisePendingCompletion right)
    {
        // CreatedAt is left out, so a retry made later still matches the stored record.
        return left.Request == right.Request
            && string.Equals(left.WorkspaceId, right.WorkspaceId, StringComparison.Ordinal)
            && string.Equals(left.LeaseWorkspaceIdentityHash, right.LeaseWorkspaceIdentityHash, StringComparison.Ordinal)
            && left.LeaseExpiresAt == right.LeaseExpiresAt;
    }

    private static NodeEnterprisePendingCompletion ToRecord(string recordId, PendingPayload payload)
    {
        return new NodeEnterprisePendingCompletion(
            recordId,
            payload.Request,
            payload.WorkspaceId,
            payload.LeaseWorkspaceIdentityHash,
            payload.LeaseExpiresAt,
            payload.CreatedAt);
    }

    private static bool IsSha256(string? value)
    {
        // Uppercase hex is rejected; a null value fails because null?.Length == 64 is false.
        return value?.Length == 64 && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    /// <summary>
    /// Stored unencrypted around the ciphertext; RecordId and CreatedAt are repeated inside the
    /// payload so ReadAsync can check that they agree.
    /// </summary>
    private sealed record PendingEnvelope(
        int SchemaVersion,
        string RecordId,
        DateTimeOffset CreatedAt,
        string ProtectedPayload);

    /// <summary>
    /// Encrypted as a whole; it carries its own SchemaVersion and CreatedAt, which ReadAsync checks
    /// against the envelope.
    /// </summary>
    private sealed record PendingPayload(
        int SchemaVersion,
        Talletix.Semantics.Execution.EnterpriseLeaseCompletionRequest Request,
        string WorkspaceId,
        string? LeaseWorkspaceIdentityHash,
        DateTimeOffset LeaseExpiresAt,
        DateTimeOffset CreatedAt);
}
