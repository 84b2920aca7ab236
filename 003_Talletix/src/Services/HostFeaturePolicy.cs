/*
 * Decides, for each feature in a fixed table, whether the running host can use it, from the host's
 * mode name and its capability strings. Each feature lists the host modes it supports and the
 * capabilities it needs. CreateAvailability checks one feature against the provider's Current host
 * info, which is read again on every call rather than cached. GetFeatures reports every feature
 * sorted by id. GetFeature looks up one feature by exact id, and IsAvailable and Require build on
 * it, with Require turning an unavailable result into an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Talletix.Services;

/// <summary>
/// Evaluates declared Talletix feature semantics against the active host's explicit capability descriptor.
/// </summary>
public sealed class HostFeaturePolicy : IHostFeaturePolicy
{
    /// <summary>
    /// Built with nameof so these strings equal the TalletixHostMode.ToString() output that
    /// CreateAvailability compares against.
    /// </summary>
    private static readonly IReadOnlyList<string> AllHostModes = new[]
    {
        nameof(TalletixHostMode.Desktop),
        nameof(TalletixHostMode.Node)
    };

    /// <summary>
    /// Features limited to this list are unavailable in Node mode whatever capabilities the host
    /// reports.
    /// </summary>
    private static readonly IReadOnlyList<string> DesktopOnly = new[]
    {
        nameof(TalletixHostMode.Desktop)
    };

    /// <summary>
    /// GetFeature returns the first entry whose id matches, so ids are expected to be unique for
    /// lookups to reach every entry.
    /// </summary>
    private static readonly IReadOnlyList<HostFeatureDescriptor> Descriptors = new[]
    {
        Feature("browser.automation", "browser", "High-level browser automation through the active WebView2 surface.",
            AllHostModes, new[] { "browser-automation" }),
        Feature("browser.webview2", "browser", "Headed WebView2 browser surface.",
            AllHostModes, new[] { "webview2" }),
        Feature("desktop.layout", "desktop", "Talletix Complete desktop document layout control.",
            DesktopOnly, new[] { "avalondock" }),
        Feature("desktop.panes", "desktop", "Talletix Complete desktop pane visibility and focus control.",
            DesktopOnly, new[] { "wpf-panes" }),
        Feature("layout.hints", "layout", "Layout hints that hosts may apply or safely ignore.",
            AllHostModes, new[] { "layout-hints" }),
        Feature("local.clipboard", "local", "Local system clipboard access.",
            AllHostModes, new[] { "local-clipboard" }),
        Feature("local.stt", "local", "Local speech-to-text through Whisper.",
            DesktopOnly, new[] { "local-stt" }),
        Feature("local.tts", "local", "Local text-to-speech.",
            DesktopOnly, new[] { "local-tts" }),
        Feature("mcp", "mcp", "Embedded MCP integration.",
            AllHostModes, new[] { "mcp" }),
        Feature("page.documentProfile", "page", "Bounded rendered-document measurements and exact version 1 digests.",
            AllHostModes, new[] { "document-profile-v1" }),
        Feature("page.visualProfile", "page", "Bounded navigation-bound viewport measurements and version 1 Marr-Hildreth signatures.",
            AllHostModes, new[] { "visual-profile-v1" }),
        Feature("page.ocr", "page", "OCR recognition over page screenshots.",
            DesktopOnly, new[] { "page-ocr" }),
        Feature("remoteOps", "remoteOps", "Remote Ops API surface.",
            AllHostModes, new[] { "remote-ops" }),
        Feature("scripting", "scripting", "Script execution runtime.",
            AllHostModes, new[] { "scripting" }),
        Feature("secrets.dialogs", "secrets", "Interactive secret-entry dialogs.",
            DesktopOnly, new[] { "secrets-dialogs" }),
        Feature("workflow.runtime", "workflow", "Workflow activation and workflow-scoped runtime services.",
            AllHostModes, new[] { "workflow-runtime" }),
        Feature("workers", "workers", "Queue worker runtime.",
            AllHostModes, new[] { "workers" }),
        Feature("workspace.runtime", "workspace", "Workspace open/close and workspace-scoped runtime services.",
            AllHostModes, new[] { "workspace-runtime" }),
    };

    private readonly ITalletixHostInfoProvider _hostInfoProvider;

    public HostFeaturePolicy(ITalletixHostInfoProvider hostInfoProvider)
    {
        _hostInfoProvider = hostInfoProvider;
    }

    public IReadOnlyList<HostFeatureAvailability> GetFeatures()
    {
        // Host info is fetched inside the lambda, so each descriptor is evaluated against Current
        // as it stands at that moment. The ordinal sort compares characters by code, so
        // "page.documentProfile" comes before "page.ocr" because 'd' sorts before 'o'.
        return Descriptors
            .Select(descriptor => CreateAvailability(descriptor, _hostInfoProvider.Current))
            .OrderBy(feature => feature.Id, StringComparer.Ordinal)
            .ToArray();
    }

    public HostFeatureAvailability GetFeature(string id)
    {
        // Null, empty and whitespace ids are rejected before any lookup. The match itself is
        // case-sensitive, so "MCP" ends in KeyNotFoundException instead.
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException("Host feature id is required.", nameof(id));

        var descriptor = Descriptors.FirstOrDefault(candidate =>
            string.Equals(candidate.Id, id, StringComparison.Ordinal));
        if (descriptor == null)
            throw new KeyNotFoundException($"Host feature '{id}' is not declared.");

        return CreateAvailability(descriptor, _hostInfoProvider.Current);
    }

    public bool IsAvailable(string id)
    {
        // An unknown id throws from GetFeature rather than returning false.
        return GetFeature(id).Available;
    }

    public void Require(string id)
    {
        var feature = GetFeature(id);
        if (feature.Available)
            return;

        // Uses the same enum ToString form that CreateAvailability compared against, so the
        // message names the mode exactly as it was checked.
        var hostMode = _hostInfoProvider.Current.Mode.ToString();
        throw new InvalidOperationException(
            $"Feature '{feature.Id}' is not available in Talletix {hostMode}. {feature.UnavailableReason} " +
            "Use Talletix Complete, Talletix Node, or talletix-observer according to the required surface.");
    }

    private static HostFeatureAvailability CreateAvailability(HostFeatureDescriptor descriptor, TalletixHostInfo host)
    {
        var hostMode = host.Mode.ToString();
        // An empty supported-mode list means every host mode.
        var supportedModes = descriptor.SupportedHostModes.Count == 0
            ? AllHostModes
            : descriptor.SupportedHostModes;
        var supportsHostMode = supportedModes.Contains(hostMode, StringComparer.Ordinal);
        // Capability matching is exact and case-sensitive. The set is rebuilt on each call from
        // the host's current capabilities.
        var capabilities = host.Capabilities.ToHashSet(StringComparer.Ordinal);
        var missingCapabilities = descriptor.RequiredHostCapabilities
            .Where(required => !capabilities.Contains(required))
            .ToArray();
        // Both conditions must hold. For example, a Node host that reports "local-stt" still fails
        // "local.stt", because that feature is desktop-only.
        var available = supportsHostMode && missingCapabilities.Length == 0;

        // The reported modes are the effective list, so a descriptor with no modes is reported
        // with all of them.
        return new HostFeatureAvailability(
            descriptor.Id,
            descriptor.Domain,
            descriptor.Description,
            available,
            available ? null : GetUnavailableReason(descriptor.Id, hostMode, supportsHostMode, missingCapabilities),
            supportedModes,
            descriptor.RequiredHostCapabilities);
    }

    private static string GetUnavailableReason(
        string id,
        string hostMode,
        bool supportsHostMode,
        IReadOnlyList<string> missingCapabilities)
    {
        // The mode check comes first, so when the mode fails, any missing capabilities are left
        // out of the reason.
        if (!supportsHostMode)
            return $"Feature '{id}' does not support host mode '{hostMode}'.";

        // One missing capability gives the singular wording. Two, say "a" and "b", give "requires
        // host capabilities: a, b.".
        if (missingCapabilities.Count == 1)
            return $"Feature '{id}' requires host capability '{missingCapabilities[0]}'.";

        return $"Feature '{id}' requires host capabilities: {string.Join(", ", missingCapabilities)}.";
    }

    private static HostFeatureDescriptor Feature(
        string id,
        string domain,
        string description,
        IReadOnlyList<string> supportedHostModes,
        IReadOnlyList<string> requiredHostCapabilities)
    {
        // Wraps the descriptor constructor so the table above reads as one call per feature.
        return new HostFeatureDescriptor(id, domain, description, supportedHostModes, requiredHostCapabilities);
    }
}
