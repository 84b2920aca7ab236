/*
 * Groups four identifying strings in an immutable record that compares by value.
 */
namespace Talletix.Services;

public sealed record DashboardNodeIdentity(string NodeId, string NodeName, string NodeRole, string MachineName);
