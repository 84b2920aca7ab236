/*
 * Declares immutable records for a recurring discovery schedule: the proposal, its preview with
 * expected version and confirmation text, its approval context, and a source cursor and summary.
 * The proposal carries raw source input as a JsonElement read and written by a custom converter.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talletix.Semantics.Execution;

public sealed record EnterpriseDiscoveryScheduleProposal(
    string TargetDomain,
    IReadOnlyList<string> AllowedDomains,
    [property: JsonConverter(typeof(EnterpriseDiscoverySourceInputJsonConverter))]
    JsonElement SourceInput,
    int IntervalSeconds,
    DateTimeOffset FirstDueAt,
    CampaignRetryPolicy RetryPolicy)
{
    /// <summary>
    /// Replaces the record's default member listing, so logging or formatting a proposal never
    /// prints SourceInput, domains or any other field.
    /// </summary>
    public override string ToString() => "Source schedule proposal (input omitted)";
}

public sealed record EnterpriseDiscoverySchedulePreview(
    int SchemaVersion,
    EnterpriseDiscoverySchedulePolicy Policy,
    string ExpectedVersion,
    string Confirmation);

public sealed record EnterpriseDiscoveryScheduleContext(
    int SchemaVersion,
    EnterpriseDiscoveryScheduleView Approval,
    bool NewExecutionEnabled,
    bool SourcePublished,
    bool SourceBusy,
    string DisableConfirmation);

public sealed record EnterpriseDiscoveryScheduleSourceCursor(
    string RevisionId,
    string ExtractorId);

public sealed record EnterpriseDiscoveryScheduleSourceSummary(
    string? RevisionId,
    string? ExtractorId,
    bool Published,
    string? Version,
    bool Enabled,
    string? ApprovedRevisionId,
    DateTimeOffset? NextDueAt);
