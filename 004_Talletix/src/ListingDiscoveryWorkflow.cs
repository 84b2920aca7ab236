/*
 * Drives listing discovery: builds a queue of company careers-portal links from ApiClient, records
 * which have been browsed, keeps an observable copy of the action sequences held in
 * ActionSequenceStorage, and tracks the page elements picked through an injected script executor.
 * Every storage change made here is followed by a full reload of SavedSequences. Element selection
 * needs EnsureScriptsLoadedAsync to succeed first; until then the clear and refresh methods do
 * nothing. Changes are announced through ProgressChanged and SelectionChanged, and log lines go
 * out through ConsoleMessage as a level and a message.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using Talletix.Actions;
using Talletix.Data;
using Talletix.Scripting;

namespace Talletix;

/// <summary>
/// Workflow progress information
/// </summary>
public class DiscoveryProgress
{
    public int PortalsTotal { get; init; }
    public int PortalsBrowsed { get; init; }
}

/// <summary>
/// Selection state for element selector
/// </summary>
public class SelectionState
{
    /// <summary>
    /// RefreshSelectionAsync and HandleSelectionMessage assign a new list, while RemoveXPath and
    /// ClearSelectionAsync edit the current one in place.
    /// </summary>
    public List<string> SelectedXPaths { get; set; } = new();
    public string PreviewText { get; set; } = string.Empty;
    /// <summary>
    /// Set only after the selector script has run, and only when an executor exists, which lets
    /// ClearSelectionAsync and RefreshSelectionAsync use the executor without a null check.
    /// </summary>
    public bool ScriptsLoaded { get; set; }
}

/// <summary>
/// Encapsulates listing discovery workflow business logic
/// </summary>
public class ListingDiscoveryWorkflow
{
    private readonly ObservableCollection<CompanyCareerPortal> _portals = new();
    /// <summary>
    /// Counts distinct browsed links; it is not cleared when portals are reloaded.
    /// </summary>
    private readonly HashSet<string> _browsedPortalLinkIds = new();
    private readonly SelectionState _selection = new();
    private readonly ObservableCollection<ActionSequence> _sequences = new();
    private readonly ApiClient _apiClient;
    private readonly ActionSequenceStorage _sequenceStorage;
    private IScriptExecutor? _scriptExecutor;

    public event Action<DiscoveryProgress>? ProgressChanged;
    public event Action<SelectionState>? SelectionChanged;
    public event Action<string, string>? ConsoleMessage;

    public ObservableCollection<CompanyCareerPortal> Portals => _portals;
    public ObservableCollection<ActionSequence> SavedSequences => _sequences;
    public SelectionState Selection => _selection;

    public ListingDiscoveryWorkflow(
        ApiClient apiClient,
        ActionSequenceStorage sequenceStorage,
        IScriptExecutor? scriptExecutor)
    {
        _apiClient = apiClient;
        _sequenceStorage = sequenceStorage;
        _scriptExecutor = scriptExecutor;
        // Loads SavedSequences from storage at construction, so it is populated from the start.
        RefreshSequences();
    }

    // Sequences

    public void RefreshSequences()
    {
        // Rebuilt from scratch, so the observable list mirrors storage, including removals and
        // reordering.
        _sequences.Clear();
        foreach (var seq in _sequenceStorage.Sequences)
        {
            _sequences.Add(seq);
        }
    }

    public ActionSequence? FindMatchingSequence(string url)
    {
        return _sequenceStorage.FindMatchingSequence(url);
    }

    public void SaveSequence(string name, string urlPattern, IEnumerable<ActionStep> steps)
    {
        // Materialized once, so the empty check, the stored steps and the logged count all come
        // from one enumeration; an empty list saves nothing and logs nothing.
        var stepsList = steps.ToList();
        if (stepsList.Count == 0) return;

        var sequence = new ActionSequence
        {
            Name = name,
            UrlPattern = urlPattern,
            Steps = stepsList
        };

        _sequenceStorage.AddSequence(sequence);
        RefreshSequences();
        Log("INFO", $"Saved sequence: {name} with {stepsList.Count} steps");
    }

    public void DeleteSequence(string id)
    {
        _sequenceStorage.DeleteSequence(id);
        RefreshSequences();
    }

    // Portal Queue

    public async Task<bool> LoadPortalsAsync()
    {
        var companies = await _apiClient.FetchCompanies(hasLinks: true, notArchived: true, notMetadataOnly: true);
        if (companies == null) return false;

        // Portals with no CareersLastBrowsedAt sort first as DateTime.MinValue, followed by the
        // least recently browsed; OrderBy is stable, so ties keep company and link order.
        var sorted = companies
            .Where(c => c.Links != null)
            .SelectMany(c =>
            {
                // Only careersPortal links become queue entries, so a company whose links are all
                // of other types adds nothing.
                var careersPortals = c.Links!.Where(l => l.Type == "careersPortal").ToList();
                var total = careersPortals.Count;
                // A 1-based counter per company: a company with 3 careers portals yields entries
                // 1, 2 and 3 of 3.
                var index = 1;
                return careersPortals.Select(link => new CompanyCareerPortal
                {
                    Company = c,
                    CareerLink = link,
                    PortalIndex = index++,
                    TotalPortals = total
                });
            })
            .OrderBy(cp => cp.CareersLastBrowsedAt ?? DateTime.MinValue);

        _portals.Clear();
        foreach (var portal in sorted)
        {
            _portals.Add(portal);
        }

        RaiseProgressChanged();
        return true;
    }

    public async Task<bool> MarkPortalBrowsedAsync(CompanyCareerPortal? portal)
    {
        if (portal == null) return false;

        // The API update is per company but the browsed set is per link, so marking one portal
        // stamps the company its sibling portals share while counting only this link.
        var success = await _apiClient.UpdateCareersLastBrowsedAt(portal.Company.Id);
        if (success)
        {
            _browsedPortalLinkIds.Add(portal.CareerLink.Id);
            portal.Company.CareersLastBrowsedAt = DateTime.UtcNow;
            RaiseProgressChanged();
        }
        return success;
    }

    public DiscoveryProgress GetProgress()
    {
        return new DiscoveryProgress
        {
            PortalsTotal = _portals.Count,
            PortalsBrowsed = _browsedPortalLinkIds.Count
        };
    }

    // Element Selection

    public async Task EnsureScriptsLoadedAsync()
    {
        // Runs the embedded selector script at most once per instance; with no executor the flag
        // stays false.
        if (_selection.ScriptsLoaded || _scriptExecutor == null) return;
        await _scriptExecutor.ExecuteEmbeddedScriptAsync("Talletix.elementSelector.js");
        _selection.ScriptsLoaded = true;
    }

    public async Task ClearSelectionAsync()
    {
        if (!_selection.ScriptsLoaded) return;

        await _scriptExecutor!.ExecuteScriptAsync("window.clearSelection()");
        _selection.SelectedXPaths.Clear();
        _selection.PreviewText = string.Empty;

        RaiseSelectionChanged();
    }

    public async Task RefreshSelectionAsync()
    {
        if (!_selection.ScriptsLoaded) return;

        var infoJson = await _scriptExecutor!.ExecuteScriptAsync("window.getSelectionInfo()");
        // The executor returns a JSON-encoded string, so it is decoded first, and a null decode
        // falls back to an empty object. This decode sits outside the try, so a failure here
        // propagates.
        var jsonString = JsonSerializer.Deserialize<string>(infoJson) ?? "{}";

        try
        {
            // Any failure in parsing, fetching the preview or converting it is swallowed; paths
            // assigned before the failure stay, and no SelectionChanged is raised.
            var info = Newtonsoft.Json.JsonConvert.DeserializeObject<SelectionInfo>(jsonString);
            if (info != null)
            {
                _selection.SelectedXPaths = info.Xpaths ?? new List<string>();
                var previewHtml = JsonSerializer.Deserialize<string>(
                    await _scriptExecutor.ExecuteScriptAsync("window.getPreviewText()")) ?? string.Empty;
                // The preview comes back as HTML and is converted to plain text through the API
                // before being stored.
                _selection.PreviewText = await _apiClient.ConvertHtmlToText(previewHtml);
                RaiseSelectionChanged();
            }
        }
        catch (Exception)
        {
        }
    }

    public void HandleSelectionMessage(List<string> xpaths, string previewText)
    {
        // Null arguments become empty values, so subscribers never see null here.
        _selection.SelectedXPaths = xpaths ?? new List<string>();
        _selection.PreviewText = previewText ?? string.Empty;
        RaiseSelectionChanged();
    }

    public void RemoveXPath(string xpath)
    {
        // Removes the first equal entry; SelectionChanged fires even when nothing was removed.
        _selection.SelectedXPaths.Remove(xpath);
        RaiseSelectionChanged();
    }

    // URL Pattern

    public string GenerateUrlPattern(string url)
    {
        try
        {
            var uri = new Uri(url);
            var path = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            return path.Length > 0
                ? $"{uri.Host}/{path[0]}/*"
                : $"{uri.Host}/*";
        }
        catch
        {
            return "*";
        }
    }

    private void Log(string level, string message)
    {
        ConsoleMessage?.Invoke(level, message);
    }

    private void RaiseProgressChanged()
    {
        ProgressChanged?.Invoke(GetProgress());
    }

    private void RaiseSelectionChanged()
    {
        SelectionChanged?.Invoke(_selection);
    }
}
