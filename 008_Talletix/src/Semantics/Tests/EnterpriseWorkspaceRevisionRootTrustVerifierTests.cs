using System.Buffers.Binary;
using System.Security.Cryptography;
using Talletix.Enterprise.NodeClient;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.Tests;

public sealed class EnterpriseWorkspaceRevisionRootTrustVerifierTests
{
    [Xunit.Fact]
    public void A_root_signed_by_a_trusted_key_is_accepted_and_one_signed_by_an_unknown_key_is_not()
    {
        using var fixture = new Talletix.Tests.Enterprise.EnterpriseRevisionFixture();
        var store = Talletix.Enterprise.Bundles.WorkspaceRevisionRootTrustStore.Load(fixture.TrustDocumentUtf8());
        Xunit.Assert.Equal(1, store.TrustedKeyCount);
        var reopened = WorkspaceRevisionCanonical.ReadRootEnvelope(fixture.RootBytes);
        Xunit.Assert.True(store.VerifyRootEnvelope(reopened, DateTimeOffset.UtcNow).Accepted);

        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var foreign = new Talletix.Tests.Enterprise.EnterpriseRevisionFixture("other-key", stranger);
        var unknown = store.VerifyRootEnvelope(foreign.Envelope, DateTimeOffset.UtcNow);
        Xunit.Assert.False(unknown.Accepted);
        Xunit.Assert.Equal("signing-key-unknown", unknown.FailureCode);
    }

    [Xunit.Fact]
    public void A_root_whose_signature_was_made_by_another_key_under_a_trusted_id_is_rejected()
    {
        using var fixture = new Talletix.Tests.Enterprise.EnterpriseRevisionFixture();
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var forged = new Talletix.Tests.Enterprise.EnterpriseRevisionFixture("release-key", stranger);
        var store = Talletix.Enterprise.Bundles.WorkspaceRevisionRootTrustStore.Load(fixture.TrustDocumentUtf8());
        Xunit.Assert.Equal("signature-invalid", store.VerifyRootEnvelope(forged.Envelope, DateTimeOffset.UtcNow).FailureCode);
        // A root created after the key's window (plus skew) has ended is refused before the signature is checked.
        Xunit.Assert.Equal("signing-key-outside-validity", store.VerifyRootEnvelope(fixture.Envelope, DateTimeOffset.UtcNow.AddDays(-2)).FailureCode);
    }
}
