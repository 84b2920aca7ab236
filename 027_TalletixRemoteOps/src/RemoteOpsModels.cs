using System.Text.Json;

namespace Talletix.RemoteOps;

/// <summary>What an operation type does and how it affects the workspace.</summary>
public sealed record RemoteOpsMethodDescriptor(string Name, string Domain, string Description, string Kind, string Risk, IReadOnlyList<string> Effects, bool RequiresWorkspace, bool RequiresBrowser, IReadOnlyList<string> RequiredHostCapabilities, IReadOnlyList<string> SupportedHostModes, string? ParamsSchema, string? ResultSchema, IReadOnlyList<int> ErrorCodes);

/// <summary>A descriptor augmented with whether the running host actually allows/supports this method right now.</summary>
public sealed record RemoteOpsMethodCapability(string Name, string Domain, string Description, string Kind, string Risk, IReadOnlyList<string> Effects, bool RequiresWorkspace, bool RequiresBrowser, IReadOnlyList<string> RequiredHostCapabilities, IReadOnlyList<string> SupportedHostModes, bool Available, string? UnavailableReason, bool PolicyAllowed, string? PolicyDeniedReason, string? PolicyMode);
