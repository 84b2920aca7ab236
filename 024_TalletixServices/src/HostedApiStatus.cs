/*
 * Immutable value-equal snapshot of a hosted API's settings, running state and last start error.
 */
namespace Talletix.Services;

public sealed record HostedApiStatus(
    bool Enabled,
    bool RemoteOpsEnabled,
    bool Running,
    string BindAddress,
    int Port,
    string Url,
    string LastStartError);
