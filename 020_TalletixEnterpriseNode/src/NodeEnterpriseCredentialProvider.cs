using System.Text.Json;
using Talletix.Data;
using Talletix.Enterprise.NodeClient;

namespace Talletix.Enterprise.Node;

/// <summary>
/// Supplies the node's control-plane access token from the one credential source the launch
/// selected: the Talletix secret named by --enterprise-token-secret, or the credential profile file
/// of a named instance, a JSON object whose "accessToken" holds the token. It is read afresh on
/// every request, so a rotated token takes effect without a restart.
/// </summary>
public sealed class NodeEnterpriseCredentialProvider(EnterpriseNodeLaunchOptions options, ISecretsService secrets) : IEnterpriseNodeAccessTokenProvider
{
    private const int MaximumProfileBytes = 64 * 1024;

    /// <summary>The current token, or null when the selected source holds none.</summary>
    public async Task<string?> ReadAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        string? token = null;
        if (options.EnterpriseCredentialProfileFile is { } profile)
        {
            var info = new FileInfo(profile);
            if (info.Exists && info.Length <= MaximumProfileBytes)
            {
                try
                {
                    using var document = JsonDocument.Parse(await File.ReadAllBytesAsync(profile, cancellationToken).ConfigureAwait(false));
                    if (document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("accessToken", out var value)
                        && value.ValueKind == JsonValueKind.String)
                        token = value.GetString();
                }
                catch (JsonException) { }
            }
        }
        else
        {
            token = secrets.GetSecretValue(options.EnterpriseAccessTokenSecretName);
        }
        return string.IsNullOrWhiteSpace(token) ? null : token.Trim();
    }

    public async ValueTask<string> GetAccessTokenAsync(CancellationToken cancellationToken = default) =>
        await ReadAccessTokenAsync(cancellationToken).ConfigureAwait(false)
        ?? throw new EnterpriseNodeClientAuthenticationException("No Enterprise access token is available from the selected credential source.");
}
