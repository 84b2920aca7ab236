/*
 * Immutable record grouping host mode, version, start time and dashboard endpoint details.
 */
namespace Talletix.Services;

/// <summary>
/// DashboardUrl is passed in separately, not built from address and port.
/// </summary>
public sealed record OperationalTelemetryHostMetrics(
    string HostMode,
    string ApplicationVersion,
    DateTimeOffset ApplicationStartedAt,
    string DashboardBindAddress,
    int DashboardPort,
    string DashboardUrl);
