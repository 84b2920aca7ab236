namespace Talletix.Scripting.Namespaces;

/// <summary>
/// g.s3: S3-compatible storage over the host's IS3ScriptService. Bytes cross as base64 text;
/// every call takes its connection first.
/// </summary>
[ScriptNamespace("s3", "S3-compatible object storage; every call takes its connection first.")]
public sealed class S3Namespace(ScriptContext ctx)
{
    private IS3ScriptService S3 => ctx.S3 ?? throw new InvalidOperationException("g.s3 requires an S3 script service.");

    private static T Run<T>(Task<T> task) => task.GetAwaiter().GetResult();

    public List<Dictionary<string, object?>> ListBuckets(S3ConnectionOptions connection) =>
        Run(S3.ListBucketsAsync(connection, ctx.CancellationToken))
            .Select(b => new Dictionary<string, object?> { ["name"] = b.Name, ["creationDate"] = b.CreationDate }).ToList();

    public bool BucketExists(S3ConnectionOptions connection, string bucket) => Run(S3.BucketExistsAsync(connection, bucket, ctx.CancellationToken));

    /// <summary>Recursive listing under prefix; a continuation token lists only keys after it.</summary>
    public List<Dictionary<string, object?>> ListObjects(S3ConnectionOptions connection, string bucket, string? prefix, string? continuationToken) =>
        Run(S3.ListObjectsAsync(connection, bucket, new S3ListOptions(prefix, true, 1000), ctx.CancellationToken))
            .Where(o => continuationToken == null || string.CompareOrdinal(o.Key, continuationToken) > 0)
            .Select(o => new Dictionary<string, object?> { ["key"] = o.Key, ["size"] = (double)o.Size, ["lastModified"] = o.LastModified, ["etag"] = o.ETag })
            .ToList();

    public string? GetObjectText(S3ConnectionOptions connection, string bucket, string key) => Run(S3.GetObjectTextAsync(connection, bucket, key, ctx.CancellationToken));

    /// <summary>The object's bytes as base64, or null when it could not be read.</summary>
    public string? GetObject(S3ConnectionOptions connection, string bucket, string key)
    {
        var path = Path.GetTempFileName();
        try
        {
            return Run(S3.GetObjectAsync(connection, bucket, key, path, ctx.CancellationToken)) ? Convert.ToBase64String(File.ReadAllBytes(path)) : null;
        }
        finally { File.Delete(path); }
    }

    public bool PutObjectText(S3ConnectionOptions connection, string bucket, string key, string text, string? contentType) =>
        Run(S3.PutObjectTextAsync(connection, bucket, key, text, contentType, ctx.CancellationToken));

    public bool PutObject(S3ConnectionOptions connection, string bucket, string key, string contentBase64, string? contentType)
    {
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(path, Convert.FromBase64String(contentBase64));
            return Run(S3.PutObjectAsync(connection, bucket, key, path, contentType, ctx.CancellationToken));
        }
        finally { File.Delete(path); }
    }

    public bool DeleteObject(S3ConnectionOptions connection, string bucket, string key) => Run(S3.DeleteObjectAsync(connection, bucket, key, ctx.CancellationToken));
    public bool ObjectExists(S3ConnectionOptions connection, string bucket, string key) => Run(S3.ObjectExistsAsync(connection, bucket, key, ctx.CancellationToken));
    public bool CreateBucket(S3ConnectionOptions connection, string bucket) => Run(S3.CreateBucketAsync(connection, bucket, connection.Region, ctx.CancellationToken));

    public bool CopyObject(S3ConnectionOptions connection, string sourceBucket, string sourceKey, string destinationBucket, string destinationKey) =>
        Run(S3.CopyObjectAsync(connection, sourceBucket, sourceKey, destinationBucket, destinationKey, ctx.CancellationToken));

    public string? GetPresignedUrl(S3ConnectionOptions connection, string bucket, string key, int expiresInMinutes, string method) =>
        Run(S3.GetPresignedUrlAsync(connection, bucket, key, new S3PresignedUrlOptions(method.ToUpperInvariant(), expiresInMinutes * 60), ctx.CancellationToken));
}
