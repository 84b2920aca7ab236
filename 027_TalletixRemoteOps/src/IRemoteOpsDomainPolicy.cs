/*
 * Declares URL domain checks and extraction, plus method-descriptor policy evaluation and
 * snapshots.
 */
using Talletix.Services;

namespace Talletix.RemoteOps;

public interface IRemoteOpsDomainPolicy
{
    bool IsDomainAllowed(string url);
    string ExtractDomain(string url);
}

public interface IRemoteOpsPolicyService
{
    RemoteOpsPolicySnapshot GetSnapshot();
    RemoteOpsPolicyDecision Evaluate(RemoteOpsMethodDescriptor descriptor);
}
