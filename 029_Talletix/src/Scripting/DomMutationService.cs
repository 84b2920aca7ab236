/*
 * Keeps one DomMutationStream per EventTrigger and starts the trigger's script whenever that
 * stream's strategy fires. ConfigureTriggers compares the new trigger list with the running
 * streams: it disposes streams whose trigger is gone and starts streams for new ones.
 * HandleMutation passes every incoming mutation to every stream, and each stream drops those not
 * matching its own selectors. The strategy callbacks resolve, preprocess and start the script
 * through ScriptTaskManager, handing the mutation data over as a trigger context. Until
 * ConfigureTriggers sets a workspace, and again after DisposeAll, mutations are ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Talletix.Scripting
{
    /// <summary>
    /// Configures DomMutationStream instances from workspace EventTriggers.
    /// Manages per-trigger stream lifecycle (start/stop on workspace reload).
    /// </summary>
    public class DomMutationService : IDomMutationRuntimeService, IDisposable
    {
        private readonly ScriptTaskManager _taskManager;
        private readonly IScriptContextFactory _contextFactory;
        private readonly Talletix.Services.IConsoleLogger _log;
        private readonly Talletix.Services.IFileSystem _fileSystem;
        /// <summary>
        /// Lookups use EventTrigger's own equality, so a trigger comparing equal to an existing key
        /// keeps its running stream.
        /// </summary>
        private readonly Dictionary<EventTrigger, DomMutationStream> _streams = new();
        /// <summary>
        /// Read at call time by RunTriggerScript; null makes both HandleMutation and script starts
        /// do nothing.
        /// </summary>
        private Talletix.Data.Workspace _workspace;

        public DomMutationService(
            ScriptTaskManager taskManager,
            IScriptContextFactory contextFactory,
            Talletix.Services.IConsoleLogger log,
            Talletix.Services.IFileSystem fileSystem)
        {
            _taskManager = taskManager;
            _contextFactory = contextFactory;
            _log = log;
            _fileSystem = fileSystem;
        }

        /// <summary>
        /// Configure streams from workspace EventTriggers.
        /// </summary>
        public void ConfigureTriggers(
            IReadOnlyList<EventTrigger> domMutationTriggers,
            Talletix.Data.Workspace workspace)
        {
            // Kept streams also pick up the new workspace, because scripts are resolved against
            // _workspace each time they run.
            _workspace = workspace;

            // Tear down streams for triggers that no longer exist
            var stale = _streams.Keys.Where(k => !domMutationTriggers.Contains(k)).ToList();
            // The stale keys were copied with ToList first, because removing from the dictionary
            // while enumerating its Keys would throw.
            foreach (var trigger in stale)
            {
                _streams[trigger].Dispose();
                _streams.Remove(trigger);
            }

            // Start new/changed streams
            foreach (var trigger in domMutationTriggers)
            {
                // A trigger that already has a stream is not restarted.
                if (!_streams.ContainsKey(trigger))
                {
                    var stream = new DomMutationStream(trigger);
                    _streams[trigger] = stream;
                    // Each stream's callbacks are bound to their own trigger, so they run that
                    // trigger's script.
                    var t = trigger;
                    stream.Start(
                        onExhaust: mutation => OnExhaustAsync(t, mutation),
                        onBuffer: mutations => OnBuffer(t, mutations),
                        onSample: mutation => OnSample(t, mutation));
                    _log.Log("INFO", $"[DomMutation] Stream started: " +
                             $"{trigger.Selector ?? string.Join(", ", trigger.Selectors ?? new List<string>())}" +
                             $" → {trigger.Script} (strategy: {trigger.Strategy ?? "exhaust"})");
                }
            }
        }

        /// <summary>
        /// Forward a MutationEvent from WebView2 message handler to all streams.
        /// </summary>
        public void HandleMutation(string tabId, MutationEvent mutation)
        {
            // Without this check HandleMutation would also forward when _workspace is null, and
            // every resulting run would fail to start.
            if (_streams.Count == 0 || _workspace == null) return;

            foreach (var stream in _streams.Values)
                stream.Push(mutation);
        }

        /// <summary>
        /// Dispose all streams and clear triggers.
        /// </summary>
        public void DisposeAll()
        {
            // Clearing _workspace afterwards makes any callback still in flight return without
            // starting a script.
            foreach (var stream in _streams.Values)
                stream.Dispose();
            _streams.Clear();
            _workspace = null;
        }

        public void Dispose() => DisposeAll();

        // ——— Strategy handlers ———

        private async Task OnExhaustAsync(EventTrigger trigger, MutationEvent mutation)
        {
            // Start a task — exhaust strategy (DomMutationStream gates on busy flag)
            var taskId = RunTriggerScript(trigger, BuildSingleMutationContext(mutation));
            // Returning at once lets the stream reset its busy flag, so the next mutation can try
            // again.
            if (taskId == null) return;

            // Continuations run asynchronously, so completing from the TaskStatusChanged handler
            // does not run this method's remainder inline on the event raiser's thread.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler<ScriptTask> handler = (sender, task) =>
            {
                if (task.Id == taskId && task.Status != ScriptTaskStatus.Running)
                    tcs.TrySetResult(true);
            };
            // Subscribing before the status check closes the gap: a task finishing before the
            // subscription is caught by the check, and one finishing after it by the handler.
            _taskManager.TaskStatusChanged += handler;
            try
            {
                // Check if the task was already completed before we could subscribe
                var existing = _taskManager.GetTasks().FirstOrDefault(t => t.Id == taskId);
                // If the task is not found, the method falls through and waits for an event or the
                // timeout.
                if (existing != null && existing.Status != ScriptTaskStatus.Running)
                    return;

                // Wait up to 5 minutes — exhaust runs one task at a time per trigger
                using (var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5)))
                {
                    // When the timeout cancels tcs, the await throws TaskCanceledException, which
                    // is logged, so the returned task still completes normally and the stream's
                    // busy flag resets.
                    cts.Token.Register(() => tcs.TrySetCanceled());
                    await tcs.Task.ConfigureAwait(false);
                }
            }
            catch (TaskCanceledException)
            {
                _log.Log("WARN", $"[DomMutation] Exhaust timeout waiting for {Path.GetFileName(trigger.Script)}");
            }
            finally
            {
                // Always unsubscribing keeps handlers from piling up on the task manager.
                _taskManager.TaskStatusChanged -= handler;
            }
        }

        /// <summary>
        /// The script is started without waiting, so later buffer windows can start scripts while
        /// earlier ones are still running.
        /// </summary>
        private void OnBuffer(EventTrigger trigger, IList<MutationEvent> mutations)
        {
            var context = BuildBufferMutationContext(trigger, mutations);
            RunTriggerScript(trigger, context);
        }

        private void OnSample(EventTrigger trigger, MutationEvent mutation)
        {
            var context = BuildSingleMutationContext(mutation);
            RunTriggerScript(trigger, context);
        }

        /// <summary>
        /// Returns the started task's id, or null when there is no workspace, the path does not
        /// resolve, or preprocessing or starting throws.
        /// </summary>
        private string RunTriggerScript(EventTrigger trigger, Dictionary<string, object> triggerContext)
        {
            if (_workspace == null) return null;

            var scriptName = Path.GetFileName(trigger.Script);
            var scriptFile = _workspace.ResolveScriptPath(trigger.Script, trigger.BasePath);
            if (scriptFile == null)
            {
                // This path is built only for the error message, from BasePath or else the
                // workspace root plus Script, made absolute.
                var expectedPath = Path.GetFullPath(Path.Combine(trigger.BasePath ?? _workspace.RootPath, trigger.Script));
                _log.Log("ERROR", $"[DomMutation] Script not found: '{trigger.Script}'. Tried: {expectedPath}");
                return null;
            }

            try
            {
                var scriptFileRef = new Talletix.Data.ScriptFile(scriptFile, false, _fileSystem);
                var preprocessor = new ScriptPreprocessor(_fileSystem);
                // Preprocessing runs on every firing; no result is cached here.
                var preprocessed = preprocessor.Process(scriptFileRef, _workspace);
                // Each run gets a fresh context, carrying only this firing's trigger data.
                var context = _contextFactory.Create();
                context.TriggerContext = triggerContext;

                var taskId = _taskManager.StartAsync(
                    scriptName, preprocessed.CombinedSource, context,
                    preprocessed.TimeoutMs, ScriptTaskOrigin.Event,
                    preprocessed.RequiresContext, workingDirectory: scriptFile);

                _log.Log("INFO", $"[DomMutation] Started {scriptName} (task {taskId})");
                return taskId;
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so the stream's callback never throws.
                _log.Log("ERROR", $"[DomMutation] Failed to start {scriptName}: {ex.Message}");
                return null;
            }
        }

        private static Dictionary<string, object> BuildSingleMutationContext(MutationEvent m) =>
            new()
            {
                ["event"] = "dom-mutation",
                ["selector"] = m.Selector,
                ["tabId"] = m.TabId,
                ["timestamp"] = m.Timestamp,
                ["oldValue"] = m.OldValue,
                ["newValue"] = m.NewValue,
                ["attribute"] = m.Attribute,
                ["mutationType"] = m.MutationType,
                ["elementId"] = m.ElementId,
                ["elementClass"] = m.ElementClass,
            };

        /// <summary>
        /// mutations.Last() needs a non-empty list, and the buffer pipeline passes on only
        /// non-empty buffers. With three mutations, changes has three entries in arrival order,
        /// while tabId and timestamp come from the third.
        /// </summary>
        private static Dictionary<string, object> BuildBufferMutationContext(
            EventTrigger trigger, IList<MutationEvent> mutations)
        {
            // The top-level selector is the trigger's selector label, not a per-mutation value;
            // each change keeps its own matched selector.
            var context = new Dictionary<string, object>
            {
                ["event"] = "dom-mutation",
                ["selector"] = trigger.Selector ?? string.Join(", ", trigger.Selectors ?? new List<string>()),
                ["tabId"] = mutations.Last().TabId,
                ["timestamp"] = mutations.Last().Timestamp,
                ["changes"] = mutations.Select(m => new Dictionary<string, object>
                {
                    ["oldValue"] = m.OldValue,
                    ["newValue"] = m.NewValue,
                    ["attribute"] = m.Attribute,
                    ["mutationType"] = m.MutationType,
                    ["elementId"] = m.ElementId,
                    ["elementClass"] = m.ElementClass,
                    ["selector"] = m.Selector,
                    ["tabId"] = m.TabId,
                    ["timestamp"] = m.Timestamp,
                }).ToList(),
            };
            return context;
        }
    }
}
