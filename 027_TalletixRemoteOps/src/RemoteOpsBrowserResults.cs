/*
 * Result records for the Remote Ops browser methods: tab listings, plain command outcomes, tab
 * commands that may return the affected tab, viewport lookups and navigation outcomes, with each
 * listing or lookup nesting its summary record.
 */
namespace Talletix.RemoteOps;

public sealed record RemoteOpsBrowserTabSummary(
    string Id,
    string Name,
    string? Url,
    string? Title,
    bool IsActive,
    bool IsReady,
    string Origin);

/// <summary>
/// TotalCount is its own field, apart from the Items list, and ActiveTabId may be null.
/// </summary>
public sealed record RemoteOpsBrowserTabsResult(
    string? ActiveTabId,
    int TotalCount,
    IReadOnlyList<RemoteOpsBrowserTabSummary> Items);

public sealed record RemoteOpsBrowserCommandResult(bool Success, string? Error);

/// <summary>
/// Success and Error stand beside a nullable Tab, so a command can report its outcome without a
/// tab.
/// </summary>
public sealed record RemoteOpsBrowserTabCommandResult(bool Success, string? Error, RemoteOpsBrowserTabSummary? Tab);

public sealed record RemoteOpsBrowserViewportSummary(
    string Name,
    int Width,
    int Height,
    bool IsNative,
    string Mode,
    double DeviceScaleFactor,
    bool Mobile,
    bool Touch,
    double VisualScale);

/// <summary>
/// Found is false and Viewport null when the tab has no viewport yet.
/// </summary>
public sealed record RemoteOpsBrowserViewportResult(
    string? TabId,
    bool Found,
    RemoteOpsBrowserViewportSummary? Viewport);

/// <summary>
/// Success and NavigationSucceeded are separate flags, and StatusCode is nullable, with
/// StatusSource naming where a code came from.
/// </summary>
public sealed record RemoteOpsNavigationResult(
    int Version,
    bool Success,
    string? Error,
    string? RequestedUrl,
    string? FinalUrl,
    string? NavigationId,
    bool Started,
    bool CompletionObserved,
    bool ContentLoadingObserved,
    bool NavigationSucceeded,
    int? StatusCode,
    string? StatusSource,
    string? WebErrorStatus,
    bool RedirectDetected,
    bool MetaRefresh);
