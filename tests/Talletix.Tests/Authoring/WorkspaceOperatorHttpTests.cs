/*
 * Runs a real Kestrel server on a loopback port to test the operator HTTP helpers. These are a
 * client that trusts only a given root certificate file, a browser resource reader limited to
 * configured origins, a response size and a request count, and the projection of HTML into
 * link-annotated evidence text with a SHA-256 fingerprint. StartAsync maps routes before starting
 * the app and returns the bound address, and each test disposes the app when it ends.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Talletix.Workspace.Authoring;
using Talletix.Workspace.Authoring.Http;
using Xunit;

namespace Talletix.Tests.Authoring;

public sealed class WorkspaceOperatorHttpTests
{
    private static async Task<(WebApplication App, Uri Address)> StartAsync(Action<WebApplication> map, X509Certificate2? certificate = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // Port 0 lets the OS choose a free port, which is read back below from the server
        // addresses feature; HTTPS is added only when a certificate is given.
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0, listen =>
        {
            if (certificate is not null) listen.UseHttps(certificate);
        }));
        var app = builder.Build();
        map(app);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        // The trailing slash makes relative Uris such as "page" resolve under the server root.
        return (app, new Uri(address.TrimEnd('/') + "/"));
    }

    [Fact]
    public async Task Create_TrustsOnlyTheGivenCertificateAuthority()
    {
        using var caKey = RSA.Create(2048);
        var caRequest = new CertificateRequest("CN=Talletix Test Root", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Marks the root as a certificate authority with path length 0, so it may sign the leaf
        // but nothing below it.
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
        using var ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        using var serverKey = RSA.Create(2048);
        var serverRequest = new CertificateRequest("CN=127.0.0.1", serverKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        serverRequest.CertificateExtensions.Add(names.Build());
        // The OID is the TLS server-authentication usage, and together with the IP subject
        // alternative name it makes the leaf valid for the loopback address the client connects
        // to.
        serverRequest.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var issued = serverRequest.Create(ca, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddHours(12), [1, 2, 3, 4]);
        // Round-tripping through PKCS#12 gives a certificate object that carries the server key
        // for Kestrel to serve.
        using var server = X509CertificateLoader.LoadPkcs12(issued.CopyWithPrivateKey(serverKey).Export(X509ContentType.Pkcs12), null);
        var caFile = Path.Combine(Directory.CreateTempSubdirectory("talletix-ca-").FullName, "root.pem");
        File.WriteAllText(caFile, ca.ExportCertificatePem());

        var (app, address) = await StartAsync(app => app.MapGet("/", () => "trusted"), server);
        await using var _ = app;
        // The client built from the PEM root accepts the leaf, while the platform default client
        // refuses it because this freshly made root is not in the system store.
        using (var client = WorkspaceOperatorHttpClient.Create(caFile))
            Assert.Equal("trusted", await client.GetStringAsync(address));
        using (var platform = WorkspaceOperatorHttpClient.Create())
            await Assert.ThrowsAsync<HttpRequestException>(() => platform.GetStringAsync(address));

        // A leaf certificate is not accepted as a root.
        File.WriteAllText(caFile, issued.ExportCertificatePem());
        Assert.Throws<ArgumentException>(() => WorkspaceOperatorHttpClient.Create(caFile));
        Directory.Delete(Path.GetDirectoryName(caFile)!, true);
    }

    [Fact]
    public async Task SourceBrowserResources_ReadSameOriginOnly()
    {
        var (app, address) = await StartAsync(app =>
        {
            app.MapGet("/page", () => Results.Text("<p>hello</p>", "text/html"));
            app.MapGet("/large", () => Results.Bytes(new byte[300_000], "application/octet-stream"));
        });
        await using var _ = app;
        var scope = new WorkspaceAuthoringScope("tenant-a", "workspace-a");
        // The selection URL and the configured origin are both the test server, so only that
        // origin is allowed.
        var selection = new WorkspaceSourceInspectionSelection(scope, new("browser"), new Uri(address, "page").AbsoluteUri);
        var options = new WorkspaceSourceInspectionOptions([new("tenant-a", "workspace-a", address.AbsoluteUri)]);
        options.Validate();
        using var resources = new WorkspaceSourceBrowserResources(selection, options);

        var page = await resources.ReadAsync(selection.Url, "GET", true, CancellationToken.None);
        Assert.Equal(200, page.StatusCode);
        Assert.Equal("<p>hello</p>", System.Text.Encoding.UTF8.GetString(page.Body));
        // The returned headers start with the content type, followed by a nosniff header.
        Assert.StartsWith("Content-Type: text/html\r\nX-Content-Type-Options: nosniff", page.Headers);

        var head = await resources.ReadAsync(selection.Url, "HEAD", false, CancellationToken.None);
        Assert.Empty(head.Body);
        // A foreign origin and the 300,000-byte body are both answered with 403 instead of being
        // passed through.
        Assert.Equal(403, (await resources.ReadAsync("http://example.invalid/page", "GET", false, CancellationToken.None)).StatusCode);
        Assert.Equal(403, (await resources.ReadAsync(new Uri(address, "large").AbsoluteUri, "GET", false, CancellationToken.None)).StatusCode);
        // Only the foreign-origin and oversize reads count as blocked; the page and HEAD reads do
        // not.
        Assert.Equal(2, resources.BlockedRequests);
    }

    [Fact]
    public async Task SourceBrowserResources_SendNoRequestPastTheLimit()
    {
        var hits = 0;
        // Uses Interlocked because Kestrel may run the handler on several threads at once.
        var (app, address) = await StartAsync(app => app.MapGet("/page", () =>
        {
            Interlocked.Increment(ref hits);
            return Results.Text("ok", "text/plain");
        }));
        await using var _ = app;
        var selection = new WorkspaceSourceInspectionSelection(new("tenant-a", "workspace-a"), new("browser"), new Uri(address, "page").AbsoluteUri);
        var options = new WorkspaceSourceInspectionOptions([new("tenant-a", "workspace-a", address.AbsoluteUri)]);
        options.Validate();
        using var resources = new WorkspaceSourceBrowserResources(selection, options);

        for (var i = 0; i < 150; i++)
            Assert.Equal(200, (await resources.ReadAsync(selection.Url, "GET", true, CancellationToken.None)).StatusCode);
        // The 151st read gets 403 while the server still saw only 150 hits, so the limit is
        // applied before any request is sent.
        Assert.Equal(403, (await resources.ReadAsync(selection.Url, "GET", true, CancellationToken.None)).StatusCode);
        Assert.Equal(150, Volatile.Read(ref hits));
    }

    [Fact]
    public void EvidenceProjection_KeepsEachLinksAbsoluteAddressAfterItsText()
    {
        const string html = """
            <nav><a href="/shop">Shop</a> / <a class="item" href="kettle?size=1&amp;colour=red"><b>Kettle</b></a> / <a href="javascript:void(0)">Tea</a></nav>
            <script>document.title = "<a href='/hidden'>x</a>";</script>
            """;
        // The base ends in a slash, so kettle resolves under /products/, while /shop resolves from
        // the host root.
        var (fingerprint, text, truncated) = WorkspaceSourceEvidenceHttpFetcher.Project(html, "text/html; charset=utf-8",
            new Uri("https://shop.example/products/"), false);
        // Each link's text is followed by its absolute address in angle brackets. The &amp; is
        // decoded, the javascript link keeps only its text, and the script element contributes
        // nothing.
        Assert.Equal("Shop <https://shop.example/shop> / Kettle <https://shop.example/products/kettle?size=1&colour=red> / Tea", text);
        Assert.False(truncated);
        // The fingerprint is the lower-case SHA-256 hex of the projected text's UTF-8 bytes.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text))), fingerprint);
    }

    [Fact]
    public void SourceBrowserResources_RequireHttpsOutsideDevelopmentOrigins()
    {
        var selection = new WorkspaceSourceInspectionSelection(new("tenant-a", "workspace-a"), new("browser"), "http://127.0.0.1:9/page");
        // With no configured origins, a plain-http loopback URL is refused at construction with
        // the source-origin code.
        var error = Assert.Throws<WorkspaceSourceInspectionException>(() => new WorkspaceSourceBrowserResources(selection, new([])));
        Assert.Equal("source-origin", error.Code);
    }
}
