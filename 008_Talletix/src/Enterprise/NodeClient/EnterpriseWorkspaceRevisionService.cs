using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.MemoryMappedFiles;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.RateLimiting;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Enterprise.NodeClient;

/// <summary>
/// Fixed limits for downloads, metadata and quarantine. MaximumMetadataBytes is 4 MiB (4,194,304
/// bytes) and MaximumQuarantineBytes is 64 MiB (67,108,864 bytes).
/// </summary>
public static class EnterpriseWorkspaceRevisionCacheLimits
{
    public const int MaximumParallelDownloads = 16;
    public const int MaximumDownloadAttempts = 5;
    public const int MetadataSchemaVersion = 1;
    public const int MaximumMetadataBytes = 4 * 1024 * 1024;
    public const int MaximumQuarantineFiles = 8;
    public const long MaximumQuarantineBytes = 64L * 1024 * 1024;
}

/// <summary>
/// Supplies the access token for requests to the server node.
/// </summary>
public interface IEnterpriseNodeAccessTokenProvider
{
    ValueTask<string> GetAccessTokenAsync(CancellationToken cancellationToken = default);
}
