using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Talletix.Semantics.Execution;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Workspace.Authoring;

/// <summary>
/// A reviewed document input kept as a test fixture of one extractor, with the SHA-256 of the
/// output expected from it. FixtureId is derived from the content, so the same review always
/// names the same fixture.
/// </summary>
public sealed record WorkspaceDocumentFixture(string ExtractorId, string InputSha256, long InputLength, string MediaType, string ExpectationSha256)
{
    public string FixtureId => ComputeId();

    public void Validate()
    {
        WorkspaceRevisionText.RequireIdentity(ExtractorId);
        WorkspaceRevisionHash.RequireSha256(InputSha256);
        WorkspaceRevisionHash.RequireSha256(ExpectationSha256);
        if (InputLength is < 1 or > EnterpriseDocumentInputSubmission.MaximumContentBytes || string.IsNullOrWhiteSpace(MediaType))
            throw new WorkspaceAuthoringContractException("fixture-invalid", "The document fixture is out of bounds.");
    }

    /// <summary>True when the input is exactly these bytes, offered to this fixture's extractor.</summary>
    public bool MatchesInput(EnterpriseDocumentInput input) =>
        input.Preview.DetailExtractorId == ExtractorId && input.Preview.Input == new EnterpriseDocumentInputIdentity(InputSha256, InputLength, MediaType);

    public string ComputeId()
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var field in new[] { "talletix.document-fixture.v1", ExtractorId, InputSha256, InputLength.ToString(System.Globalization.CultureInfo.InvariantCulture), MediaType, ExpectationSha256 })
        {
            var bytes = Encoding.UTF8.GetBytes(field);
            Span<byte> length = stackalloc byte[4];
            BinaryPrimitives.WriteInt32BigEndian(length, bytes.Length);
            hash.AppendData(length);
            hash.AppendData(bytes);
        }
        return Convert.ToHexStringLower(hash.GetHashAndReset())[..32];
    }
}
