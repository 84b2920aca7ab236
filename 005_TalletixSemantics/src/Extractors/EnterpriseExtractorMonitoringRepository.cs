/*
 * Defines the fleet monitoring read contract, a paged ListAsync behind an availability flag and
 * reason, together with its page-size and scan bounds and two closed string vocabularies for due
 * states and observation bases.
 */
namespace Talletix.Semantics.Extractors;

/// <summary>
/// Protected fleet read model over operational due-state facts and service observations.
/// </summary>
public interface IEnterpriseExtractorMonitoringRepository
{
    bool IsConfigured { get; }

    string UnavailableReason { get; }

    Task<EnterpriseExtractorMonitoringPage> ListAsync(
        EnterpriseExtractorMonitoringQuery query,
        CancellationToken cancellationToken = default);
}

public static class EnterpriseExtractorMonitoringLimits
{
    public const int DefaultTake = 100;
    public const int MaximumTake = 500;
    /// <summary>
    /// The candidate scan ceiling is ten times MaximumTake: 5000 against 500.
    /// </summary>
    public const int MaximumScannedCandidates = 5000;
}

public static class MonitoringDueStates
{
    public const string Due = "due";
    public const string Deferred = "deferred";
    public const string Backoff = "backoff";
    public const string Disabled = "disabled";
    public const string Retired = "retired";
    public const string Invalid = "invalid";
}

public static class MonitoringObservationBases
{
    public const string None = "none";
    public const string Monitoring = "monitoring";
    public const string Certification = "certification";
}
