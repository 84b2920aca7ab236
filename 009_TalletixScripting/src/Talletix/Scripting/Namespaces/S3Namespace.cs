/*
 * Gives scripts S3-compatible storage by wrapping each IS3ScriptService call and blocking on its
 * task. Each camelCase script function resolves its trailing connection argument through
 * Connection and ResolveConnection, calls the matching PascalCase helper, and wraps the outcome as
 * [result, null] through Success; getPresignedUrl alone returns its value bare. Binary content
 * passes through temporary files: GetObject downloads into one and reads it back as base64, and
 * PutObject decodes base64 into one before uploading. Errors never fill the pair's second slot;
 * they surface as thrown exceptions.
 */
using System.ComponentModel;

namespace Talletix.Scripting.Namespaces;

/// <summary>
/// g.s3: S3-compatible storage over the host's IS3ScriptService. The PascalCase helpers take the
/// connection first and bytes as base64 text; the script functions take Janet's order, the
/// connection last (a saved connection's name, or {endpoint, accessKey, secretKey, region,
/// sessionToken}; absent means the saved connection "default"), and return [result, null] as
/// Janet's do.
/// </summary>
[ScriptNamespace("s3", "S3-compatible object storage; the connection comes last: a saved connection's name or {endpoint, accessKey, secretKey, region, sessionToken}.")]
public sealed class S3Namespace(ScriptContext ctx)
{
    /// <summary>
    /// Looked up on each use, so a host without ctx.S3 still builds the namespace and fails only
    /// when a function runs.
    /// </summary>
    private IS3ScriptService S3 => ctx.S3 ?? throw new InvalidOperationException("g.s3 requires an S3 script service.");

    /// <summary>
    /// Blocks the script thread until the task ends; GetAwaiter().GetResult() rethrows the task's
    /// own exception instead of wrapping it in an AggregateException.
    /// </summary>
    private static T Run<T>(Task<T> task) => task.GetAwaiter().GetResult();

    /// <summary>
    /// Each bucket becomes a plain dictionary so the engine serializes it as a {name, creationDate}
    /// object.
    /// </summary>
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

    /// <summary>
    /// Whatever the service returns, null included, is the result.
    /// </summary>
    public string? GetObjectText(S3ConnectionOptions connection, string bucket, string key) => Run(S3.GetObjectTextAsync(connection, bucket, key, ctx.CancellationToken));

    /// <summary>The object's bytes as base64, or null when it could not be read.</summary>
    public string? GetObject(S3ConnectionOptions connection, string bucket, string key)
    {
        // GetTempFileName creates an empty file and returns its path; the service downloads into
        // that path, since its GetObjectAsync takes a destination path rather than returning
        // bytes.
        var path = Path.GetTempFileName();
        try
        {
            // The service's bool decides the result: true reads the whole file into memory and
            // base64-encodes it, false gives null; the finally deletes the file either way, and
            // also when the call throws.
            return Run(S3.GetObjectAsync(connection, bucket, key, path, ctx.CancellationToken)) ? Convert.ToBase64String(File.ReadAllBytes(path)) : null;
        }
        finally { File.Delete(path); }
    }

    /// <summary>
    /// contentType goes through as given, possibly null; the text/plain default belongs to
    /// putObjectText.
    /// </summary>
    public bool PutObjectText(S3ConnectionOptions connection, string bucket, string key, string text, string? contentType) =>
        Run(S3.PutObjectTextAsync(connection, bucket, key, text, contentType, ctx.CancellationToken));

    public bool PutObject(S3ConnectionOptions connection, string bucket, string key, string contentBase64, string? contentType)
    {
        var path = Path.GetTempFileName();
        try
        {
            // Malformed base64 throws FormatException here, before any upload, and the finally
            // still removes the temp file.
            File.WriteAllBytes(path, Convert.FromBase64String(contentBase64));
            return Run(S3.PutObjectAsync(connection, bucket, key, path, contentType, ctx.CancellationToken));
        }
        finally { File.Delete(path); }
    }

    public bool DeleteObject(S3ConnectionOptions connection, string bucket, string key) => Run(S3.DeleteObjectAsync(connection, bucket, key, ctx.CancellationToken));
    public bool ObjectExists(S3ConnectionOptions connection, string bucket, string key) => Run(S3.ObjectExistsAsync(connection, bucket, key, ctx.CancellationToken));
    /// <summary>
    /// The region comes from the connection itself, so an inline connection without a region passes
    /// null.
    /// </summary>
    public bool CreateBucket(S3ConnectionOptions connection, string bucket) => Run(S3.CreateBucketAsync(connection, bucket, connection.Region, ctx.CancellationToken));

    public bool CopyObject(S3ConnectionOptions connection, string sourceBucket, string sourceKey, string destinationBucket, string destinationKey) =>
        Run(S3.CopyObjectAsync(connection, sourceBucket, sourceKey, destinationBucket, destinationKey, ctx.CancellationToken));

    /// <summary>
    /// The method is upper-cased, so "put" becomes "PUT", and minutes become seconds for the
    /// options: 60 minutes is 3600.
    /// </summary>
    public string? GetPresignedUrl(S3ConnectionOptions connection, string bucket, string key, int expiresInMinutes, string method) =>
        Run(S3.GetPresignedUrlAsync(connection, bucket, key, new S3PresignedUrlOptions(method.ToUpperInvariant(), expiresInMinutes * 60), ctx.CancellationToken));

    /// <summary>
    /// The connection a script names: an object with endpoint, accessKey, secretKey and optional
    /// region and sessionToken (string values only), else a saved connection by name, "default"
    /// when none is given.
    /// </summary>
    public static S3ConnectionOptions ResolveConnection(ScriptContext ctx, object? selector)
    {
        if (selector is Dictionary<string, object?> options)
        {
            // Values that are not strings read as null, so a numeric region counts as absent.
            string? Get(string key) => options.GetValueOrDefault(key) as string;
            // Only endpoint is required; missing keys become empty strings, while region and
            // sessionToken stay null.
            var endpoint = Get("endpoint") ?? throw new InvalidOperationException("S3 connection requires :endpoint");
            // An inline connection fills the first position with its endpoint, where the saved
            // branch below puts the connection's name.
            return new S3ConnectionOptions(endpoint, endpoint, Get("accessKey") ?? "", Get("secretKey") ?? "", Get("region"), Get("sessionToken"));
        }
        // Anything other than a dictionary or a string, null included, selects the saved
        // connection "default".
        var name = selector as string ?? "default";
        // Fails when the context has no secret store, and when nothing is saved under the name.
        var saved = (ctx.Secrets ?? throw new InvalidOperationException("g.s3 requires the secret store for its connections."))
            .GetS3Connection(name) ?? throw new InvalidOperationException($"No S3 connection named '{name}' is saved.");
        return new S3ConnectionOptions(name, saved.Endpoint, saved.AccessKey, saved.SecretKey, saved.Region, saved.SessionToken);
    }

    /// <summary>Byte values (whole numbers from 0 to 255) as base64.</summary>
    public static string BytesToBase64(IEnumerable<object?> bytes) =>
        Convert.ToBase64String(bytes.Select(b => b is double n && n is >= 0 and <= 255 && n == Math.Floor(n)
            ? (byte)n : throw new InvalidOperationException("putObject bytes must be integers from 0 to 255")).ToArray());

    /// <summary>
    /// Resolved on every call, so each script function reads the secret store anew.
    /// </summary>
    private S3ConnectionOptions Connection(object? selector) => ResolveConnection(ctx, selector);

    private static List<object?> Success(object? result) => [result, null];

    [Description("Returns [buckets ({name, creationDate}), null].")]
    public List<object?> listBuckets(object? connection = null) => Success(ListBuckets(Connection(connection)));

    [Description("Returns [whether the bucket exists, null].")]
    public List<object?> bucketExists(string bucket, object? connection = null) => Success(BucketExists(Connection(connection), bucket));

    /// <summary>
    /// The listing is requested with recursion on, and the token then keeps only keys ordinally
    /// greater than it: after "b/2", "b/3" stays but "b/10" is dropped, because '1' sorts before
    /// '2'.
    /// </summary>
    [Description("Lists every object under prefix, keys after continuationToken only; returns [objects ({key, size, lastModified, etag}), null].")]
    public List<object?> listObjects(string bucket, string? prefix = null, string? continuationToken = null, object? connection = null) =>
        Success(ListObjects(Connection(connection), bucket, prefix, continuationToken));

    [Description("Returns [the object's text, null].")]
    public List<object?> getObjectText(string bucket, string key, object? connection = null) => Success(GetObjectText(Connection(connection), bucket, key));

    [Description("Returns [the object's bytes as base64 text, null].")]
    public List<object?> getObject(string bucket, string key, object? connection = null) => Success(GetObject(Connection(connection), bucket, key));

    /// <summary>
    /// A null text uploads an empty object, and a null content type becomes text/plain;
    /// charset=utf-8.
    /// </summary>
    [Description("Uploads text (content type text/plain; charset=utf-8 unless given); returns [stored, null].")]
    public List<object?> putObjectText(string bucket, string key, string? text = null, string? contentType = null, object? connection = null) =>
        Success(PutObjectText(Connection(connection), bucket, key, text ?? "", contentType ?? "text/plain; charset=utf-8"));

    [Description("Uploads bytes, given as an array of numbers from 0 to 255; returns [stored, null].")]
    public List<object?> putObject(string bucket, string key, object? bytes = null, string? contentType = null, object? connection = null)
    {
        // The bytes must arrive as a list, since JSON arrays reach here as List<object?> of
        // doubles; each must be a whole number from 0 to 255, so [72, 105] encodes to "SGk=" while
        // 72.5 or 256 throws. A non-list throws before any connection is resolved.
        var contentBase64 = BytesToBase64(bytes as List<object?> ?? throw new InvalidOperationException("putObject requires bucketName, key, and base64 bytes"));
        return Success(PutObject(Connection(connection), bucket, key, contentBase64, contentType));
    }

    [Description("Returns [deleted, null].")]
    public List<object?> deleteObject(string bucket, string key, object? connection = null) => Success(DeleteObject(Connection(connection), bucket, key));

    [Description("Returns [whether the object exists, null].")]
    public List<object?> objectExists(string bucket, string key, object? connection = null) => Success(ObjectExists(Connection(connection), bucket, key));

    [Description("Creates the bucket in the connection's region; returns [created, null].")]
    public List<object?> createBucket(string bucket, object? connection = null) => Success(CreateBucket(Connection(connection), bucket));

    [Description("Copies an object; returns [copied, null].")]
    public List<object?> copyObject(string sourceBucket, string sourceKey, string destinationBucket, string destinationKey, object? connection = null) =>
        Success(CopyObject(Connection(connection), sourceBucket, sourceKey, destinationBucket, destinationKey));

    /// <summary>
    /// Unlike the other functions this one is not wrapped by Success, so the script gets the URL,
    /// or null, directly.
    /// </summary>
    [Description("Returns a presigned URL for the object (GET or PUT, valid 60 minutes unless given), or null.")]
    public string? getPresignedUrl(string bucket, string key, int expiresInMinutes = 60, string method = "GET", object? connection = null) =>
        GetPresignedUrl(Connection(connection), bucket, key, expiresInMinutes, method);
}
