/*
 * Immutable data contracts for monitoring campaigns: a plan result with counts, paging and
 * per-target lists, a start request whose parameters all have defaults, and a start result that
 * wraps a campaign status. Because the types are records, equality is by value over their
 * properties. The two list properties and the nested status are still compared by reference. Every
 * constructor stores its arguments exactly as given and validates none of them.
 */
#nullable enable
#pragma warning disable CS8618

using System;
using System.Collections.Generic;

namespace Talletix.Data;

/// <summary>
/// Nothing here ties the counts together, so totals such as RunnableCount plus BlockedCount
/// matching PlannedCount hold only if the producer computes them that way. Skip, Take and HasMore
/// describe which window of Items this instance carries.
/// </summary>
public sealed record MonitoringCampaignPlanResult
{
    /// <summary>
    /// Parameter names match the property names, which is why each assignment needs the this.
    /// prefix to reach the property rather than reassign the parameter. The parameter order is the
    /// same order Deconstruct uses.
    /// </summary>
    public MonitoringCampaignPlanResult(
        string WorkspaceName,
        bool WorkspaceOpen,
        bool OperationsOpen,
        DateTimeOffset GeneratedAt,
        string ConfirmationHash,
        int RequestedCount,
        int PlannedCount,
        int RunnableCount,
        int BlockedCount,
        int ApiCount,
        int BrowserCount,
        int MaxApiConcurrency,
        int MaxBrowserConcurrency,
        int Skip,
        int Take,
        bool HasMore,
        IReadOnlyList<MonitoringCampaignPlanItem> Items,
        IReadOnlyList<MonitoringTargetDiagnostic> Diagnostics)
    {
        this.WorkspaceName = WorkspaceName;
        this.WorkspaceOpen = WorkspaceOpen;
        this.OperationsOpen = OperationsOpen;
        this.GeneratedAt = GeneratedAt;
        this.ConfirmationHash = ConfirmationHash;
        this.RequestedCount = RequestedCount;
        this.PlannedCount = PlannedCount;
        this.RunnableCount = RunnableCount;
        this.BlockedCount = BlockedCount;
        this.ApiCount = ApiCount;
        this.BrowserCount = BrowserCount;
        this.MaxApiConcurrency = MaxApiConcurrency;
        this.MaxBrowserConcurrency = MaxBrowserConcurrency;
        this.Skip = Skip;
        this.Take = Take;
        this.HasMore = HasMore;
        this.Items = Items;
        this.Diagnostics = Diagnostics;
    }

    /// <summary>
    /// The init accessors allow these properties to be set only during construction, an object
    /// initializer or a with expression. After that the instance stays fixed.
    /// </summary>
    public string WorkspaceName { get; init; }
    public bool WorkspaceOpen { get; init; }
    public bool OperationsOpen { get; init; }
    public DateTimeOffset GeneratedAt { get; init; }
    public string ConfirmationHash { get; init; }
    public int RequestedCount { get; init; }
    public int PlannedCount { get; init; }
    public int RunnableCount { get; init; }
    public int BlockedCount { get; init; }
    public int ApiCount { get; init; }
    public int BrowserCount { get; init; }
    public int MaxApiConcurrency { get; init; }
    public int MaxBrowserConcurrency { get; init; }
    public int Skip { get; init; }
    public int Take { get; init; }
    public bool HasMore { get; init; }
    /// <summary>
    /// Record equality compares this list by reference. Two results built with separate lists of
    /// identical items are therefore unequal.
    /// </summary>
    public IReadOnlyList<MonitoringCampaignPlanItem> Items { get; init; }
    public IReadOnlyList<MonitoringTargetDiagnostic> Diagnostics { get; init; }

    /// <summary>
    /// Supports positional deconstruction into all eighteen values, in constructor order, for
    /// example var (name, open, ops, at, hash, req, planned, run, blocked, api, browser, maxApi,
    /// maxBrowser, skip, take, more, items, diags) = plan. Adding a property means updating this
    /// signature to match.
    /// </summary>
    public void Deconstruct(
        out string WorkspaceName,
        out bool WorkspaceOpen,
        out bool OperationsOpen,
        out DateTimeOffset GeneratedAt,
        out string ConfirmationHash,
        out int RequestedCount,
        out int PlannedCount,
        out int RunnableCount,
        out int BlockedCount,
        out int ApiCount,
        out int BrowserCount,
        out int MaxApiConcurrency,
        out int MaxBrowserConcurrency,
        out int Skip,
        out int Take,
        out bool HasMore,
        out IReadOnlyList<MonitoringCampaignPlanItem> Items,
        out IReadOnlyList<MonitoringTargetDiagnostic> Diagnostics)
    {
        WorkspaceName = this.WorkspaceName;
        WorkspaceOpen = this.WorkspaceOpen;
        OperationsOpen = this.OperationsOpen;
        GeneratedAt = this.GeneratedAt;
        ConfirmationHash = this.ConfirmationHash;
        RequestedCount = this.RequestedCount;
        PlannedCount = this.PlannedCount;
        RunnableCount = this.RunnableCount;
        BlockedCount = this.BlockedCount;
        ApiCount = this.ApiCount;
        BrowserCount = this.BrowserCount;
        MaxApiConcurrency = this.MaxApiConcurrency;
        MaxBrowserConcurrency = this.MaxBrowserConcurrency;
        Skip = this.Skip;
        Take = this.Take;
        HasMore = this.HasMore;
        Items = this.Items;
        Diagnostics = this.Diagnostics;
    }
}

/// <summary>
/// Omitted arguments take the defaults shown. For example, new
/// MonitoringCampaignStartRequest(Confirm: true) yields null TargetIds, DueOnly true, MaxTargets
/// 25, API concurrency 4 and browser concurrency 1. No range checks are applied, so zero or
/// negative limits are accepted here.
/// </summary>
public sealed record MonitoringCampaignStartRequest(
    IReadOnlyList<string>? TargetIds = null,
    bool DueOnly = true,
    bool IncludeNotDue = false,
    int MaxTargets = 25,
    int MaxApiConcurrency = 4,
    int MaxBrowserConcurrency = 1,
    bool Confirm = false,
    string? ConfirmationHash = null,
    string? IdempotencyKey = null);

/// <summary>
/// Started and Reused are separate flags, and State and Message are free-form strings. The nested
/// Status is held by reference, so it affects equality only as the same instance.
/// </summary>
public sealed record MonitoringCampaignStartResult
{
    public MonitoringCampaignStartResult(
        string CampaignId,
        bool Started,
        bool Reused,
        string State,
        string Message,
        DateTimeOffset StartedAt,
        MonitoringCampaignStatusResult Status)
    {
        this.CampaignId = CampaignId;
        this.Started = Started;
        this.Reused = Reused;
        this.State = State;
        this.Message = Message;
        this.StartedAt = StartedAt;
        this.Status = Status;
    }

    public string CampaignId { get; init; }
    public bool Started { get; init; }
    public bool Reused { get; init; }
    public string State { get; init; }
    public string Message { get; init; }
    public DateTimeOffset StartedAt { get; init; }
    public MonitoringCampaignStatusResult Status { get; init; }

    /// <summary>
    /// Yields the seven values in constructor order, ending with the nested Status.
    /// </summary>
    public void Deconstruct(
        out string CampaignId,
        out bool Started,
        out bool Reused,
        out string State,
        out string Message,
        out DateTimeOffset StartedAt,
        out MonitoringCampaignStatusResult Status)
    {
        CampaignId = this.CampaignId;
        Started = this.Started;
        Reused = this.Reused;
        State = this.State;
        Message = this.Message;
        StartedAt = this.StartedAt;
        Status = this.Status;
    }
}
