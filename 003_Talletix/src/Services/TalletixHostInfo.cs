/*
 * Immutable snapshot of host mode, version, start time and capability names.
 */
namespace Talletix.Services;

public sealed record TalletixHostInfo(
    TalletixHostMode Mode,
    string ApplicationVersion,
    DateTimeOffset StartedAt,
    IReadOnlyCollection<string> Capabilities);
