using System.Text.Json;
using Talletix.Data;
using Talletix.Models;
using Talletix.Scripting;

namespace Talletix.Services;

/// <summary>
/// External IQueueSource that delegates dequeue/commit/abort/list/count to consumer-defined
/// JavaScript scripts stored on disk (relative to the workspace). Each invocation executes the
/// resolved script via the workspace's <see cref="ScriptContextFactory"/>; the return value of
/// the last expression is used as the result.
///
/// <para>
/// Scripts have full host access since they go through the standard
/// <see cref="ScriptContextFactory"/>. Argument values can be passed via a
/// global <c>args</c> variable inside the script.
/// </para>
/// </summary>
public class ExternalQueueSource : IQueueSource
{
    private readonly ScriptContextFactory _contextFactory;
    private readonly Workspace _workspace;
    private readonly QueueSourceConfig _config;
    private readonly string _basePath;
    private readonly IConsoleLogger _log;
    private readonly ScriptLanguageEngineRegistry _engineRegistry;
    /// <summary>
    /// Feeds synthetic entry IDs for dequeued items; the value increases for the lifetime of this
    /// instance.
    /// </summary>
    private long _dequeueCounter = 0;

    public ExternalQueueSource(ScriptContextFactory contextFactory, ScriptLanguageEngineRegistry engineRegistry, Workspace workspace,
        QueueSourceConfig config, string basePath, IConsoleLogger log)
    {
        _contextFactory = contextFactory;
        _engineRegistry = engineRegistry;
        _workspace = workspace;
        _config = config;
        _basePath = basePath;
        _log = log;
    }

    // -------------------------------------------------------------------------
    // IQueueSource implementation
    // -------------------------------------------------------------------------

    /// <summary>
    /// Executes the configured list script and maps each returned object to a <see cref="QueueItemRow"/>.
    /// The script result must be a JS array of plain objects.
    /// </summary>
    public async Task<List<QueueItemRow>> ListAsync()
    {
        // With no list script configured the source reports an empty list rather than an error.
        if (string.IsNullOrEmpty(_config.List))
            return new List<QueueItemRow>();

        var raw = await RunSourceScriptAsync(_config.List);
        if (raw is not List<object> list)
        {
            _log.Log("warn", $"[ExternalQueue] List script returned unexpected type: {raw?.GetType().Name ?? "null"}");
            return new List<QueueItemRow>();
        }

        var rows = new List<QueueItemRow>();
        for (int i = 0; i < list.Count; i++)
        {
            // Entry IDs for listed items are their array positions, so they are not stable across
            // calls.
            var row = ParseItemRow(list[i], i.ToString());
            if (row is not null) rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Executes the configured count script and returns the numeric result.
    /// </summary>
    public async Task<int> CountAsync()
    {
        if (string.IsNullOrEmpty(_config.Count))
            return 0;

        var raw = await RunSourceScriptAsync(_config.Count);
        // Scripts may return numbers as double; fractions are truncated, and any other type counts
        // as zero.
        return raw switch
        {
            double d => (int)d,
            int i => i,
            long l => (int)l,
            _ => 0
        };
    }

    /// <summary>
    /// Executes the configured dequeue script and maps the result to a
    /// <see cref="QueueItemRow"/> with a synthetic sequential entry ID and a handle.
    /// The script must return an object shaped as { item, handle }.
    /// Returns null when the queue is empty.
    /// </summary>
    public async Task<QueueItemRow?> DequeueAsync()
    {
        if (string.IsNullOrEmpty(_config.Dequeue))
        {
            _log.Log("warn", "[ExternalQueue] No dequeue script configured.");
            return null;
        }

        var raw = await RunSourceScriptAsync(_config.Dequeue);
        // A null result means an empty queue, but script errors also arrive here as null.
        if (raw is null)
            return null;

        // Expected shape: { item: {...}, handle: "..." }
        if (raw is Dictionary<string, object> envelope)
        {
            // Incremented only for well-formed envelopes, though a bad item inside one still
            // consumes an ID.
            var entryId = Interlocked.Increment(ref _dequeueCounter).ToString();

            var itemObj = envelope.GetValueOrDefault("item");
            var handle = envelope.GetValueOrDefault("handle");

            var itemRow = ParseItemRow(itemObj, entryId);
            if (itemRow is not null)
            {
                // Keeps the opaque handle so commit and abort can pass it back to their scripts.
                itemRow.Handle = handle;
                return itemRow;
            }
        }

        _log.Log("warn", $"[ExternalQueue] Dequeue script returned unexpected shape: {raw?.GetType().Name ?? "null"}");
        return null;
    }

    /// <summary>
    /// Executes the commit script with the item's handle, signalling successful processing.
    /// </summary>
    public async Task CommitAsync(QueueItemRow item)
    {
        if (string.IsNullOrEmpty(_config.Commit))
        {
            _log.Log("warn", "[ExternalQueue] No commit script configured.");
            return;
        }

        // The commit script reads the handle from the global args variable.
        var args = new Dictionary<string, object?> { ["handle"] = item.Handle };
        await RunSourceScriptAsync(_config.Commit, args);
    }

    /// <summary>
    /// Executes the abort script with the item's handle, signalling an error.
    /// </summary>
    public Task ReleaseAsync(QueueItemRow item, string? reason = null) => AbortAsync(item, reason);

    /// <summary>
    /// Release shares this path, so the reason arrives in the script as args.error.
    /// </summary>
    public async Task AbortAsync(QueueItemRow item, string? error = null)
    {
        if (string.IsNullOrEmpty(_config.Abort))
        {
            _log.Log("warn", "[ExternalQueue] No abort script configured.");
            return;
        }

        var args = new Dictionary<string, object?> { ["handle"] = item.Handle, ["error"] = error };
        await RunSourceScriptAsync(_config.Abort, args);
    }

    // -------------------------------------------------------------------------
    // Internal helpers
    // -------------------------------------------------------------------------

    /// <summary>
    /// Executes a source script at <paramref name="scriptRelativePath"/> (relative to workspace)
    /// using the workspace's script context, returns the last-expression value of the script.
    /// </summary>
    private async Task<object?> RunSourceScriptAsync(string scriptRelativePath, Dictionary<string, object?>? args = null)
    {
        // An unresolved path logs an error and yields null, which callers treat like an empty
        // result.
        var resolvedPath = _workspace.ResolveScriptPath(scriptRelativePath, _basePath);
        if (resolvedPath is null)
        {
            _log.Log("error", $"[ExternalQueue] Script not found: {scriptRelativePath}");
            return null;
        }

        var script = new ScriptFile(resolvedPath);
        var preprocessor = new ScriptPreprocessor();
        var preprocessed = preprocessor.Process(script, _workspace);

        // The token only lets the engine run against the 30 second timeout; nothing here cancels
        // it.
        var cts = new CancellationTokenSource();
        IScriptEngine? engine = null;
        try
        {
            var ctx = _contextFactory.Create();

            // Resolve language from file extension
            var language = _engineRegistry.DetectLanguage(resolvedPath);
            engine = _engineRegistry.Create(language, ctx, TimeSpan.FromSeconds(30), cts.Token);

            if (engine is ClearScriptEngine clearScript)
                clearScript.SetScriptPath(resolvedPath);

            if (args is not null)
                engine.SetVariable("args", args);

            // Runs on the thread pool so that script execution does not tie up the caller's
            // context.
            var result = await Task.Run(() => engine.ExecuteAsync(preprocessed.CombinedSource));

            if (!result.Success)
            {
                _log.Log("error", $"[ExternalQueue] Script error ({scriptRelativePath}): {result.Error}");
                return null;
            }

            // Only the first return value is used; a script with no value yields null.
            return result.ReturnValues.FirstOrDefault();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so timeouts are not logged as ordinary script failures.
            throw;
        }
        catch (Exception ex)
        {
            _log.Log("error", $"[ExternalQueue] Script exception ({scriptRelativePath}): {ex.Message}");
            return null;
        }
        finally
        {
            (engine as IDisposable)?.Dispose();
            cts.Dispose();
        }
    }

    /// <summary>
    /// Converts a raw script return value (expected to be a dictionary / JS plain object)
    /// into a <see cref="QueueItemRow"/>, preserving all key-value pairs as fields.
    /// </summary>
    private static QueueItemRow? ParseItemRow(object? obj, string entryId)
    {
        if (obj is not Dictionary<string, object> dict)
            return null;

        var row = new QueueItemRow { EntryId = entryId };

        // Store the raw JSON-serialisable form in JsonData for downstream use
        try
        {
            // Values that cannot be serialised fall back to an empty object instead of failing the
            // row.
            row.JsonData = JsonSerializer.Serialize(dict);
        }
        catch
        {
            row.JsonData = "{}";
        }

        foreach (var kvp in dict)
            row.Fields[kvp.Key] = kvp.Value;

        return row;
    }
}
