/*
 * Tests how enterprise node launch switches become options, which switch combinations are refused
 * and with what message, how enterprise switches are stripped from the rest of the command line,
 * and how per-instance storage folders are resolved and locked. Api builds a baseline API-lease
 * profile that the tests extend, edit or cut, so each refusal follows from a single change to an
 * otherwise accepted set of switches.
 */
using Talletix.Enterprise.Node;
using Xunit;

namespace Talletix.Tests.EnterpriseNode;

public sealed class EnterpriseNodeLaunchTests
{
    /// <summary>
    /// Only the path string matters here: it is passed through Parse and compared back, and these
    /// tests never write the file.
    /// </summary>
    private static readonly string Trust = Path.Combine(Path.GetTempPath(), "trust.json");

    /// <summary>
    /// Mixes the "--name value" and "--name=value" forms, uses plain HTTP on a loopback address,
    /// and pads and upper-cases a capability so that Parse must trim and lower-case it; anything in
    /// extra is appended last, so later switches can repeat earlier ones.
    /// </summary>
    private static string[] Api(params string[] extra) =>
    [
        "--enterprise", "--enterprise-url", "http://127.0.0.1:5080/", "--enterprise-tenant=tenant-1",
        "--enterprise-token-secret", "node-token", "--enterprise-run-api-leases", "--enterprise-api-slots", "2",
        "--enterprise-workspace-revision-trust-file", Trust, "--enterprise-capability", " Extractor-Quick-Certification-V1 ", .. extra
    ];

    [Fact]
    public void Parse_AcceptsAFullApiLeaseProfile_AndNormalisesCapabilities()
    {
        var options = EnterpriseNodeLaunchOptions.Parse(Api("--enterprise-heartbeat-seconds", "45", "--enterprise-capability", "extractor-quick-certification-v1"));

        Assert.True(options.EnterpriseControlPlaneEnabled && options.EnterpriseApiLeaseExecutionEnabled);
        // Browser slots come back as 0 because the profile never sets them, and the heartbeat of
        // 45 comes from the extra switch; the loopback HTTP URL is accepted, unlike the
        // non-loopback one in the theory below.
        Assert.Equal(("http://127.0.0.1:5080/", "tenant-1", "node-token", 2, 0, 45),
            (options.EnterpriseBaseUrl, options.EnterpriseTenantId, options.EnterpriseAccessTokenSecretName,
             options.EnterpriseApiSlots, options.EnterpriseBrowserSlots, options.EnterpriseHeartbeatSeconds));
        Assert.Equal(["extractor-quick-certification-v1"], options.EnterpriseCapabilities);
        Assert.Equal(Trust, options.EnterpriseWorkspaceRevisionTrustFile);
    }

    /// <summary>
    /// Each row gives a token to find, its replacement and the expected message fragment: removing
    /// the tenant, an HTTP URL to a non-loopback host, a second credential source next to the
    /// secret name, and 3 API slots against the 1-2 range.
    /// </summary>
    [Theory]
    [InlineData("--enterprise-tenant=tenant-1", "--enterprise-url=http://127.0.0.1:5080/", "--enterprise-tenant")]
    [InlineData("--enterprise-url", "http://example.com/", "--enterprise-url must be an HTTPS")]
    [InlineData("--enterprise-token-secret", "node-token", "exactly one credential")]
    [InlineData("--enterprise-api-slots", "3", "1-2 API slots")]
    public void Parse_RefusesAnIncompleteOrUnsafeProfile(string from, string to, string message)
    {
        // A list allows Remove and AddRange; Api returns a new array on each call, so no test sees
        // another's edits.
        var args = Api().ToList();
        if (from == "--enterprise-token-secret")
        {
            // Both token sources: a secret name and a credential profile of a named instance.
            args.AddRange(["--enterprise-instance", "a1", "--enterprise-credential-profile", Path.Combine(Path.GetTempPath(), "profile.json")]);
        }
        else if (from == "--enterprise-tenant=tenant-1")
        {
            // The tenant is one "=" token, so removing it leaves no orphan value behind.
            args.Remove(from);
        }
        else
        {
            // Replaces the value after the switch, for example "2" becomes "3" after
            // --enterprise-api-slots.
            args[args.IndexOf(from) + 1] = to;
        }

        var error = Assert.Throws<ArgumentException>(() => EnterpriseNodeLaunchOptions.Parse(args));
        Assert.Contains(message, error.Message);
    }

    [Fact]
    public void Parse_AcceptsTheBrowserDiscoveryProfile_OnlyInItsOwnHost()
    {
        // A browser discovery profile: HTTPS URL, named instance, one browser slot, two tabs and
        // three browser/discovery capabilities, with no API-lease switch.
        string[] discovery = ["--enterprise", "--enterprise-url", "https://control.example.com/", "--enterprise-tenant", "tenant-1",
            "--enterprise-token-secret", "node-token", "--enterprise-instance", "d1", "--enterprise-run-browser-discovery", "--enterprise-browser-slots", "1",
            "--enterprise-workspace-revision-trust-file", Trust, "--enterprise-discovery-tabs", "2",
            "--enterprise-capability", "headed-browser-v1", "--enterprise-capability", "browser-domain-policy-v1", "--enterprise-capability", "discovery-execution-v1"];

        var options = EnterpriseNodeLaunchOptions.Parse(discovery);
        // MaximumSeconds is never given on the command line, so 1800 is the value Parse fills in
        // itself.
        Assert.Equal((true, 2, 1800), (options.EnterpriseBrowserDiscoveryEnabled, options.Discovery.MaximumTabs, options.Discovery.MaximumSeconds));
        // Adding API leases to a discovery profile is refused, because discovery must run alone in
        // its host process.
        Assert.Contains("own host process", Assert.Throws<ArgumentException>(() => EnterpriseNodeLaunchOptions.Parse([.. discovery, "--enterprise-run-api-leases"])).Message);
        // Dropping the last two tokens removes one capability switch and its value, leaving only
        // two of the three required capabilities.
        Assert.Contains("three discovery/browser capabilities", Assert.Throws<ArgumentException>(() =>
            EnterpriseNodeLaunchOptions.Parse(discovery[..^2])).Message);
        // A discovery-only switch on an API profile is refused, because it needs the discovery
        // mode switch.
        Assert.Contains("require --enterprise-run-browser-discovery", Assert.Throws<ArgumentException>(() =>
            EnterpriseNodeLaunchOptions.Parse(Api("--enterprise-discovery-tabs", "2"))).Message);
    }

    [Fact]
    public void RemoveEnterpriseArguments_KeepsOnlyTheOtherSwitchesAndTheirValues()
    {
        // Spaced enterprise switches lose their following values too (the URL, slot count, trust
        // path), the "=" form goes as one token, and the other switches keep their values and
        // order.
        Assert.Equal(["--minimized", "--workspace", "C:/ws"],
            EnterpriseNodeLaunchOptions.RemoveEnterpriseArguments(["--minimized", .. Api(), "--enterprise-discovery-tabs=2", "--workspace", "C:/ws"]));
    }

    [Fact]
    public void InstanceStorage_ResolvesNamedInstances_AndLocksThemForOneOwner()
    {
        // A fresh root under the temp folder for each run, so locks and folders from other runs
        // cannot interfere.
        var root = Path.Combine(Path.GetTempPath(), "tx-enode-" + Guid.NewGuid().ToString("N"));
        try
        {
            // A named instance resolves to instances/instance-<name> under the root, and Acquire
            // creates that folder.
            using (var storage = EnterpriseNodeInstanceStorage.Acquire(root, "a1"))
            {
                Assert.Equal(Path.Combine(root, "instances", "instance-a1"), storage.AppDataPath);
                Assert.True(Directory.Exists(storage.AppDataPath));
                // While the first handle is held, a second Acquire of the same name fails with
                // IOException: one owner per instance.
                Assert.Throws<IOException>(() => EnterpriseNodeInstanceStorage.Acquire(root, "a1"));
                // A null instance uses the root itself, and its lock does not clash with the named
                // instance held above.
                using var other = EnterpriseNodeInstanceStorage.Acquire(root, null);
                Assert.Equal(root, other.AppDataPath);
            }
            // Released on dispose; the data stays.
            using (EnterpriseNodeInstanceStorage.Acquire(root, "a1")) { }
            // Names that would lead out of the instances folder, and roots that are not absolute,
            // are refused as arguments.
            Assert.Throws<ArgumentException>(() => EnterpriseNodeInstanceStorage.ResolvePath(root, "../up"));
            Assert.Throws<ArgumentException>(() => EnterpriseNodeInstanceStorage.ResolvePath("relative", null));
        }
        finally
        {
            // Runs even when an assert fails, and removes every instance folder made under the
            // root.
            Directory.Delete(root, true);
        }
    }
}
