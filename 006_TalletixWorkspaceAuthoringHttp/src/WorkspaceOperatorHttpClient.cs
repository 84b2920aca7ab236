/*
 * Builds an HttpClient that never follows redirects, stops connecting after 30 seconds and has no
 * overall request timeout. Given a certificate authority file, server chains are checked only
 * against the roots loaded from it, with no revocation checks or downloads. The client owns its
 * handler and those roots.
 */
using System.Net.Http;
using System.Security;
using System.Security.Cryptography.X509Certificates;

namespace Talletix.Workspace.Authoring.Http;

public static partial class WorkspaceOperatorHttpClient
{
    public static HttpClient Create(string? certificateAuthorityFile = null)
    {
        X509Certificate2Collection roots = new();
        SocketsHttpHandler handler = new()
        {
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(30)
        };

        try
        {
            if (certificateAuthorityFile is not null)
            {
                LoadRoots(certificateAuthorityFile, roots);
                X509ChainPolicy policy = new()
                {
                    TrustMode = X509ChainTrustMode.CustomRootTrust,
                    RevocationMode = X509RevocationMode.NoCheck,
                    DisableCertificateDownloads = true
                };
                policy.ApplicationPolicy.Add(new("1.3.6.1.5.5.7.3.1"));
                policy.CustomTrustStore.AddRange(roots);
                handler.SslOptions.CertificateChainPolicy = policy;
            }

            // With the infinite timeout only the connect limit applies, so callers must bound each
            // request with their own cancellation token.
            return new OwnedClient(handler, roots) { Timeout = Timeout.InfiniteTimeSpan };
        }
        catch
        {
            // If loading or policy setup throws, the handler and any roots already added are
            // released before the exception is rethrown.
            handler.Dispose();
            foreach (X509Certificate2 root in roots)
            {
                root.Dispose();
            }

            throw;
        }
    }

    private sealed class OwnedClient : HttpClient
    {
        private readonly X509Certificate2Collection roots;

        public OwnedClient(HttpMessageHandler handler, X509Certificate2Collection roots) : base(handler) => this.roots = roots;

        protected override void Dispose(bool disposing)
        {
            // The base call also disposes the handler given to the constructor; the roots follow
            // because that handler's chain policy holds them.
            base.Dispose(disposing);
            if (disposing)
            {
                foreach (X509Certificate2 root in roots)
                {
                    root.Dispose();
                }
            }
        }
    }
}
