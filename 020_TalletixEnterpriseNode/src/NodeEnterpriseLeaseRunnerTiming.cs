/*
 * Holds the lease length, idle wait and renewal cadence; the renewal service's constructor checks
 * them through IsValid and throws ArgumentException when they are out of range.
 */
namespace Talletix.Enterprise.Node;

/// <summary>
/// Runner timing knobs.
/// </summary>
public sealed record NodeEnterpriseLeaseRunnerTiming(
    int LeaseSeconds,
    TimeSpan IdleDelay,
    TimeSpan RenewalInterval)
{
    /// <summary>Conservative default — 5 min lease, 5 s idle, 30 s renew.</summary>
    public static NodeEnterpriseLeaseRunnerTiming Default { get; } = new(
        LeaseSeconds: 300,
        IdleDelay: TimeSpan.FromSeconds(5),
        RenewalInterval: TimeSpan.FromSeconds(30));

    /// <summary>
    /// Renewal must fall strictly inside one lease length: with the 300 s default, a 30 s interval
    /// passes, but a 300 s one fails.
    /// </summary>
    public bool IsValid => LeaseSeconds is >= 30 and <= 900
        && IdleDelay > TimeSpan.Zero && IdleDelay <= TimeSpan.FromMinutes(1)
        && RenewalInterval > TimeSpan.Zero && RenewalInterval < TimeSpan.FromSeconds(LeaseSeconds);
}
