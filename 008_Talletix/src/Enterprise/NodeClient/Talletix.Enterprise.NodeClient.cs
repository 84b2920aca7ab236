using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace Talletix.Enterprise.NodeClient;

/// <summary>
/// Represents request and contract failures from an Enterprise Node.
/// </summary>
public class EnterpriseNodeClientException : HttpRequestException
{
    /// <summary>Initializes a new <see cref="EnterpriseNodeClientException"/>.</summary>
    public EnterpriseNodeClientException(HttpStatusCode? statusCode, string message, Exception? innerException = null)
        : base(message ?? "The Enterprise Node request failed.", innerException, statusCode) { }
}

/// <summary>Represents a token rejected for authentication or authorization.</summary>
public sealed class EnterpriseNodeClientAuthenticationException : EnterpriseNodeClientException
{
    /// <summary>Initializes a new authentication exception.</summary>
    public EnterpriseNodeClientAuthenticationException(string message) : base(HttpStatusCode.Unauthorized, message) { }
}

/// <summary>Represents a contract mismatch, malformed response, or protocol violation.</summary>
public sealed class EnterpriseNodeProtocolException : EnterpriseNodeClientException
{
    /// <summary>Initializes a new protocol exception.</summary>
    public EnterpriseNodeProtocolException(string message) : base(HttpStatusCode.Conflict, message) { }
}

/// <summary>Represents a workspace revision that failed its integrity check.</summary>
public sealed class EnterpriseNodeWorkspaceRevisionIntegrityException : EnterpriseNodeClientException
{
    /// <summary>Initializes a new workspace-integrity exception.</summary>
    public EnterpriseNodeWorkspaceRevisionIntegrityException(string message) : base(null, message) { }
}

/// <summary>Represents an artifact that failed its integrity check.</summary>
public sealed class EnterpriseNodeArtifactIntegrityException : EnterpriseNodeClientException
{
    /// <summary>Initializes a new artifact-integrity exception.</summary>
    public EnterpriseNodeArtifactIntegrityException(string message) : base(null, message) { }
}

/// <summary>
/// Configures the exact workspace-revision cache.
/// </summary>
public sealed record EnterpriseWorkspaceRevisionCacheOptions(
    string RootDirectory,
    long MaximumBytes,
    int MaximumArtifacts,
    int MaximumParallelDownloads = 8,
    int MaximumDownloadAttempts = 3)
{
    /// <summary>Validates budgets and filesystem-independent bounds.</summary>
    public IReadOnlyList<string> Validate()
    {
        // Every failed check adds its own message rather than stopping at the first, so callers
        // see all problems at once.
        List<string> errors = [];
        // Only the string is checked here, not whether the directory exists or is writable.
        if (string.IsNullOrWhiteSpace(RootDirectory)
            || RootDirectory.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            errors.Add("A cache root directory is required.");
        // The floor is 32 MiB (32 × 1024 × 1024 = 33554432 bytes), the size of one maximum
        // standalone artifact per the message, so a smaller quota could never hold one.
        if (MaximumBytes < 33554432L)
            errors.Add("The cache byte quota must fit one maximum standalone artifact.");
        if (MaximumArtifacts < 256)
            errors.Add("The cache artifact quota must fit one maximum exact closure.");
        // Both bounds are inclusive, so 1 and 16 pass; the default of 8 is within range.
        if (MaximumParallelDownloads is < 1 or > 16)
            errors.Add("The cache parallel-download limit is invalid.");
        // Accepted values run from 1 to 5 inclusive; the default of 3 passes.
        if (MaximumDownloadAttempts is < 1 or > 5)
            errors.Add("The cache download-attempt limit is invalid.");
        // An empty list means the options passed every check; nothing is thrown.
        return errors;
    }
}

/// <summary>
/// Describes the result of evaluating workspace-revision root trust.
/// </summary>
public sealed record EnterpriseWorkspaceRevisionRootTrustResult(
    bool Accepted,
    string? FailureCode = null);
