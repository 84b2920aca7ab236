/*
 * Runs workspace scripts automatically on browser events, reading trigger definitions from
 * events.json at two tiers: global from the workspace root, and workflow from a workflow folder.
 * Loading validates dom-mutation entries, precompiles url-match globs into regexes, and starts a
 * poll timer for each external-queue trigger that has a source. The Handle methods pick matching
 * triggers from both tiers, global first, and TryRunTrigger preprocesses each script and hands it
 * to the task manager with a trigger context. Nothing runs until LoadGlobalConfig sets the
 * workspace, and UnloadAll clears it again.
 */
namespace Talletix.Scripting;

using System.Text.Json;
using System.Text.RegularExpressions;

using Talletix.Data;
using Talletix.Services;
using Talletix.Scripting.Contracts;


/// <summary>
/// Watches for browser events and auto-triggers scripts based on events.json config.
/// Supports url-match, external-queue, and dom-mutation triggers.
/// </summary>
public class ScriptEventDispatcher : IScriptEventDispatcher
{
    /// <summary>
    /// Starts script tasks and is queried for running ones, so a script whose file name is already
    /// running is not started again.
    /// </summary>
    private readonly ScriptTaskManager _taskManager;
    private readonly IScriptContextFactory _contextFactory;
    private readonly IConsoleLogger _log;
    private readonly IFileSystem _fileSystem;
    private readonly ScriptLanguageEngineRegistry _engineRegistry;
    /// <summary>
    /// Set by LoadGlobalConfig and cleared by UnloadAll; while it is null, every Handle method,
    /// trigger run and poll tick returns without doing anything.
    /// </summary>
    private Workspace? _workspace;

    // Cache compiled url-match regexes separately for global and workflow triggers
    private readonly List<(EventTrigger Trigger, Regex Regex)> _globalUrlMatchers = [];
    /// <summary>
    /// Each entry pairs a url-match trigger with its compiled regex; a url-match trigger with an
    /// empty pattern gets no entry and so never fires on navigation.
    /// </summary>
    private readonly List<(EventTrigger Trigger, Regex Regex)> _workflowUrlMatchers = [];

    // Track polling timers so we can stop them on shutdown
    private readonly List<Timer> _globalPollTimers = [];
    /// <summary>
    /// Poll timers are kept per tier, so a workflow switch disposes only the workflow timers.
    /// </summary>
    private readonly List<Timer> _workflowPollTimers = [];

    // Separate trigger lists — global is long-lived, workflow is swapped on switch
    private List<EventTrigger> _globalTriggers = [];
    /// <summary>
    /// Both lists are cleared in place and never reassigned, so the read-only views returned by
    /// GlobalTriggers and WorkflowTriggers reflect later loads.
    /// </summary>
    private List<EventTrigger> _workflowTriggers = [];

    public int TriggerCount => _globalTriggers.Count + _workflowTriggers.Count;
    /// <summary>
    /// Builds a new list on every read, global triggers first, so it is a snapshot, unlike the live
    /// views below.
    /// </summary>
    public IReadOnlyList<EventTrigger> Triggers => _globalTriggers.Concat(_workflowTriggers).ToList();
    public IReadOnlyList<EventTrigger> GlobalTriggers => _globalTriggers.AsReadOnly();
    public IReadOnlyList<EventTrigger> WorkflowTriggers => _workflowTriggers.AsReadOnly();
    /// <summary>
    /// Raised with the combined count after each load and each workflow unload, and with 0 from
    /// UnloadAll.
    /// </summary>
    public event Action<int>? TriggerCountChanged;

    /// <summary>
    /// The engine registry is optional; the default registry is created when none is passed.
    /// </summary>
    public ScriptEventDispatcher(ScriptTaskManager taskManager, IScriptContextFactory contextFactory, IConsoleLogger log, IFileSystem fileSystem, ScriptLanguageEngineRegistry? engineRegistry = null)
    {
        _taskManager = taskManager;
        _contextFactory = contextFactory;
        _log = log;
        _fileSystem = fileSystem;
        _engineRegistry = engineRegistry ?? ScriptLanguageEngineRegistry.CreateDefault();
    }

    // ── Public API ──────────────────────────────────────────────────────────

    /// <summary>
    /// Load global workspace events.json triggers. Called once at app init.
    /// </summary>
    public void LoadGlobalConfig(Workspace workspace)
    {
        // Clearing the global tier first makes a repeated call replace its triggers rather than
        // append to them, and disposes the old global poll timers; workflow triggers are left
        // untouched.
        UnloadGlobal();
        _workspace = workspace;

        // Triggers from this file get RootPath as the base for resolving relative script paths.
        var eventsPath = workspace.GetAbsolutePath("events.json");
        LoadTriggersFromFile(eventsPath, workspace.RootPath, "global", _globalTriggers, _globalUrlMatchers, _globalPollTimers);

        TriggerCountChanged?.Invoke(TriggerCount);
    }

    /// <summary>
    /// Load workflow-level events.json triggers from a specific workflow path.
    /// Called when a workflow is opened or the active workflow changes.
    /// </summary>
    public void LoadWorkflowConfig(string workflowPath)
    {
        // UnloadWorkflow raises TriggerCountChanged itself, so subscribers see the count without
        // workflow triggers before the second raise below.
        UnloadWorkflow();

        // Relative scripts named in this file resolve against the workflow folder, not the
        // workspace root.
        var eventsPath = Path.Combine(workflowPath, "events.json");
        LoadTriggersFromFile(eventsPath, workflowPath, "workflow", _workflowTriggers, _workflowUrlMatchers, _workflowPollTimers);

        TriggerCountChanged?.Invoke(TriggerCount);
    }

    /// <summary>
    /// Clear only workflow-level triggers (keeps global). Called on workflow switch.
    /// </summary>
    public void UnloadWorkflow()
    {
        // Disposing the timers stops further workflow polls, but a tick already running in its own
        // task is not cancelled.
        foreach (var timer in _workflowPollTimers)
            timer.Dispose();
        _workflowPollTimers.Clear();
        _workflowTriggers.Clear();
        _workflowUrlMatchers.Clear();
        TriggerCountChanged?.Invoke(TriggerCount);
    }

    /// <summary>
    /// Clear all triggers (global + workflow) and stop all poll timers.
    /// </summary>
    public void UnloadAll()
    {
        // Repeats UnloadWorkflow's steps inline instead of calling it, so TriggerCountChanged
        // fires only once, with 0.
        UnloadGlobal();
        foreach (var timer in _workflowPollTimers)
            timer.Dispose();
        _workflowPollTimers.Clear();
        _workflowTriggers.Clear();
        _workflowUrlMatchers.Clear();
        // With no workspace, the handlers return at once, and any poll tick still in flight
        // returns at its next workspace check.
        _workspace = null;
        TriggerCountChanged?.Invoke(0);
    }

    /// <summary>
    /// Run url-match and page-loaded triggers for a just-finished page navigation.
    /// </summary>
    public void HandleNavigationCompleted(string url, string tabId)
    {
        // Example: a URL matched by one global and one workflow pattern starts both scripts,
        // global first, and then every page-loaded trigger runs as well.
        if (TriggerCount == 0 || _workspace == null) return;

        foreach (var (trigger, regex) in _globalUrlMatchers.Concat(_workflowUrlMatchers))
        {
            if (regex.IsMatch(url))
            {
                _log.Log("INFO", $"[Events] url-match hit: {url} → {trigger.Script}");
                // The URL is passed so the script's trigger context carries the address that
                // matched.
                TryRunTrigger(trigger, tabId, url: url);
            }
        }

        // page-loaded triggers run on every completed navigation, whatever the URL or pattern.
        foreach (var trigger in _globalTriggers.Concat(_workflowTriggers).Where(t => t.Event == "page-loaded"))
            TryRunTrigger(trigger, tabId, url: url);
    }

    /// <summary>
    /// Starts every tab-created trigger of both tiers for the new tab; event names are compared
    /// case-sensitively.
    /// </summary>
    public void HandleTabCreated(string tabId)
    {
        if (TriggerCount == 0 || _workspace == null) return;

        foreach (var trigger in _globalTriggers.Concat(_workflowTriggers).Where(t => t.Event == "tab-created"))
            TryRunTrigger(trigger, tabId);
    }

    /// <summary>
    /// Works like HandleTabCreated for tab-closed triggers, and the closed tab's id still goes into
    /// the context.
    /// </summary>
    public void HandleTabClosed(string tabId)
    {
        if (TriggerCount == 0 || _workspace == null) return;

        foreach (var trigger in _globalTriggers.Concat(_workflowTriggers).Where(t => t.Event == "tab-closed"))
            TryRunTrigger(trigger, tabId);
    }

    public void HandleTabActivated(string tabId)
    {
        // Unlike the other tab handlers, this one also ignores a null tab id.
        if (TriggerCount == 0 || _workspace == null || tabId == null) return;

        foreach (var trigger in _globalTriggers.Concat(_workflowTriggers).Where(t => t.Event == "tab-activated"))
            TryRunTrigger(trigger, tabId);
    }

    /// <summary>
    /// This class never starts dom-mutation scripts itself; it only returns them. A null url
    /// returns every dom-mutation trigger; otherwise only those with an empty pattern or a glob
    /// that matches the whole url are returned.
    /// </summary>
    public IReadOnlyList<EventTrigger> GetDomMutationTriggers(string? url = null)
    {
        // Unlike the Handle methods, this needs neither a workspace nor any loaded count.
        var query = _globalTriggers.Concat(_workflowTriggers)
            .Where(t => t.Event == "dom-mutation");

        if (url != null)
        {
            // Patterns are compiled anew on each call rather than taken from the url-match cache.
            query = query.Where(t =>
                string.IsNullOrEmpty(t.Pattern) || GlobToRegex(t.Pattern).IsMatch(url));
        }

        return query.ToList();
    }

    // ── Config Loading (parameterized for global vs workflow) ────────────

    private void LoadTriggersFromFile(string eventsPath, string basePath, string tier,
        List<EventTrigger> triggers, List<(EventTrigger, Regex)> urlMatchers, List<Timer> pollTimers)
    {
        // Adds the file's valid triggers to the tier lists passed in, which callers clear
        // beforehand. A missing file or an empty trigger list is logged as INFO, and a parse error
        // as ERROR; in each case the tier stays empty.
        if (!_fileSystem.FileExists(eventsPath))
        {
            _log.Log("INFO", $"[Events] No events.json found ({tier})");
            return;
        }

        try
        {
            var json = _fileSystem.ReadAllText(eventsPath);
            // A null result and a null Triggers list are both treated as having no triggers below.
            var config = JsonSerializer.Deserialize<EventsConfig>(json);

            if (config?.Triggers == null || config.Triggers.Count == 0)
            {
                _log.Log("INFO", $"[Events] events.json loaded but contains no triggers ({tier})");
                return;
            }

            // Set BasePath on each trigger before validation.
            foreach (var trigger in config.Triggers)
                trigger.BasePath = basePath;

            // Validate parsed triggers — reject any with missing required fields
            var validatedTriggers = new List<EventTrigger>();
            // Only dom-mutation entries are checked; every other event type, including
            // unrecognised names, is accepted as it is.
            foreach (var trigger in config.Triggers)
            {
                if (trigger.Event == "dom-mutation")
                {
                    // A selector or a selectors list must be present, and an empty selectors list
                    // counts as absent.
                    if (string.IsNullOrEmpty(trigger.Selector) && (trigger.Selectors == null || trigger.Selectors.Count == 0))
                    {
                        _log.Log("WARN", $"[Events] dom-mutation trigger requires 'selector' or 'selectors', skipping ({tier}): {trigger.Script}");
                        continue;
                    }
                    // strategy may be omitted; if it is given, it must be exactly exhaust, buffer
                    // or sample, compared case-sensitively.
                    if (trigger.Strategy != null && trigger.Strategy != "exhaust" && trigger.Strategy != "buffer" && trigger.Strategy != "sample")
                    {
                        _log.Log("WARN", $"[Events] dom-mutation trigger has invalid strategy '{trigger.Strategy}', must be exhaust/buffer/sample, skipping ({tier}): {trigger.Script}");
                        continue;
                    }
                    // Example: strategy buffer with bufferWindow 0 or below is skipped, while
                    // exhaust, or no strategy at all, needs no window.
                    if ((trigger.Strategy == "buffer" || trigger.Strategy == "sample") && trigger.BufferWindow <= 0)
                    {
                        _log.Log("WARN", $"[Events] dom-mutation trigger with strategy '{trigger.Strategy}' requires bufferWindow > 0, skipping ({tier}): {trigger.Script}");
                        continue;
                    }
                }
                validatedTriggers.Add(trigger);
            }

            // Triggers are added before the url-match and external-queue passes, so an
            // external-queue trigger that gets no timer below still counts toward TriggerCount.
            triggers.AddRange(validatedTriggers);

            // Pre-compile url-match patterns
            foreach (var trigger in validatedTriggers.Where(t => t.Event == "url-match" && !string.IsNullOrEmpty(t.Pattern)))
            {
                // Compiled once here, so navigation handling only has to call IsMatch.
                var regex = GlobToRegex(trigger.Pattern!);
                urlMatchers.Add((trigger, regex));
            }

            // Start polling timers for external-queue triggers
            foreach (var trigger in validatedTriggers.Where(t => t.Event == "external-queue"))
            {
                // With no source there is nothing to poll, so no timer starts, but the trigger
                // stays loaded.
                if (string.IsNullOrEmpty(trigger.Source))
                {
                    _log.Log("WARN", $"[Events] external-queue trigger has no source script ({tier}), skipping");
                    continue;
                }
                var timer = StartPollTimer(trigger);
                pollTimers.Add(timer);
            }

            // Counts only dom-mutation rejections. Example: five triggers, one of them a
            // dom-mutation with no selector, logs "Loaded 4 trigger(s)" with "(1 skipped)".
            var skipped = config.Triggers.Count - validatedTriggers.Count;
            var skippedStr = skipped > 0 ? $" ({skipped} skipped)" : "";
            _log.Log("INFO", $"[Events] Loaded {validatedTriggers.Count} trigger(s) from events.json ({tier}){skippedStr}");
            foreach (var t in validatedTriggers)
            {
                // For dom-mutation, a single selector is shown in preference to the selectors
                // list.
                var detail = t.Event == "url-match" ? $" (pattern: {t.Pattern})"
                           : t.Event == "external-queue" ? $" (source: {t.Source}, interval: {t.Interval}s)"
                           : t.Event == "dom-mutation" ? $" (selector: {t.Selector ?? string.Join(", ", t.Selectors ?? new List<string>())})"
                           : "";
                _log.Log("INFO", $"[Events]   {t.Event}{detail} → {t.Script}");
            }
        }
        catch (Exception ex)
        {
            // A malformed file is logged here rather than thrown to LoadGlobalConfig or
            // LoadWorkflowConfig.
            _log.Log("ERROR", $"[Events] Failed to parse events.json ({tier}): {ex.Message}");
        }
    }

    // ── Trigger Execution ──────────────────────────────────────────────────

    private void TryRunTrigger(EventTrigger trigger, string? tabId, string? preamble = null, string? url = null)
    {
        // Resolves, preprocesses and starts one trigger's script as an event-origin task; failures
        // while preprocessing or starting are logged, not thrown.
        if (_workspace == null) return;

        // The task name is only the file name, so the running check below also matches scripts in
        // other folders that share that name.
        var scriptName = Path.GetFileName(trigger.Script);

        // Skip if this exact script is already running
        if (_taskManager.GetTasks().Any(t => t.Status == ScriptTaskStatus.Running && t.Name == scriptName))
        {
            _log.Log("WARN", $"[Events] Skipped {scriptName} — already running");
            return;
        }

        // Resolve script path: relative paths resolve relative to the directory containing events.json.
        var resolvedPath = _workspace.ResolveScriptPath(trigger.Script, trigger.BasePath);
        if (resolvedPath == null)
        {
            // Used only for the error message: it shows where a plain relative path would point,
            // from BasePath or, when that is null, the workspace root.
            var fallback = Path.GetFullPath(Path.Combine(trigger.BasePath ?? _workspace.RootPath, trigger.Script));
            _log.Log("ERROR", $"[Events] Script not found: '{trigger.Script}'. Tried: {fallback}");
            return;
        }

        try
        {
            var scriptFile = new ScriptFile(resolvedPath, false, _fileSystem);
            var preprocessor = new ScriptPreprocessor(_fileSystem);
            var preprocessed = preprocessor.Process(scriptFile, _workspace);

            var combinedSource = preprocessed.CombinedSource;
            // The preamble goes first, on its own line, so the script can read what it defines;
            // external-queue polls use this for _sourceData.
            if (preamble != null)
                combinedSource = preamble + "\n" + combinedSource;

            var context = _contextFactory.Create();
            // pattern and url may be null, and tabId is null for external-queue runs; the
            // timestamp is UTC in round-trip ("o") format.
            context.TriggerContext = new Dictionary<string, object?>
            {
                ["event"] = trigger.Event,
                ["pattern"] = trigger.Pattern,
                ["tabId"] = tabId,
                ["url"] = url,
                ["timestamp"] = DateTime.UtcNow.ToString("o")
            };
            // Timeout, context requirement and source path come from the preprocessed script, and
            // origin Event marks the task as trigger-started.
            var taskId = _taskManager.StartAsync(scriptName, combinedSource, context,
                timeoutMs: preprocessed.TimeoutMs, origin: ScriptTaskOrigin.Event,
                requiresContext: preprocessed.RequiresContext, sourceFilePath: resolvedPath);
            // Stamp origin metadata on the task for UI display
            var task = _taskManager.GetTask(taskId);
            // Event and pattern are stamped after the start call, and only when the task can still
            // be found by its id.
            if (task != null)
            {
                task.TriggerEvent = trigger.Event;
                task.TriggerPattern = trigger.Pattern;
            }
            _log.Log("INFO", $"[Events] Started {scriptName} (task {taskId})");
        }
        catch (Exception ex)
        {
            _log.Log("ERROR", $"[Events] Failed to start {scriptName}: {ex.Message}");
        }
    }

    // ── Unload (parameterized) ────────────────────────────────────────────

    private void UnloadGlobal()
    {
        // Clears the global tier without raising TriggerCountChanged; its callers raise the event
        // themselves.
        foreach (var timer in _globalPollTimers)
            timer.Dispose();
        _globalPollTimers.Clear();
        _globalTriggers.Clear();
        _globalUrlMatchers.Clear();
    }

    // Keep legacy aliases for compatibility
    public void LoadConfig(Workspace workspace) => LoadGlobalConfig(workspace);
    public void Unload() => UnloadAll();

    // ── External Queue Polling ─────────────────────────────────────────────

    private Timer StartPollTimer(EventTrigger trigger)
    {
        // Clamp interval to minimum 5 seconds to avoid hammering external services.
        var intervalMs = Math.Max(trigger.Interval, 5) * 1000;

        // Example: Interval 2 gives 5000 ms and Interval 30 gives 30000 ms; the first poll fires
        // one interval after loading, not immediately.
        var timer = new Timer(_ =>
        {
            // The callback only queues the async poll and returns, so the timer does not wait for
            // it, and a poll slower than the interval can overlap the next one.
            _ = Task.Run(async () =>
            {
                try
                {
                    if (_workspace == null) return;

                    var data = await RunSourceScriptAsync(trigger);
                    // A null result, from a missing, failing or valueless source script, means
                    // there is nothing to process, so the target script is not started.
                    if (data == null) return;

                    var json = JsonSerializer.Serialize(data);
                    // The source's value reaches the target script as a JSON literal assigned to
                    // _sourceData.
                    var preamble = $"var _sourceData = {json};";

                    _log.Log("INFO", $"[Events] external-queue poll hit: {trigger.Source} → {trigger.Script}");
                    // No tab is involved, so tabId is null; TryRunTrigger's running check still
                    // applies, so a poll hit is dropped while an earlier run of the same script is
                    // still going.
                    TryRunTrigger(trigger, null, preamble);
                }
                catch (Exception ex)
                {
                    _log.Log("ERROR", $"[Events] Poll timer error ({trigger.Source}): {ex.Message}");
                }
            });
        }, null, intervalMs, intervalMs);

        return timer;
    }

    /// <summary>
    /// Runs the trigger's source script once and returns its first returned value, or null when the
    /// script is missing, fails, is cancelled or returns nothing.
    /// </summary>
    private async Task<object?> RunSourceScriptAsync(EventTrigger trigger)
    {
        if (_workspace == null || string.IsNullOrEmpty(trigger.Source))
            return null;

        var resolvedSourcePath = _workspace.ResolveScriptPath(trigger.Source, trigger.BasePath);
        if (resolvedSourcePath == null)
        {
            _log.Log("ERROR", $"[Events] Source script not found: {trigger.Source}");
            return null;
        }

        // Preprocessing happens outside the try, so its exceptions reach the poll callback's catch
        // and are logged there.
        var scriptFile = new ScriptFile(resolvedSourcePath, false, _fileSystem);
        var preprocessor = new ScriptPreprocessor(_fileSystem);
        var preprocessed = preprocessor.Process(scriptFile, _workspace);

        // The token source is never cancelled in this method and is disposed in finally.
        var cts = new CancellationTokenSource();
            IScriptEngine? engine = null;

            try
            {
                var context = _contextFactory.Create();
                // The engine's language is detected from the source file's path, and the engine is
                // created with a 30-second timeout.
                var scriptLanguage = _engineRegistry.DetectLanguage(resolvedSourcePath);
                engine = _engineRegistry.Create(scriptLanguage, context, TimeSpan.FromSeconds(30), cts.Token);
                // Only a ClearScript engine is given the script's path.
                if (engine is ClearScriptEngine clearEngine)
                {
                    clearEngine.SetScriptPath(resolvedSourcePath);
                }

                var result = await Task.Run(async () => await engine.ExecuteAsync(preprocessed.CombinedSource));

                if (!result.Success)
                {
                    _log.Log("ERROR", $"[Events] Source script error ({trigger.Source}): {result.Error}");
                    return null;
                }

                // Return first return value from RETURN command
                return result.ReturnValues.FirstOrDefault();
            }
            catch (OperationCanceledException)
            {
                // Cancellation comes back as null without a log entry, unlike the other
                // exceptions.
                return null;
            }
            catch (Exception ex)
            {
                _log.Log("ERROR", $"[Events] Source script exception ({trigger.Source}): {ex.Message}");

            return null;
        }
            finally
            {
                // Runs on every exit path, including the null returns after a failed run.
                engine?.Dispose();
                cts.Dispose();
            }
        }

    // ── Glob Matching ──────────────────────────────────────────────────────

    /// <summary>
    /// Convert a glob pattern (with * and ? wildcards) to a compiled Regex.
    /// Matching is case-insensitive.
    /// </summary>
    private static Regex GlobToRegex(string pattern)
    {
        var escaped = Regex.Escape(pattern);
        // Restore glob wildcards after escaping
        escaped = escaped.Replace(@"\*\*", ".*");   // ** → match everything
        escaped = escaped.Replace(@"\*", "[^/]*");   // * → match within a segment
        // ? matches any single character, including /.
        escaped = escaped.Replace(@"\?", ".");        // ? → match one char
        // Anchored at both ends, so the pattern has to cover the whole string, not just part of
        // it.
        return new Regex($"^{escaped}$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    }

    // ── Schema ────────────────────────────────────────────────────────────

    /// <summary>
    /// Copy the events.json schema to the output directory.
    /// </summary>
    public static string CopySchemaTo(string outputDirectory)
    {
        // Reads the schema from a Scripting folder beside the application binaries and overwrites
        // any existing copy; File.Copy throws if the source is missing. Returns the destination
        // path.
        var source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Scripting", "events.schema.json");
        var dest = Path.Combine(outputDirectory, "events.schema.json");
        File.Copy(source, dest, overwrite: true);
        return dest;
    }
}
