using System.Text;

namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>Bounded identity text shared by revision records.</summary>
public static class WorkspaceRevisionText
{
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>An identity is non-empty, untrimmed-free, free of control characters and at most maximumUtf8Bytes long.</summary>
    public static string RequireIdentity(string? value, int maximumUtf8Bytes = 128)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Trim().Length != value.Length || value.Any(char.IsControl))
            throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.Identity, "An identity must be non-empty trimmed text without control characters.");
        GetUtf8ByteCount(value, maximumUtf8Bytes, WorkspaceRevisionFailureCodes.StringLength);
        return value;
    }

    /// <summary>Counts the strict UTF-8 bytes of value, failing with code when it is invalid or longer than maximumBytes.</summary>
    public static int GetUtf8ByteCount(string value, int maximumBytes, string code)
    {
        int count;
        try { count = StrictUtf8.GetByteCount(value); }
        catch (EncoderFallbackException exception)
        {
            throw new WorkspaceRevisionContractException(WorkspaceRevisionFailureCodes.Utf8, "Text must be valid UTF-8.", exception);
        }
        if (count > maximumBytes)
            throw new WorkspaceRevisionContractException(code, $"Text exceeds {maximumBytes} UTF-8 bytes.");
        return count;
    }
}
