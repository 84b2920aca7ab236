using System.IO;
using Microsoft.ClearScript;
using Microsoft.ClearScript.JavaScript;
using Microsoft.ClearScript.V8;
using Talletix.Scripting.Namespaces;

namespace Talletix.Scripting;

/// <summary>JavaScript on V8 (ClearScript), always registered by ScriptLanguageEngineRegistry.</summary>
public sealed class ClearScriptLanguageEngineFactory : IScriptLanguageEngineFactory
{
    public ScriptLanguage Language => ScriptLanguage.JavaScript;
    public string DisplayName => "JavaScript";
    public string ImplementationName => "ClearScript V8";
    public IReadOnlyCollection<string> Aliases { get; } = ["javascript", "js"];
    public IReadOnlyCollection<string> FileExtensions { get; } = [".js", ".mjs"];
    public bool SupportsDebugging => true;

    public IScriptEngine Create(ScriptLanguageEngineCreateRequest request)
        => new ClearScriptEngine(request.Context, request.Timeout, null, request.DebugPort, request.CancellationToken);
}

/// <summary>
/// Runs JavaScript with the g.* API. The script's last expression value is returned; a promise is
/// awaited up to the promise timeout.
/// </summary>
public sealed class ClearScriptEngine : IScriptEngine
{
    // g.* in JavaScript, forwarding to the shared ScriptApi through JSON.
    private const string Prelude = """
        globalThis.g = (() => {
          const h = __talletixHostApi, j = v => JSON.stringify(v === undefined ? null : v), p = s => JSON.parse(s);
          return {
            log: (level, message) => h.log(String(level), message === undefined ? '' : String(message)),
            wait: ms => h.wait(ms | 0),
            store: {
              put: (c, k, v) => h.storePut(c, k, j(v)), get: (c, k) => p(h.storeGet(c, k)),
              delete: (c, k) => h.storeDelete(c, k), count: c => h.storeCount(c)
            },
            queue: {
              enqueue: (q, v, priority) => h.queueEnqueue(q, j(v), priority ?? 1), dequeue: q => p(h.queueDequeue(q)),
              commit: id => h.queueCommit(id), release: id => h.queueRelease(id), count: q => h.queueCount(q)
            },
            http: { makeHttpRequest: o => p(h.http(j(o))) },
            tool: { getArgs: () => p(h.toolArgs()) },
            trigger: { getContext: () => p(h.triggerContext()) }
          };
        })();
        """;

    private readonly ScriptContext _ctx;
    private readonly TimeSpan _promiseTimeout;
    private readonly CancellationToken _cancellationToken;
    private readonly V8ScriptEngine _engine;
    private string _scriptPath = "script.js";

    public ClearScriptEngine(ScriptContext context, TimeSpan promiseTimeout, string? workspacePath = null, int debugPort = 0, CancellationToken cancellationToken = default)
    {
        _ctx = context;
        _promiseTimeout = promiseTimeout;
        _cancellationToken = cancellationToken;
        var flags = V8ScriptEngineFlags.EnableTaskPromiseConversion;
        if (debugPort > 0) flags |= V8ScriptEngineFlags.EnableDebugging | V8ScriptEngineFlags.AwaitDebuggerAndPauseOnStart;
        _engine = debugPort > 0 ? new V8ScriptEngine("Talletix", flags, debugPort) : new V8ScriptEngine(flags);
        if (workspacePath != null)
        {
            // Modules imported by the script resolve from the workspace folder.
            _engine.DocumentSettings.SearchPath = workspacePath;
            _engine.DocumentSettings.AccessFlags = DocumentAccessFlags.EnableFileLoading;
        }
        _engine.AddHostObject("__talletixHostApi", new ScriptApi(context));
        _engine.Execute(Prelude);
    }

    public bool SupportsDebugging => true;
    public IScriptDebugger? Debugger => null;

    /// <summary>Names the script in error messages and the debugger.</summary>
    public void SetScriptPath(string path) => _scriptPath = path;

    public async Task<ScriptExecutionResult> ExecuteAsync(string script)
    {
        var started = DateTime.UtcNow;
        using var stop = _cancellationToken.Register(Stop);
        try
        {
            var value = _engine.Evaluate(new DocumentInfo(Path.GetFileName(_scriptPath)), script);
            if (value is Task task)
            {
                await task.WaitAsync(_promiseTimeout, _cancellationToken);
                value = task.GetType().GetProperty("Result")?.GetValue(task);
            }
            var returned = ToDotNet(value);
            return new ScriptExecutionResult
            {
                Success = true,
                ReturnValues = returned is null ? [] : [returned],
                Duration = DateTime.UtcNow - started
            };
        }
        catch (Exception ex)
        {
            var message = ex is ScriptEngineException see ? see.ErrorDetails ?? see.Message : ex.Message;
            return new ScriptExecutionResult { Success = false, Error = message, Duration = DateTime.UtcNow - started };
        }
    }

    private object? ToDotNet(object? value) => value switch
    {
        null or Undefined or VoidResult => null,
        ScriptObject obj => ScriptApi.FromJson((string)_engine.Script.JSON.stringify(obj)),
        _ => value
    };

    /// <summary>Values cross as JSON, as in the Lua engine, so scripts read dictionaries as plain objects (args.handle).</summary>
    public void SetVariable(string name, object? value) =>
        _engine.Script[name] = value is null ? null : _engine.Script.JSON.parse(System.Text.Json.JsonSerializer.Serialize(value));

    public object? GetVariable(string name) => ToDotNet(_engine.Script[name]);

    public void Stop() => _engine.Interrupt();

    public void Dispose() => _engine.Dispose();
}
