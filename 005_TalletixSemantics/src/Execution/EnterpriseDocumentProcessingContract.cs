namespace Talletix.Semantics.Execution;

/// <summary>Shared text rules of document processing: bounded identities and module export names.</summary>
public static class EnterpriseDocumentProcessingContract
{
    /// <summary>Non-empty, trimmed, at most maximumLength characters and free of control characters.</summary>
    public static bool IsIdentity(string? value, int maximumLength) =>
        !string.IsNullOrWhiteSpace(value) && value.Trim().Length == value.Length && value.Length <= maximumLength && !value.Any(char.IsControl);

    /// <summary>"default" or a plain JavaScript identifier of at most 128 characters.</summary>
    public static bool IsExportName(string? value) =>
        value is { Length: > 0 and <= 128 } &&
        (char.IsLetter(value[0]) || value[0] is '_' or '$') &&
        value.All(static c => char.IsLetterOrDigit(c) || c is '_' or '$');
}
