/*
 * Loads and checks the settings for a development draft test runner from a small JSON file. Read
 * limits the file size and deserializes it with web defaults, rejecting unknown properties and
 * nesting deeper than 8. It then calls Validate, which checks the listen address, the paths, the
 * workspace scopes and the source inspection origins. Validate ends by calling ReadToken, so a bad
 * credential file makes loading fail as well. ReadToken can be called again later to get the
 * credential bytes.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Talletix.Workspace.Authoring;
using Talletix.Workspace.Authoring.Http;

namespace Talletix.Workspace.TestRunner;

public sealed record DraftTestRunnerOptions
{
    /// <summary>
    /// System.Text.Json binds JSON properties to this single public constructor's parameters by
    /// name, and the web defaults make that match case-insensitive. Omitted optional parameters
    /// stay null.
    /// </summary>
    public DraftTestRunnerOptions(bool EnableDevelopmentDraftExecution, string ListenUrl, string TokenFile,
        string DataDirectory, IReadOnlyList<WorkspaceAuthoringScope> Scopes, string? CertificateFile = null,
        WorkspaceSourceInspectionOptions? SourceInspection = null) => (this.EnableDevelopmentDraftExecution, this.ListenUrl,
        this.TokenFile, this.DataDirectory, this.Scopes, this.CertificateFile, this.SourceInspection) = (
        EnableDevelopmentDraftExecution, ListenUrl, TokenFile, DataDirectory, Scopes, CertificateFile, SourceInspection);
    public bool EnableDevelopmentDraftExecution { get; init; }
    public string ListenUrl { get; init; }
    public string TokenFile { get; init; }
    public string DataDirectory { get; init; }
    public IReadOnlyList<WorkspaceAuthoringScope> Scopes { get; init; }
    public string? CertificateFile { get; init; }
    public WorkspaceSourceInspectionOptions? SourceInspection { get; init; }

    public static DraftTestRunnerOptions Read(string path)
    {
        var file = new FileInfo(path);
        // Empty files and files over 16 KiB are rejected before any bytes are read, so a
        // 20,000-byte file fails here.
        if (!file.Exists || file.Length is < 1 or > 16_384) throw new ArgumentException("Choose a bounded development runner configuration file.");
        var options = JsonSerializer.Deserialize<DraftTestRunnerOptions>(File.ReadAllBytes(path), new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            MaxDepth = 8
        });
        // Deserialize returns null when the whole document is the JSON literal null.
        if (options is null) throw new ArgumentException("Invalid runner configuration.");
        options.Validate();
        return options;
    }
    public void Validate()
    {
        if (!EnableDevelopmentDraftExecution || !Uri.TryCreate(ListenUrl, UriKind.Absolute, out var uri) ||
            uri.Scheme != "https" && (uri.Scheme != "http" || !uri.IsLoopback) || uri.AbsolutePath != "/" ||
            uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 ||
            !Path.IsPathFullyQualified(DataDirectory) || !Path.IsPathFullyQualified(TokenFile) ||
            uri.Scheme == "https" && (CertificateFile is null || !Path.IsPathFullyQualified(CertificateFile)) ||
            Scopes is null || Scopes is not { Count: >= 1 and <= 16 } || Scopes.Distinct().Count() != Scopes.Count ||
            Scopes.Any(s => s is null || !Exact(s.TenantId) || !Exact(s.WorkspaceId)))
            throw new ArgumentException("Explicitly enable development execution with a fixed HTTPS address (or loopback HTTP), credential file, data directory and exact workspaces.");
        foreach (var scope in Scopes) scope.Validate();
        SourceInspection?.Validate();
        // Each development origin is compared against the configured scopes by building a new
        // scope, so the check depends on the scope type's own equality. Distinct above depends on
        // it too.
        if (SourceInspection?.DevelopmentOrigins.Any(origin => !Scopes.Contains(new WorkspaceAuthoringScope(origin.TenantId, origin.WorkspaceId))) == true)
            throw new ArgumentException("Source inspection development origins must belong to a configured runner workspace.");
        // The result is discarded, because the call only needs to throw on an unusable credential
        // file at load time.
        ReadToken();
    }
    public byte[] ReadToken()
    {
        var file = new FileInfo(TokenFile);
        // 258 bytes leaves room for a 256-character credential plus CRLF. Reparse points such as
        // symbolic links are refused.
        if (!file.Exists || file.Length is < 43 or > 258 || (file.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException("The development runner credential file is missing or invalid.");
        using var stream = file.OpenRead();
        // The buffer is one byte larger than the limit, so a file that has grown since the size
        // check reads as 259 bytes. With throwOnEndOfStream false, a shorter file just returns its
        // length.
        Span<byte> bytes = stackalloc byte[259];
        var count = stream.ReadAtLeast(bytes, bytes.Length, false);
        if (count > 258) throw new InvalidOperationException("Invalid development credential length.");
        // Only trailing CR and LF are trimmed, so a 44-byte file of 43 characters plus "\n" yields
        // 43 characters. Any other whitespace fails the character check below.
        var value = System.Text.Encoding.ASCII.GetString(bytes[..count]).TrimEnd('\r', '\n');
        if (value.Length is < 43 or > 256 || value.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '_')))
            throw new InvalidOperationException("Invalid development credential.");
        return System.Text.Encoding.ASCII.GetBytes(value);
    }
    /// <summary>
    /// A value is exact when it is non-blank and contains neither a '*' wildcard nor any
    /// whitespace.
    /// </summary>
    private static bool Exact(string? value) => !string.IsNullOrWhiteSpace(value) && !value.Contains('*') && !value.Any(char.IsWhiteSpace);
}
