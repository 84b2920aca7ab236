/*
 * The manifest is reread through Load on every GetPosture and Evaluate call, so edits to
 * tool-trust.json apply to the next call without a restart. Evaluate hashes the tool's combined
 * source, finds the first entry matching name, scope and workflow, and reports one status with a
 * reason.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Talletix.Services;

/// <summary>
/// Trust of workspace tools called remotely. A workspace opts in by holding a tool-trust.json
/// manifest at its root; from then on a tool runs only when an entry for its name, scope and
/// workflow holds the SHA-256 fingerprint of the tool's current combined script source and has
/// not expired. An unreadable manifest trusts nothing. Without a manifest trust is not required.
/// </summary>
public sealed class WorkspaceToolTrustService : IRemoteOpsToolTrustService
{
    public const string ManifestFileName = "tool-trust.json";
    private const string Algorithm = "sha256";

    private readonly IMcpWorkspaceServices _workspaceServices;
    private readonly IFileSystem _fileSystem;

    public WorkspaceToolTrustService(IMcpWorkspaceServices workspaceServices, IFileSystem fileSystem)
    {
        _workspaceServices = workspaceServices;
        _fileSystem = fileSystem;
    }

    public RemoteOpsToolTrustPosture GetPosture()
    {
        var manifest = Load(out var path, out _);
        // A manifest counts as present only while a workspace is open and the file exists.
        // Manifest.Count is zero for an absent or unreadable file.
        return new RemoteOpsToolTrustPosture(path.Length > 0 && _fileSystem.FileExists(path), Algorithm, path, manifest.Count);
    }

    public RemoteOpsToolTrustEvaluation Evaluate(RemoteOpsToolTrustInput input)
    {
        var entries = Load(out var path, out var error);
        // The fingerprint is "sha256:" followed by 64 lowercase hex digits. A null source is
        // hashed as an empty string.
        var fingerprint = Algorithm + ":" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(input.CombinedSource ?? "")));
        var required = path.Length > 0 && _fileSystem.FileExists(path);
        // The tool name is compared case-sensitively. Scope is compared case-insensitively, and an
        // entry without a scope counts as "global". The workflow name is compared only when
        // input.Scope is "workflow". The first match wins, so later duplicate entries are ignored.
        var entry = entries.FirstOrDefault(e =>
            string.Equals(e.ToolName, input.ToolName, StringComparison.Ordinal)
            && string.Equals(e.Scope ?? "global", input.Scope, StringComparison.OrdinalIgnoreCase)
            && (input.Scope != "workflow" || string.Equals(e.WorkflowName, input.WorkflowName, StringComparison.Ordinal)));
        // The order of checks decides the status. An entry that is both stale and expired reports
        // "changed". The fingerprint match ignores case, so uppercase hex in the manifest still
        // matches. An entry with no ExpiresAt never expires, and an expiry equal to now already
        // counts as expired.
        var (trusted, status, reason) =
            !required ? (false, "not-required", "This workspace has no tool trust manifest.")
            : error != null ? (false, "manifest-invalid", "The tool trust manifest could not be read.")
            : entry is null ? (false, "untrusted", "No trust entry exists for this tool.")
            : !string.Equals(entry.Fingerprint, fingerprint, StringComparison.OrdinalIgnoreCase) ? (false, "changed", "The tool's script changed since it was trusted.")
            : entry.ExpiresAt is { } expires && expires <= DateTimeOffset.UtcNow ? (false, "expired", "The tool's trust entry has expired.")
            : (true, "trusted", "The tool's script matches its trust entry.");
        return new RemoteOpsToolTrustEvaluation(input.ToolName, required, trusted, status, reason, fingerprint,
            input.ResolvedScriptPath, input.Scope, input.WorkflowName, entry?.Id ?? "", entry?.TrustedBy ?? "",
            entry?.TrustedAt, entry?.ExpiresAt, Algorithm, path, [], error is null ? [] : [error]);
    }

    private IReadOnlyList<TrustEntry> Load(out string path, out string? error)
    {
        error = null;
        path = _workspaceServices.CurrentWorkspace is { } workspace ? Path.Combine(workspace.RootPath, ManifestFileName) : "";
        if (path.Length == 0 || !_fileSystem.FileExists(path)) return [];
        try
        {
            // A manifest of null, or one without Entries, gives an empty list. It is required but
            // trusts nothing, so every tool is "untrusted". Only JsonException becomes a manifest
            // error; exceptions from reading the file reach the caller.
            return JsonSerializer.Deserialize<TrustManifest>(_fileSystem.ReadAllText(path), JsonOptions)?.Entries ?? [];
        }
        catch (JsonException ex)
        {
            error = ex.Message;
            return [];
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private sealed record TrustManifest(List<TrustEntry>? Entries);

    private sealed record TrustEntry(string? Id, string? ToolName, string? Scope, string? WorkflowName,
        string? Fingerprint, string? TrustedBy, DateTimeOffset? TrustedAt, DateTimeOffset? ExpiresAt);
}
