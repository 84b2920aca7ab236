/*
 * Builds a deterministic lowercase hex SHA-256 fingerprint from an ordered list of strings.
 */
namespace Talletix.Services;

internal static class MonitoringActionHash
{
    public static string Create(params string[] values)
    {
        // Nulls become empty strings, so null and "" hash alike.
        var joined = string.Join('\n', values.Select(v => v ?? string.Empty));
        var bytes = System.Text.Encoding.UTF8.GetBytes(joined);
        var hash = System.Security.Cryptography.SHA256.HashData(bytes);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
