namespace Talletix.Scripting;

/// <summary>
/// Connection settings for an S3-compatible store; CacheKey (usually the connection name) keys the
/// cached client.
/// </summary>
public sealed record S3ConnectionOptions(
    string CacheKey,
    string Endpoint,
    string AccessKey,
    string SecretKey,
    string? Region = null,
    string? SessionToken = null);

public sealed record S3BucketInfo(string Name, string CreationDate);

public sealed record S3ObjectInfo(string Key, ulong Size, string LastModified, string ETag);

public sealed record S3ListOptions(string? Prefix, bool Recursive, int MaxKeys);

/// <summary>
/// Method is GET or PUT; Expiry is in seconds.
/// </summary>
public sealed record S3PresignedUrlOptions(string Method, int Expiry);
