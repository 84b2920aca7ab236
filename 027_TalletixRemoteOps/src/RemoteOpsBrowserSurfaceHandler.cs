using Talletix.Data;
using Talletix.Scripting;
using Talletix.Services;
using Talletix.Services.RemoteView;
using System.Text.Json;

namespace Talletix.RemoteOps;

/// <summary>
/// Browser-command surface exposed by the Remote Ops server.
/// </summary>
public sealed class RemoteOpsBrowserSurfaceHandler
{
    /// <summary>
    /// Page-element and content limits: defaults apply when the parameter is absent, and the public
    /// maxima cap client requests.
    /// </summary>
    private const int DefaultPageElementPageSize = 250;
    public const int MaxPageElementPageSize = 1000;
    private const int MaxPageElementSkip = 100000;
    private const int DefaultMaxPageContentChars = 200000;
    public const int MaxPageContentChars = 1000000;

    private readonly IAutomationControlService _automationControl;
    private readonly IBrowserHost _browserHost;
    private readonly IViewportRuntimeService _viewportRuntime;
    private readonly IBrowserAutomationService _browserAutomation;
    private readonly IRemoteViewService _remoteView;
    private readonly IRemoteOpsDomainPolicy _domainPolicy;

    public RemoteOpsBrowserSurfaceHandler(
        IAutomationControlService automationControl,
        IBrowserHost browserHost,
        IViewportRuntimeService viewportRuntime,
        IBrowserAutomationService browserAutomation,
        IRemoteViewService remoteView,
        IRemoteOpsDomainPolicy domainPolicy)
    {
        _automationControl = automationControl;
        _browserHost = browserHost;
        _viewportRuntime = viewportRuntime;
        _browserAutomation = browserAutomation;
        _remoteView = remoteView;
        _domainPolicy = domainPolicy;
    }

    public RemoteOpsBrowserTabsResult GetBrowserTabs()
    {
        // The active tab id is taken from the first tab flagged active, so it is null when none is
        // active.
        var tabs = _automationControl.GetTabs()
            .Select(CreateBrowserTabSummary)
            .ToArray();

        return new RemoteOpsBrowserTabsResult(
            tabs.FirstOrDefault(static tab => tab.IsActive)?.Id,
            tabs.Length,
            tabs);
    }

    public async ValueTask<object> CreateBrowserTabAsync(JsonElement? parameters, CancellationToken cancellationToken)
    {
        // Unknown parameter names are rejected before any value is read, so a misspelled option
        // fails the call instead of being silently ignored.
        RemoteOpsParameterReader.RejectUnknownParams(parameters, [
            "name",
            "url",
            "activate",
            "waitForLoad"
        ]);

        var name = RemoteOpsParameterReader.GetStringParam(parameters, "name");
        var url = RemoteOpsParameterReader.GetStringParam(parameters, "url");
        var activate = RemoteOpsParameterReader.GetBoolParam(parameters, "activate", defaultValue: true);
        var waitForLoad = RemoteOpsParameterReader.GetBoolParam(parameters, "waitForLoad", defaultValue: true);

        // The domain check runs only when a URL is supplied; a tab created without a URL skips the
        // policy.
        if (!string.IsNullOrWhiteSpace(url))
        {
            EnsureRemoteNavigationAllowed(url, "browser.tabs.create");
        }

        // WaitAsync stops waiting on cancellation, but the tab creation itself is not given the
        // token and may still complete.
        var result = await _automationControl.CreateTabAsync(
            name,
            url,
            activate,
            waitForLoad).WaitAsync(cancellationToken);
        return new RemoteOpsBrowserTabCommandResult(
            result.Success,
            result.Error,
            result.Value is null ? null : CreateBrowserTabSummary(result.Value));
    }

    public RemoteOpsBrowserCommandResult ActivateBrowserTab(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, ["tabId"]);

        var tabId = RemoteOpsParameterReader.GetRequiredStringParam(parameters, "tabId");
        var result = _automationControl.ActivateTab(tabId);
        return new RemoteOpsBrowserCommandResult(result.Success, result.Error);
    }

    public async ValueTask<object> NavigateBrowserAsync(JsonElement? parameters, CancellationToken cancellationToken)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, [
            "tabId",
            "url",
            "waitForLoad",
            "stealth",
            "detectRedirects"
        ]);

        var url = RemoteOpsParameterReader.GetRequiredStringParam(parameters, "url");
        var tabId = RemoteOpsParameterReader.GetStringParam(parameters, "tabId");
        var waitForLoad = RemoteOpsParameterReader.GetBoolParam(parameters, "waitForLoad", defaultValue: true);
        var stealth = RemoteOpsParameterReader.GetBoolParam(parameters, "stealth", defaultValue: false);
        var detectRedirects = RemoteOpsParameterReader.GetBoolParam(parameters, "detectRedirects", defaultValue: false);

        // Domain policy is checked before the tab lookup, so a disallowed URL is rejected with
        // -32005 even when the tab id is also bad.
        EnsureRemoteNavigationAllowed(url, "browser.navigate");
        EnsureTabExists(tabId);

        // Passing null stealth options leaves stealth off; true turns stealth on with the default
        // delays.
        var result = await _browserAutomation.NavigateToUrlAsync(
            url,
            waitForLoad,
            tabId,
            stealth ? new StealthOptions { Enabled = true } : null,
            detectRedirects,
            cancellationToken);

        return CreateNavigationResult(result);
    }

    /// <summary>
    /// A missing viewport is reported through the boolean flag and a null summary rather than as an
    /// error.
    /// </summary>
    public RemoteOpsBrowserViewportResult GetBrowserViewport(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, ["tabId"]);

        var tabId = RemoteOpsParameterReader.GetStringParam(parameters, "tabId");
        var viewport = _browserHost.GetViewport(tabId);
        return new RemoteOpsBrowserViewportResult(
            ResolveTabId(tabId),
            viewport is not null,
            viewport is null ? null : CreateViewportSummary(viewport));
    }

    public RemoteOpsBrowserViewportResult SetBrowserViewport(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, [
            "tabId",
            "preset",
            "width",
            "height"
        ]);

        var tabId = RemoteOpsParameterReader.GetStringParam(parameters, "tabId");
        // The tab is validated before preset or size are read, so an unknown tab wins over a bad
        // size value.
        EnsureTabExists(tabId);

        var preset = RemoteOpsParameterReader.GetStringParam(parameters, "preset");
        var width = RemoteOpsParameterReader.GetNullableIntParam(parameters, "width", 1, 20000);
        var height = RemoteOpsParameterReader.GetNullableIntParam(parameters, "height", 1, 20000);

        // A non-blank preset takes priority; width and height are ignored when a preset is given.
        if (!string.IsNullOrWhiteSpace(preset))
        {
            EnsureViewportPresetAllowed(preset);
            _browserHost.SetViewportByName(tabId, preset);
        }
        else if (width.HasValue && height.HasValue)
        {
            _browserHost.SetViewportByDimensions(tabId, width.Value, height.Value);
        }
        else
        {
            throw RemoteOpsParameterReader.InvalidParams("Provide either 'preset' or both 'width' and 'height'.", new { supportsPreset = true, supportsDimensions = true });
        }

        // The viewport is read back after setting, so the result reflects what the host actually
        // applied.
        var viewport = _browserHost.GetViewport(tabId);
        return new RemoteOpsBrowserViewportResult(
            ResolveTabId(tabId),
            viewport is not null,
            viewport is null ? null : CreateViewportSummary(viewport));
    }

    public async ValueTask<object> StartRemoteViewAsync(JsonElement? parameters, CancellationToken cancellationToken)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, [
            "tabId",
            "transport",
            "allowInput",
            "quality",
            "maxWidth",
            "maxHeight",
            "maxFps"
        ]);

        // Only the websocket transport is accepted, compared case-insensitively; a missing
        // transport defaults to it.
        var transport = RemoteOpsParameterReader.GetStringParam(parameters, "transport")
            ?? "websocket";
        if (!string.Equals(transport, "websocket", StringComparison.OrdinalIgnoreCase))
        {
            throw RemoteOpsParameterReader.InvalidParams(
                $"Remote view transport '{transport}' is not supported.",
                new
                {
                    transport,
                    availableTransports = RemoteViewProtocol.AvailableTransports
                });
        }

        var tabId = RemoteOpsParameterReader.GetStringParam(parameters, "tabId");
        // The transport is passed on as the client spelled it, so "WebSocket" reaches the options
        // unchanged in case.
        var transportName = transport;
        var allowInput = RemoteOpsParameterReader.GetBoolParam(parameters, "allowInput", false);
        // Defaults when omitted: quality 65, 1280x720 maximum frame, 10 frames per second;
        // supplied values must lie within the given ranges.
        var quality = RemoteOpsParameterReader.GetNullableIntParam(parameters, "quality", 1, 100)
            ?? 65;
        var maxWidth = RemoteOpsParameterReader.GetNullableIntParam(parameters, "maxWidth", 320, 7680)
            ?? 1280;
        var maxHeight = RemoteOpsParameterReader.GetNullableIntParam(parameters, "maxHeight", 240, 4320)
            ?? 720;
        var maxFps = RemoteOpsParameterReader.GetNullableIntParam(parameters, "maxFps", 1, 30)
            ?? 10;

        var options = new RemoteViewStartOptions(
            TabId: tabId,
            Transport: transportName,
            AllowInput: allowInput,
            Quality: quality,
            MaxWidth: maxWidth,
            MaxHeight: maxHeight,
            MaxFps: maxFps);

        // Start failures are told apart by message text: an "already has an active" session maps
        // to -32008, any other InvalidOperationException to invalid params. Changing that message
        // in the remote view service changes the error code.
        try
        {
            return await _remoteView.StartAsync(options, cancellationToken);
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("already has an active", StringComparison.OrdinalIgnoreCase))
        {
            throw new RemoteOpsRpcException(
                -32008,
                ex.Message,
                new { tabId = options.TabId });
        }
        catch (InvalidOperationException ex)
        {
            throw RemoteOpsParameterReader.InvalidParams(ex.Message, new { tabId = options.TabId });
        }
    }

    public async ValueTask<object> StopRemoteViewAsync(JsonElement? parameters, CancellationToken cancellationToken)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, [
            "sessionId",
            "reason"
        ]);

        var sessionId = RemoteOpsParameterReader.GetRequiredStringParam(parameters, "sessionId");
        // A missing reason falls back to a fixed text so the stop is always recorded with a
        // reason.
        var reason = RemoteOpsParameterReader.GetStringParam(parameters, "reason") ?? "remote stop requested";
        return await _remoteView.StopAsync(sessionId, reason, cancellationToken);
    }

    public RemoteViewStatusResult GetRemoteViewStatus(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, ["sessionId"]);
        // A null session id is passed through unchanged; how it is read is up to the remote view
        // service.
        return _remoteView.GetStatus(RemoteOpsParameterReader.GetStringParam(parameters, "sessionId"));
    }

    public async ValueTask<object> CaptureViewportScreenshotAsync(JsonElement? parameters, CancellationToken cancellationToken)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, [
            "tabId",
            "path"
        ]);

        var tabId = RemoteOpsParameterReader.GetStringParam(parameters, "tabId");
        EnsureTabExists(tabId);

        var relativePath = RemoteOpsParameterReader.GetStringParam(parameters, "path");
        var outputPath = await _browserAutomation.ScreenshotAsync(relativePath, tabId).WaitAsync(cancellationToken);
        return new RemoteOpsScreenshotResult(
            "viewport",
            ResolveTabId(tabId),
            outputPath);
    }

    public async ValueTask<object> CaptureFullPageScreenshotAsync(JsonElement? parameters, CancellationToken cancellationToken)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, [
            "tabId",
            "path",
            "clean"
        ]);

        var tabId = RemoteOpsParameterReader.GetStringParam(parameters, "tabId");
        EnsureTabExists(tabId);

        var relativePath = RemoteOpsParameterReader.GetStringParam(parameters, "path");
        var clean = RemoteOpsParameterReader.GetBoolParam(parameters, "clean", false);
        var outputPath = await _browserAutomation.ScreenshotFullPageAsync(relativePath, clean, tabId).WaitAsync(cancellationToken);
        return new RemoteOpsScreenshotResult(
            "fullPage",
            ResolveTabId(tabId),
            outputPath);
    }

    public async ValueTask<object> ExtractPageContentAsync(JsonElement? parameters, CancellationToken cancellationToken)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, [
            "tabId",
            "selector",
            "selectorType",
            "maxChars"
        ]);

        var tabId = RemoteOpsParameterReader.GetStringParam(parameters, "tabId");
        EnsureTabExists(tabId);

        var selector = RemoteOpsParameterReader.GetRequiredStringParam(parameters, "selector");
        var selectorType = GetSelectorTypeParam(parameters);
        // The content is fetched whole and cut here, so maxChars limits the response size, not the
        // browser work. For example, 250000 characters with the default 200000 returns the first
        // 200000, with total length 250000 and the truncated flag set.
        var maxChars = RemoteOpsParameterReader.GetIntParam(parameters, "maxChars", DefaultMaxPageContentChars, 1, MaxPageContentChars);

        var result = await _browserAutomation.ExtractContentAsync(selector, selectorType, tabId).WaitAsync(cancellationToken);
        var content = result.Content ?? string.Empty;
        var contentTruncated = content.Length > maxChars;

        return new RemoteOpsPageContentResult(
            result.Success,
            result.Error,
            ResolveTabId(tabId),
            selector,
            selectorType,
            contentTruncated ? content[..maxChars] : content,
            content.Length,
            contentTruncated,
            maxChars);
    }

    public async ValueTask<object> ListPageElementsAsync(JsonElement? parameters, CancellationToken cancellationToken)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, [
            "tabId",
            "skip",
            "take"
        ]);

        var tabId = RemoteOpsParameterReader.GetStringParam(parameters, "tabId");
        EnsureTabExists(tabId);
        // Skip is capped at 100000 and take at 1000, so one call returns at most 1000 elements.
        var skip = RemoteOpsParameterReader.GetIntParam(parameters, "skip", 0, 0, MaxPageElementSkip);
        var take = RemoteOpsParameterReader.GetTakeParam(parameters, DefaultPageElementPageSize, MaxPageElementPageSize);

        // All elements are fetched and paged in memory; the count reported is the full list
        // length.
        var elements = await _browserAutomation.GetPageElementsAsync(tabId).WaitAsync(cancellationToken);
        var page = elements
            .Skip(skip)
            .Take(take)
            .Select(RemoteOpsResultValueSerializer.ToJsonSafeValue)
            .ToArray();

        return new RemoteOpsPageElementsResult(
            ResolveTabId(tabId),
            elements.Count,
            skip,
            take,
            (long)skip + page.Length < elements.Count,
            page);
    }

    public async ValueTask<object> WaitForDomStableAsync(JsonElement? parameters, CancellationToken cancellationToken)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, [
            "tabId",
            "timeoutMs",
            "quietPeriodMs"
        ]);

        var tabId = RemoteOpsParameterReader.GetStringParam(parameters, "tabId");
        EnsureTabExists(tabId);

        // Timeout defaults to 15 s, up to 2 min; the quiet period defaults to 500 ms, up to 30 s.
        var timeoutMs = RemoteOpsParameterReader.GetIntParam(parameters, "timeoutMs", 15_000, 1, 120_000);
        var quietPeriodMs = RemoteOpsParameterReader.GetIntParam(parameters, "quietPeriodMs", 500, 1, 30_000);
        var result = await _browserAutomation.WaitForDomStableAsync(timeoutMs, quietPeriodMs, tabId).WaitAsync(cancellationToken);
        return new RemoteOpsBrowserCommandResult(result.Success, result.Error);
    }

    private static RemoteOpsBrowserTabSummary CreateBrowserTabSummary(AutomationTabSnapshot tab)
    {
        return new RemoteOpsBrowserTabSummary(
            tab.Id,
            tab.Name,
            tab.Url,
            tab.Title,
            tab.Active,
            tab.Ready,
            tab.Origin);
    }

    private static RemoteOpsBrowserViewportSummary CreateViewportSummary(BrowserViewportInfo viewport)
    {
        return new RemoteOpsBrowserViewportSummary(
            viewport.Name,
            viewport.Width,
            viewport.Height,
            viewport.IsNative,
            viewport.Mode.ToString(),
            viewport.DeviceScaleFactor,
            viewport.Mobile,
            viewport.Touch,
            viewport.VisualScale);
    }

    private static RemoteOpsNavigationResult CreateNavigationResult(NavigationOperationResult result)
    {
        return new RemoteOpsNavigationResult(
            result.Version,
            result.Success,
            result.Error,
            result.RequestedUrl,
            result.FinalUrl,
            result.NavigationId,
            result.Started,
            result.CompletionObserved,
            result.ContentLoadingObserved,
            result.NavigationSucceeded,
            result.StatusCode,
            result.StatusSource,
            result.WebErrorStatus,
            result.RedirectDetected,
            result.MetaRefresh);
    }

    private void EnsureRemoteNavigationAllowed(string url, string method)
    {
        if (_domainPolicy.IsDomainAllowed(url))
        {
            return;
        }

        // The raw URL is reported when no domain can be extracted from it.
        var domain = _domainPolicy.ExtractDomain(url) ?? url;
        throw new RemoteOpsRpcException(
            -32005,
            $"Domain '{domain}' is not allowed for Remote Ops navigation.",
            new { method, url, domain, setting = "McpDomainWhitelistEnabled", enabled = true });
    }

    /// <summary>
    /// A null tab id means the active tab, so validation then requires some tab to be active.
    /// </summary>
    private void EnsureTabExists(string? tabId)
    {
        if (tabId is null)
        {
            if (_browserHost.GetActiveTab() is null)
            {
                throw RemoteOpsParameterReader.InvalidParams("No active browser tab.", new { tabId = (string?)null });
            }

            return;
        }

        if (_browserHost.GetTab(tabId) is null)
        {
            throw RemoteOpsParameterReader.InvalidParams($"Tab '{tabId}' was not found.", new { tabId });
        }
    }

    /// <summary>
    /// A null tab id is reported as the current active tab id, which may itself be null.
    /// </summary>
    private string? ResolveTabId(string? tabId)
    {
        return tabId ?? _browserHost.ActiveTabId;
    }

    private void EnsureViewportPresetAllowed(string preset)
    {
        // "Native" is always accepted, even if the runtime's preset list does not contain it.
        if (string.Equals(preset, "Native", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var names = _viewportRuntime.GetPresetNames();
        if (names.Contains(preset, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        // The error lists the valid presets with Native added once, deduplicated
        // case-insensitively.
        throw RemoteOpsParameterReader.InvalidParams($"Viewport preset '{preset}' was not found.", new
        {
            preset,
            availablePresets = names
                .Append("Native")
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray()
        });
    }

    private static string GetSelectorTypeParam(JsonElement? parameters)
    {
        var selectorType = RemoteOpsParameterReader.GetStringParam(parameters, "selectorType") ?? "css";
        // Matching is case-sensitive here: "CSS" is rejected, and css is used when the parameter
        // is omitted.
        if (selectorType is "css" or "xpath")
        {
            return selectorType;
        }

        throw RemoteOpsParameterReader.InvalidParams(
            "Parameter 'selectorType' must be 'css' or 'xpath'.",
            new { parameter = "selectorType", value = selectorType });
    }
}
