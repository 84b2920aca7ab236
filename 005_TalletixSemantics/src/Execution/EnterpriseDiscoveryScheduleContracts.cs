using System;
using System.Collections.Generic;
using System.Text.Json;
using Talletix.Semantics.Catalog;

namespace Talletix.Semantics.Execution;

/// <summary>Validated identical-input discovery schedule policy.</summary>
public sealed record EnterpriseDiscoverySchedulePolicy(
    int SchemaVersion,
    WorkspaceRevisionKey Revision,
    string RevisionRootSha256,
    string ExtractorId,
    string ExecutionFamily,
    string TargetDomain,
    IReadOnlyList<string> AllowedDomains,
    string StagePlanSha256,
    string StageArtifactSha256,
    long StageArtifactLength,
    [property: System.Text.Json.Serialization.JsonConverter(
        typeof(EnterpriseDiscoverySourceInputJsonConverter))]
    JsonElement SourceInput,
    int IntervalSeconds,
    DateTimeOffset FirstDueAt,
    CampaignRetryPolicy RetryPolicy)
{
    /// <summary>Does not expose client source input.</summary>
    public override string ToString() => "Discovery source schedule (input omitted)";
}

/// <summary>One due internal schedule root execution.</summary>
public sealed record EnterpriseDiscoveryScheduleJob(
    string TenantId, string WorkspaceId, string ExtractorId, string Version,
    string PolicySha256, DateTimeOffset DueAt);

/// <summary>Confirmation-gated durable schedule operator command.</summary>
public sealed record EnterpriseDiscoveryScheduleCommand(
    EnterpriseDiscoverySchedulePolicy Policy, bool Enabled, string ExpectedVersion,
    string Confirmation, string RequestId)
{
    /// <summary>Does not expose the submitted input.</summary>
    public override string ToString() => "Discovery source schedule decision (input omitted)";
}
