using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Talletix.Semantics.Execution;

/// <summary>
/// A document offered for capture. Preview is computed from the other members, so the submitted
/// body always carries the preview the server must confirm.
/// </summary>
public sealed record EnterpriseDocumentInputSubmission(
    EnterpriseDocumentCaptureSelection Selection,
    string DetailExtractorId,
    string MediaType,
    byte[] Content)
{
    public const int MaximumContentBytes = 8 * 1024 * 1024;

    public EnterpriseDocumentCapturePreview? Preview => CreateInput()?.Preview;

    /// <summary>Returns null when the selection, extractor, media type or content is out of bounds.</summary>
    public EnterpriseDocumentInput? CreateInput()
    {
        if (Selection?.IsValid != true || string.IsNullOrWhiteSpace(DetailExtractorId) || DetailExtractorId.Length > 128 ||
            string.IsNullOrWhiteSpace(MediaType) || MediaType.Length > 128 || !MediaType.Contains('/') ||
            Content is null || Content.Length is < 1 or > MaximumContentBytes)
            return null;
        var identity = new EnterpriseDocumentInputIdentity(Convert.ToHexStringLower(SHA256.HashData(Content)), Content.Length, MediaType);
        // Length-prefixed fields, so no two different inputs share a confirmation.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var field in new[] { "talletix.document-input-preview.v1", Selection.TenantId, Selection.WorkspaceId, Selection.ProviderId,
                     DetailExtractorId, identity.Sha256, identity.Length.ToString(System.Globalization.CultureInfo.InvariantCulture), MediaType })
        {
            var bytes = Encoding.UTF8.GetBytes(field);
            Span<byte> length = stackalloc byte[4];
            BinaryPrimitives.WriteInt32BigEndian(length, bytes.Length);
            hash.AppendData(length);
            hash.AppendData(bytes);
        }
        return new(new(Selection, DetailExtractorId, identity, Convert.ToHexStringLower(hash.GetHashAndReset())), Content);
    }
}
