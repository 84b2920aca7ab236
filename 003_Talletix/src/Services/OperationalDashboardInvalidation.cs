using System;

namespace Talletix.Services;

/// <summary>
/// Change notification for local operational state.
/// </summary>
public sealed record OperationalDashboardInvalidation(
    DateTimeOffset OccurredAt,
    long Version,
    string Reason);
