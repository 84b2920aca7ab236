using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Talletix.Workspace.Authoring.Http;

public static partial class WorkspaceOperatorHttpClient
{
    /// <summary>
    /// Loads the PEM certificates of a fully qualified file (at most 1 MiB) into roots. Each must be
    /// a self-issued certificate authority without a private key; otherwise nothing is trusted.
    /// </summary>
    private static void LoadRoots(string certificateAuthorityFile, X509Certificate2Collection roots)
    {
        var file = new FileInfo(certificateAuthorityFile);
        if (!Path.IsPathFullyQualified(certificateAuthorityFile) || !file.Exists || file.Length is < 1 or > 1024 * 1024)
            throw new ArgumentException("Choose a bounded PEM certificate authority file by its full path.", nameof(certificateAuthorityFile));
        roots.ImportFromPemFile(file.FullName);
        if (roots.Count == 0)
            throw new ArgumentException("The certificate authority file holds no certificate.", nameof(certificateAuthorityFile));
        foreach (X509Certificate2 root in roots)
        {
            bool authority = root.Extensions.OfType<X509BasicConstraintsExtension>().Any(static constraints => constraints.CertificateAuthority);
            if (!authority || root.HasPrivateKey || !root.SubjectName.RawData.AsSpan().SequenceEqual(root.IssuerName.RawData))
                throw new ArgumentException("Every certificate in the file must be a self-issued certificate authority.", nameof(certificateAuthorityFile));
        }
    }
}
