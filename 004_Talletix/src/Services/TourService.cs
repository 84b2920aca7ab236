/*
 * Keeps a registry of guided tours keyed by string ID and records in app settings which ones the
 * user has completed. The constructor registers the built-in tours. Each tour is stored as a
 * factory, so GetTour and GetAllTours build fresh definitions on every call. Completion is a
 * boolean setting per tour ID, which ResetAll deletes.
 */
using System.Collections.Generic;
using System.Linq;
using Talletix.Data;
using Talletix.Models;
using Talletix.Tours;

namespace Talletix.Services;

/// <summary>
/// Manages interactive tours.  Tours are C# objects created via a TourFactory delegate
/// (no file loading).  This service handles registration, persistence of completion,
/// and querying.
/// </summary>
public class TourService
{
    private readonly AppSettingsRepository _appSettings;
    private readonly Dictionary<string, Func<TourDefinition>> _tourFactories = new();

    public TourService(AppSettingsRepository appSettings)
    {
        _appSettings = appSettings;
        Register("app-overview", AppOverviewTour.Create);
        Register("your-first-script", YourFirstScriptTour.Create);
        Register("your-first-workspace", YourFirstWorkspaceTour.Create);
        Register("security-safety", SecuritySafetyTour.Create);
        Register("setting-up-ai", SettingUpAiTour.Create);
        Register("mcp-for-claude-code", McpForClaudeCodeTour.Create);
        Register("data-pipeline", DataPipelineTour.Create);
        Register("queue-workers", QueueWorkersTour.Create);
        Register("workflows", WorkflowsTour.Create);
    }

    public void Register(string id, Func<TourDefinition> factory)
    {
        // Registering an existing ID replaces its factory.
        _tourFactories[id] = factory;
    }

    public TourDefinition? GetTour(string id)
    {
        // An unknown ID yields null without invoking any factory.
        return _tourFactories.TryGetValue(id, out var factory) ? factory() : null;
    }

    public List<TourDefinition> GetAllTours() =>
        _tourFactories.Select(kvp => kvp.Value()).ToList();

    public bool IsCompleted(string tourId)
    {
        return _appSettings.Get<bool>($"Tour_{tourId}_Completed");
    }

    public void MarkCompleted(string tourId)
    {
        _appSettings.Set($"Tour_{tourId}_Completed", true);
    }

    public void ResetAll()
    {
        // Only IDs that are currently registered are cleared; flags stored under any other ID
        // remain.
        foreach (var tourId in _tourFactories.Keys)
        {
            _appSettings.Delete($"Tour_{tourId}_Completed");
        }
    }
}
