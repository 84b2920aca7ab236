/*
 * Drives the S3 script service against an S3-compatible test endpoint with fixed test credentials.
 * InitializeAsync creates a uniquely named bucket for each test instance. The tests cover listing
 * buckets and writing, reading, listing and probing a text object. They also fetch an object
 * through a presigned URL with a plain HttpClient.
 */
using Microsoft.Extensions.DependencyInjection;
using Talletix.Scripting;
using Xunit;

namespace Talletix.Tests.Integrations;

public sealed class S3IntegrationTests : IAsyncLifetime
{
    private readonly ServiceProvider _services = IntegrationServers.DesktopServices();
    private readonly S3ConnectionOptions _connection = new("s3-tests", IntegrationServers.S3, "test", "test", "us-east-1");
    private readonly string _bucket = IntegrationServers.Unique("talletix-");
    private IS3ScriptService S3 => _services.GetRequiredService<IS3ScriptService>();

    public async Task InitializeAsync()
    {
        IntegrationServers.Require("S3 (moto_server)", new Uri(IntegrationServers.S3));
        await S3.CreateBucketAsync(_connection, _bucket);
    }

    public async Task DisposeAsync() => await _services.DisposeAsync();

    [Fact]
    public async Task ListBuckets_IncludesACreatedBucket()
    {
        var buckets = await S3.ListBucketsAsync(_connection);

        Assert.Contains(buckets, b => b.Name == _bucket && b.CreationDate.Length > 0);
    }

    [Fact]
    public async Task PutObjectText_ThenGetAndListReturnIt()
    {
        await S3.PutObjectTextAsync(_connection, _bucket, "notes/a.txt", "héllo");

        Assert.Equal("héllo", await S3.GetObjectTextAsync(_connection, _bucket, "notes/a.txt"));
        var listed = Assert.Single(await S3.ListObjectsAsync(_connection, _bucket, new S3ListOptions("notes/", true, 10)));
        // "héllo" has five characters, but é takes two bytes in UTF-8, so the stored size is 6.
        Assert.Equal(("notes/a.txt", 6UL), (listed.Key, listed.Size));
        Assert.False(await S3.ObjectExistsAsync(_connection, _bucket, "notes/missing.txt"));
    }

    [Fact]
    public async Task PresignedGetUrl_DownloadsWithoutCredentials()
    {
        await S3.PutObjectTextAsync(_connection, _bucket, "shared.txt", "signed body");

        var url = await S3.GetPresignedUrlAsync(_connection, _bucket, "shared.txt", new S3PresignedUrlOptions("GET", 60));

        // X-Amz-Expires carries the lifetime in seconds from the options, here 60.
        Assert.Contains("X-Amz-Expires=60", url);
        using var http = new HttpClient();
        // The HttpClient is given no credentials, so the body is fetched on the strength of the
        // signed URL alone.
        Assert.Equal("signed body", await http.GetStringAsync(url));
    }
}
