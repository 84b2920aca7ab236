/*
 * Tests the strict building blocks of revision and enterprise contracts: revision keys, portable
 * paths, SHA-256 text, identities, work input digests, campaign target domains and bounded JSON
 * reading. Each test pairs accepted inputs with refused ones. Most refusals surface as
 * WorkspaceRevisionContractException carrying a failure code.
 */
using System.Text;
using System.Text.Json;
using Talletix.Semantics.Catalog;
using Talletix.Semantics.Execution;
using Talletix.Semantics.WorkspaceRevisions;
using Xunit;

namespace Talletix.Tests.Semantics;

public class RevisionContractTests
{
    [Fact]
    public void Revision_key_trims_on_normalize_and_reports_each_bad_part()
    {
        // Normalize trims each part, and Validate then names only the empty RevisionId.
        var key = new WorkspaceRevisionKey(" tenant ", "workspace", "");
        Assert.Equal(new WorkspaceRevisionKey("tenant", "workspace", ""), key.Normalize());
        var problems = key.Normalize().Validate();
        Assert.Equal(["RevisionId"], problems.Keys);
        Assert.Empty(new WorkspaceRevisionKey("t", "w", "r").Validate());
    }

    [Fact]
    public void Paths_must_be_canonical_ordered_and_free_of_case_collisions()
    {
        WorkspaceRevisionPortablePath.RequireCanonicalOrder(["a/b.js", "a/c.js", "b.json"]);
        Assert.Equal(WorkspaceRevisionFailureCodes.PathOrder, Assert.Throws<WorkspaceRevisionContractException>(
            () => WorkspaceRevisionPortablePath.RequireCanonicalOrder(["b.json", "a.json"])).Code);
        // A.json and a.json collide even though they differ ordinally, so paths must also be
        // unique when case is ignored.
        Assert.Equal(WorkspaceRevisionFailureCodes.PathCaseCollision, Assert.Throws<WorkspaceRevisionContractException>(
            () => WorkspaceRevisionPortablePath.RequireCanonicalOrder(["A.json", "a.json"])).Code);
        // A path with a parent segment is not canonical.
        Assert.Throws<WorkspaceRevisionContractException>(() => WorkspaceRevisionPortablePath.RequireCanonical("a/../b"));
    }

    [Fact]
    public void Digests_identities_and_work_input_framing_are_strict()
    {
        string sha = WorkspaceRevisionHash.Sha256(Encoding.UTF8.GetBytes("abc"));
        // This is the SHA-256 of abc written in lowercase hex, and the same digest in upper case
        // is refused.
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", sha);
        Assert.Equal(sha, WorkspaceRevisionHash.RequireSha256(sha));
        Assert.Throws<WorkspaceRevisionContractException>(() => WorkspaceRevisionHash.RequireSha256(sha.ToUpperInvariant()));
        Assert.Throws<WorkspaceRevisionContractException>(() => WorkspaceRevisionText.RequireIdentity(" padded"));
        // A length of 129 exceeds the limit of 128 passed in.
        Assert.Throws<WorkspaceRevisionContractException>(() => WorkspaceRevisionText.RequireIdentity(new string('x', 129), 128));
        // The parts are framed, so ab with c and a with bc give different digests instead of
        // hashing the same joined text.
        Assert.NotEqual(WorkspaceRevisionWorkInputDigest.Compute("ab", "c"), WorkspaceRevisionWorkInputDigest.Compute("a", "bc"));
    }

    [Fact]
    public void Target_domains_normalize_to_lower_case_ascii()
    {
        // Normalizing lowercases the name and drops its trailing dot.
        Assert.True(CampaignTargetDomain.TryNormalize("Example.COM.", out string? normalized));
        Assert.Equal("example.com", normalized);
        // A non-ASCII label is converted to its IDNA punycode form.
        Assert.Equal("xn--bcher-kva.example", CampaignTargetDomain.NormalizeOrEmpty("bücher.example"));
        // An underscore is not accepted in a host name.
        Assert.False(CampaignTargetDomain.TryNormalize("bad_domain.com", out _));
    }

    [Fact]
    public void Enterprise_json_reads_within_bounds_and_writes_sorted_canonical_bytes()
    {
        byte[] bytes = Encoding.UTF8.GetBytes("""{"b":1,"a":{"d":[true,null],"c":"x"}}""");
        Assert.True(EnterpriseDocumentJson.TryReadObject(bytes, 1024, 8, 64, 64, 8, 8, out JsonElement element));
        // CanonicalBytes sorts keys at every depth but keeps array order.
        Assert.Equal("""{"a":{"c":"x","d":[true,null]},"b":1}""", Encoding.UTF8.GetString(EnterpriseDocumentJson.CanonicalBytes(element)));
        // A duplicated key is refused.
        Assert.False(EnterpriseDocumentJson.TryReadObject(Encoding.UTF8.GetBytes("""{"a":1,"a":2}"""), 1024, 8, 64, 64, 8, 8, out _));
        // Lowering the last limit from 8 to 1 makes the same document fail to read.
        Assert.False(EnterpriseDocumentJson.TryReadObject(bytes, 1024, 8, 64, 64, 8, 1, out _));
    }
}
