/*
 * Declares the S3 operations that scripts call, each naming its store through an
 * S3ConnectionOptions value whose CacheKey picks the cached client, with InvalidateCache to drop
 * one or all of those clients. PolicyAwareS3ScriptService implements it by running the "s3"
 * availability check before each operation and forwarding it.
 */
namespace Talletix.Scripting;

/// <summary>
/// S3-compatible storage for scripts. Every call takes its connection explicitly.
/// </summary>
public interface IS3ScriptService
{
    Task<IReadOnlyList<S3BucketInfo>> ListBucketsAsync(S3ConnectionOptions connection, CancellationToken cancellationToken = default);
    Task<bool> BucketExistsAsync(S3ConnectionOptions connection, string bucket, CancellationToken cancellationToken = default);
    /// <summary>
    /// A null options value is passed to the implementation unchanged; when given, S3ListOptions
    /// carries Prefix, Recursive and MaxKeys.
    /// </summary>
    Task<IReadOnlyList<S3ObjectInfo>> ListObjectsAsync(S3ConnectionOptions connection, string bucket, S3ListOptions? options = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// The result is nullable, so a caller must handle a null text.
    /// </summary>
    Task<string?> GetObjectTextAsync(S3ConnectionOptions connection, string bucket, string key, CancellationToken cancellationToken = default);
    Task<bool> GetObjectAsync(S3ConnectionOptions connection, string bucket, string key, string localPath, CancellationToken cancellationToken = default);
    Task<bool> PutObjectTextAsync(S3ConnectionOptions connection, string bucket, string key, string content, string? contentType = null, CancellationToken cancellationToken = default);
    Task<bool> PutObjectAsync(S3ConnectionOptions connection, string bucket, string key, string localPath, string? contentType = null, CancellationToken cancellationToken = default);
    Task<bool> DeleteObjectAsync(S3ConnectionOptions connection, string bucket, string key, CancellationToken cancellationToken = default);
    Task<bool> ObjectExistsAsync(S3ConnectionOptions connection, string bucket, string key, CancellationToken cancellationToken = default);
    /// <summary>
    /// This region is a separate parameter from the connection's own Region.
    /// </summary>
    Task<bool> CreateBucketAsync(S3ConnectionOptions connection, string bucket, string? region = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Source and destination share the one connection, so both buckets must be reachable with the
    /// same credentials.
    /// </summary>
    Task<bool> CopyObjectAsync(S3ConnectionOptions connection, string srcBucket, string srcKey, string dstBucket, string dstKey, CancellationToken cancellationToken = default);
    Task<string> GetPresignedUrlAsync(S3ConnectionOptions connection, string bucket, string key, S3PresignedUrlOptions? options = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Null drops every cached client.
    /// </summary>
    void InvalidateCache(string? cacheKey = null);
}
