/*
 * Wraps a MinIO SDK client to run S3 bucket and object operations: listing, existence checks, text
 * and file download and upload, delete, copy, bucket creation and presigned URLs. Every public
 * operation first calls ResolveClientOrThrow. That method looks up a client in a process-wide
 * concurrent cache keyed by the connection's CacheKey and calls BuildClient on a miss. Build
 * failures become an InvalidOperationException with a descriptive message, and cached clients stay
 * until InvalidateCache removes them. The bool methods other than BucketExistsAsync and
 * ObjectExistsAsync return true once the SDK call completes, and SDK failures propagate as
 * exceptions rather than false.
 */
using System.Collections.Concurrent;
using Minio;
using Minio.DataModel.Args;
using Minio.Exceptions;
using System.Text;

namespace Talletix.Scripting.S3;

/// <summary>
/// Provides S3-compatible storage operations for scripts via the MinIO SDK.
/// </summary>
public sealed class S3ScriptService : IS3ScriptService
{
    /// <summary>
    /// Static, so every S3ScriptService instance in the process shares it. Connections with the
    /// same CacheKey get whichever client was stored first under that key.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IMinioClient?> ClientCache = new();

    // -------------------------------------------------------------------------
    // IS3ScriptService — bucket operations
    // -------------------------------------------------------------------------

    public async Task<IReadOnlyList<S3BucketInfo>> ListBucketsAsync(
        S3ConnectionOptions connection,
        CancellationToken cancellationToken = default)
    {
        var client = ResolveClientOrThrow(connection);
        var raw = await client.ListBucketsAsync(cancellationToken);
        // A missing CreationDate becomes an empty string rather than null.
        return raw.Buckets
            .Select(b => new S3BucketInfo(b.Name, b.CreationDate?.ToString() ?? string.Empty))
            .ToList();
    }

    public async Task<bool> BucketExistsAsync(
        S3ConnectionOptions connection, string bucket,
        CancellationToken cancellationToken = default)
    {
        var client = ResolveClientOrThrow(connection);
        return await client.BucketExistsAsync(
            new BucketExistsArgs().WithBucket(bucket), cancellationToken);
    }

    // -------------------------------------------------------------------------
    // IS3ScriptService — object operations
    // -------------------------------------------------------------------------

    public async Task<IReadOnlyList<S3ObjectInfo>> ListObjectsAsync(
        S3ConnectionOptions connection,
        string bucket,
        S3ListOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        var client = ResolveClientOrThrow(connection);
        // Without options, the listing is recursive with no prefix and stops at 1000 keys.
        options ??= new S3ListOptions(null, true, 1000);

        var args = new ListObjectsArgs()
            .WithBucket(bucket)
            .WithRecursive(options.Recursive);

        // A null or empty prefix is not sent, so the whole bucket is listed.
        if (!string.IsNullOrEmpty(options.Prefix))
            args.WithPrefix(options.Prefix);

        var objects = new List<S3ObjectInfo>();
        await foreach (var item in client.ListObjectsEnumAsync(args, cancellationToken))
        {
            // Directory-like entries are skipped and do not count towards MaxKeys.
            if (item.IsDir)
                continue;

            objects.Add(new S3ObjectInfo(
                Key:          item.Key,
                Size:         item.Size,
                LastModified: item.LastModified ?? string.Empty,
                ETag:         item.ETag ?? string.Empty));

            // The cap is checked after adding, so MaxKeys of 0 or less still returns one object
            // when any exists. With MaxKeys 2 and five objects, the loop stops after the second.
            if (objects.Count >= options.MaxKeys)
                break;
        }

        return objects;
    }

    public async Task<string?> GetObjectTextAsync(
        S3ConnectionOptions connection, string bucket, string key,
        CancellationToken cancellationToken = default)
    {
        var client = ResolveClientOrThrow(connection);
        // Assigned only inside the download callback, so null is returned if the callback never
        // runs.
        string? content = null;

        await client.GetObjectAsync(
            new GetObjectArgs()
                .WithBucket(bucket)
                .WithObject(key)
                .WithCallbackStream(async (stream, ct) =>
                {
                    // Decodes as UTF-8; StreamReader also honours a leading byte-order mark if
                    // present.
                    using var reader = new StreamReader(stream, Encoding.UTF8);
                    content = await reader.ReadToEndAsync(ct);
                }),
            cancellationToken);

        return content;
    }

    public async Task<bool> GetObjectAsync(
        S3ConnectionOptions connection, string bucket, string key, string localPath,
        CancellationToken cancellationToken = default)
    {
        var client = ResolveClientOrThrow(connection);

        // The SDK writes the object to localPath; true is returned only after the download
        // finishes.
        await client.GetObjectAsync(
            new GetObjectArgs()
                .WithBucket(bucket)
                .WithObject(key)
                .WithFile(localPath),
            cancellationToken);

        return true;
    }

    public async Task<bool> PutObjectTextAsync(
        S3ConnectionOptions connection, string bucket, string key,
        string content, string? contentType = null,
        CancellationToken cancellationToken = default)
    {
        var client     = ResolveClientOrThrow(connection);
        // Null content uploads an empty object. Encoding first gives the exact byte length for
        // WithObjectSize: "é" is one char but two UTF-8 bytes, so a char count would be wrong.
        var bytes      = Encoding.UTF8.GetBytes(content ?? string.Empty);
        // Disposed when the method returns, which is after PutObjectAsync has been awaited.
        using var mem  = new MemoryStream(bytes);

        // Content type falls back to text/plain when null or empty.
        var args = new PutObjectArgs()
            .WithBucket(bucket)
            .WithObject(key)
            .WithStreamData(mem)
            .WithObjectSize(bytes.Length)
            .WithContentType(string.IsNullOrEmpty(contentType) ? "text/plain" : contentType);

        await client.PutObjectAsync(args, cancellationToken);
        return true;
    }

    public async Task<bool> PutObjectAsync(
        S3ConnectionOptions connection, string bucket, string key, string localPath,
        string? contentType = null, CancellationToken cancellationToken = default)
    {
        var client = ResolveClientOrThrow(connection);

        var args = new PutObjectArgs()
            .WithBucket(bucket)
            .WithObject(key)
            .WithFileName(localPath);

        // Set only when given, unlike PutObjectTextAsync, which always sends a type.
        if (!string.IsNullOrEmpty(contentType))
            args.WithContentType(contentType);

        await client.PutObjectAsync(args, cancellationToken);
        return true;
    }

    public async Task<bool> DeleteObjectAsync(
        S3ConnectionOptions connection, string bucket, string key,
        CancellationToken cancellationToken = default)
    {
        var client = ResolveClientOrThrow(connection);

        // Any exception from RemoveObjectAsync propagates instead of producing false.
        await client.RemoveObjectAsync(
            new RemoveObjectArgs()
                .WithBucket(bucket)
                .WithObject(key),
            cancellationToken);

        return true;
    }

    public async Task<bool> ObjectExistsAsync(
        S3ConnectionOptions connection, string bucket, string key,
        CancellationToken cancellationToken = default)
    {
        var client = ResolveClientOrThrow(connection);
        // Only object-not-found and bucket-not-found map to false; other failures, such as access
        // or network errors, propagate to the caller.
        try
        {
            // A metadata stat checks existence without downloading the object body.
            await client.StatObjectAsync(
                new StatObjectArgs()
                    .WithBucket(bucket)
                    .WithObject(key),
                cancellationToken);
            return true;
        }
        catch (Exception ex) when (
            ex is ObjectNotFoundException or BucketNotFoundException)
        {
            return false;
        }
    }

    public async Task<bool> CreateBucketAsync(
        S3ConnectionOptions connection, string bucket,
        string? region = null, CancellationToken cancellationToken = default)
    {
        var client = ResolveClientOrThrow(connection);
        var args = new MakeBucketArgs().WithBucket(bucket);

        // The region is sent as the bucket location only when non-empty.
        if (!string.IsNullOrEmpty(region))
            args.WithLocation(region);

        await client.MakeBucketAsync(args, cancellationToken);
        return true;
    }

    public async Task<bool> CopyObjectAsync(
        S3ConnectionOptions connection,
        string srcBucket, string srcKey,
        string dstBucket, string dstKey,
        CancellationToken cancellationToken = default)
    {
        var client = ResolveClientOrThrow(connection);

        // The destination goes in the outer args and the source in CopySourceObjectArgs, so the
        // copy runs on the server without passing data through this process.
        await client.CopyObjectAsync(
            new CopyObjectArgs()
                .WithBucket(dstBucket)
                .WithObject(dstKey)
                .WithCopyObjectSource(
                    new CopySourceObjectArgs()
                        .WithBucket(srcBucket)
                        .WithObject(srcKey)),
            cancellationToken);

        return true;
    }

    /// <summary>
    /// Generates a pre-signed URL for an S3 object.
    /// </summary>
    public async Task<string> GetPresignedUrlAsync(
        S3ConnectionOptions connection, string bucket, string key,
        S3PresignedUrlOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        var client = ResolveClientOrThrow(connection);
        // The default is a GET URL with an expiry of 3600, one hour in seconds.
        options ??= new S3PresignedUrlOptions("GET", 3600);

        // Only "PUT", in any letter case, yields an upload URL; every other method string yields a
        // GET URL.
        if (options.Method.Equals("PUT", StringComparison.OrdinalIgnoreCase))
        {
            return await client.PresignedPutObjectAsync(
                new PresignedPutObjectArgs()
                    .WithBucket(bucket)
                    .WithObject(key)
                    .WithExpiry(options.Expiry));
        }

        return await client.PresignedGetObjectAsync(
            new PresignedGetObjectArgs()
                .WithBucket(bucket)
                .WithObject(key)
                .WithExpiry(options.Expiry));
    }

    public void InvalidateCache(string? cacheKey = null)
    {
        // A null key empties the whole cache; an unknown key is a no-op. The next call for a
        // removed key builds a fresh client.
        if (cacheKey is not null)
            ClientCache.TryRemove(cacheKey, out _);
        else
            ClientCache.Clear();
    }

    /// <summary>
    /// Builds a MinIO client from provided connection options.
    /// </summary>
    internal static IMinioClient BuildClient(S3ConnectionOptions connection)
    {
        if (connection == null)
        {
            throw new ArgumentNullException(nameof(connection), "S3Connection configuration is null.");
        }

        if (string.IsNullOrWhiteSpace(connection.Endpoint))
        {
            throw new ArgumentException("Endpoint is missing or empty in S3 connection configuration.");
        }

        var secure = false;
        var endpoint = connection.Endpoint.Trim();
        if (endpoint.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            secure = true;
            endpoint = endpoint["https://".Length..];
        }
        else if (endpoint.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            endpoint = endpoint["http://".Length..];
        }

        var builder = new MinioClient()
            .WithEndpoint(endpoint)
            .WithCredentials(connection.AccessKey, connection.SecretKey);

        // Optional settings are applied only when non-empty, so blank values leave the SDK's own
        // behaviour in place.
        if (!string.IsNullOrEmpty(connection.SessionToken))
            builder.WithSessionToken(connection.SessionToken);
        if (!string.IsNullOrEmpty(connection.Region))
            builder.WithRegion(connection.Region);
        if (secure)
            builder.WithSSL(true);

        return builder.Build();
    }

    /// <summary>
    /// Resolves the MinIO client for a connection, throwing InvalidOperationException on failure.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// Thrown when the client cannot be created.
    /// </exception>
    private IMinioClient ResolveClientOrThrow(S3ConnectionOptions connection)
    {
        // Turns the tuple result into an exception, so callers see a single exception type
        // carrying the message built by ResolveClient.
        var (client, error) = ResolveClient(connection);
        if (client is null)
            throw new InvalidOperationException(error!);
        return client;
    }

    /// <summary>
    /// Returns a cached MinIO client for the given connection, creating one if needed.
    /// </summary>
    private static (IMinioClient? Client, string? Error) ResolveClient(S3ConnectionOptions connection)
    {
        // A cache hit returns at once without rechecking the connection's other settings.
        if (ClientCache.TryGetValue(connection.CacheKey, out var cached))
            return (cached, null);

        try
        {
            // Two threads missing at once may both build a client; the later indexer assignment
            // replaces the earlier entry.
            var client = BuildClient(connection);
            ClientCache[connection.CacheKey] = client;
            return (client, null);
        }
        catch (Exception e)
        {
            // The inner exception's message is preferred when present, so a wrapped root cause is
            // shown instead of the outer wrapper's text.
            var errorMsg = e.InnerException?.Message ?? e.Message;
            return (null,
                $"Failed to create S3 client from '{connection.CacheKey}': {errorMsg}. " +
                "Ensure the S3 secret contains a valid JSON configuration with Endpoint, AccessKey, and SecretKey.");
        }
    }
}
