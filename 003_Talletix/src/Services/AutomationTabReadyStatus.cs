/*
 * Carries one tab's readiness outcome: flag, identity, location, state, error and elapsed
 * milliseconds.
 */
namespace Talletix.Services;

public sealed record AutomationTabReadyStatus(
    bool Ready,
    string TabId,
    string? Url,
    string? ReadyState,
    string? Error,
    int ElapsedMs);
