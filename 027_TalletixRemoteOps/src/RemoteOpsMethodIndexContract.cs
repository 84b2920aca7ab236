/*
 * Immutable record describing one named method: text fields, two flags, capability and mode lists,
 * schemas, error codes and a route.
 */
using System.Collections.Generic;

namespace Talletix.RemoteOps;

/// <summary>
/// Generated record equality compares the list members by reference, not by their contents.
/// </summary>
public sealed record RemoteOpsMethodIndexContract(
    string Name,
    string Domain,
    string Description,
    string Kind,
    string Risk,
    IReadOnlyList<string> Effects,
    bool RequiresWorkspace,
    bool RequiresBrowser,
    IReadOnlyList<string> RequiredHostCapabilities,
    IReadOnlyList<string> SupportedHostModes,
    string ParamsSchema,
    string ResultSchema,
    IReadOnlyList<int> ErrorCodes,
    string DetailRoute);
