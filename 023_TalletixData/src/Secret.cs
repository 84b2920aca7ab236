/*
 * Keeps a secret value encrypted with Windows DPAPI for the current user and stored as Base64 in
 * EncryptedValue; SetValue and SetStructuredValue encrypt, GetDecryptedValue and
 * GetDecryptedValueAs reverse it, and structured values round-trip as JSON text.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Talletix.Data;

[SupportedOSPlatform("windows")]
public class Secret
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = string.Empty;
    public string EncryptedValue { get; set; } = string.Empty;
    public string Type { get; set; } = "generic";
    public string Description { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    public string GetDecryptedValue()
    {
        if (string.IsNullOrEmpty(EncryptedValue))
            return string.Empty;

        var protectedData = Convert.FromBase64String(EncryptedValue);
        // With CurrentUser scope and no extra entropy, only the same Windows user account can
        // unprotect the data.
        var unprotectedData = ProtectedData.Unprotect(protectedData, null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(unprotectedData);
    }

    public T? GetDecryptedValueAs<T>()
    {
        var plainText = GetDecryptedValue();
        // An empty EncryptedValue yields an empty string here, which JsonSerializer rejects with
        // an exception.
        return JsonSerializer.Deserialize<T>(plainText);
    }

    public void SetStructuredValue<T>(T value)
    {
        var serialized = JsonSerializer.Serialize(value);
        SetValue(serialized);
    }

    public void SetValue(string plainValue)
    {
        // An empty value clears EncryptedValue instead of being encrypted; SetStructuredValue of
        // null still stores the encrypted text "null".
        if (string.IsNullOrEmpty(plainValue))
        {
            EncryptedValue = string.Empty;
            return;
        }

        var unprotectedData = Encoding.UTF8.GetBytes(plainValue);
        var protectedData = ProtectedData.Protect(unprotectedData, null, DataProtectionScope.CurrentUser);
        EncryptedValue = Convert.ToBase64String(protectedData);
    }
}
