using System.Collections.Generic;

namespace Talletix.RemoteOps;

/// <summary>Method contract discovered by <c>rpc.discover</c> and the <c>/api-docs?format=ops</c> read model.</summary>
/// <param name="Name">Canonical Remote Operation method name.</param>
/// <param name="Domain">Namespace/domain such as ops, workspace, browser, remote-view, capture, estimate.</param>
/// <param name="Description">Human-readable summary.</param>
/// <param name="Kind">Coarse operation kind such as health, discover, dispatch, query, mutation, control, capture, estimate.</param>
/// <param name="Risk">Risk class for clients: read-only, workspace, browser, subprocess, event, observe.</param>
/// <param name="Effects">Expected side effects such as none, workspace-write, browser-control, subprocess-control, event-subscription, remote-control.</param>
/// <param name="RequiresWorkspace">True when params.workspace is mandatory.</param>
/// <param name="RequiresBrowser">True when the method operates on the resolved or supplied browser window.</param>
/// <param name="RequiredHostCapabilities">TalletixHostCapability names needed by the method.</param>
/// <param name="SupportedHostModes">Host modes where the method is meaningful.</param>
/// <param name="ParamsSchema">Small JSON schema summary for params-json.</param>
/// <param name="ResultSchema">Small JSON schema summary for result when success.</param>
/// <param name="ErrorCodes">Known JSON-RPC error codes/kinds a caller may need to handle.</param>
/// <param name="DetailRoute">Human-readable controlling owner: route, source/test entrypoint, or design document. Not a callable endpoint by itself.</param>
public sealed record RemoteOpsMethodContract(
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

/// <summary>Error catalog entry exposed by discovery.</summary>
public sealed record RemoteOpsErrorCodeContract(
    int Code,
    string Name,
    string Kind,
    string Description);

/// <summary>Event method contract exposed by discovery.</summary>
/// <param name="ContainsPayloadData">False means the event only describes a requested content payload.</param>
public sealed record RemoteOpsEventContract(
    string Name,
    string Category,
    string Description,
    string PayloadSchema,
    bool ContainsPayloadData);

/// <summary>Remote View side-channel contract exposed by discovery.</summary>
public sealed record RemoteOpsRemoteViewContract(
    string Transport,
    string Route,
    string StartMethod,
    string StopMethod,
    string StatusMethod,
    string Description,
    IReadOnlyList<string> MessageKinds,
    IReadOnlyList<string> Notes);
