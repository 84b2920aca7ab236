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
    // g.* in JavaScript: one function per name the shared ScriptApi lists, called through JSON.
    private const string Prelude = """
        globalThis.g = (() => {
          const h = __talletixHostApi, g = {};
          for (const name of JSON.parse(h.FunctionNames())) {
            const path = name.split('.'), last = path.pop();
            let table = g;
            for (const key of path) table = table[key] ??= {};
            table[last] = (...args) => JSON.parse(h.Call(name, JSON.stringify(args)));
          }
          return g;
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
        // A wait longer than a timer allows (the worker pools pass 365 days for none) has no limit.
        _promiseTimeout = promiseTimeout.TotalMilliseconds > uint.MaxValue - 1 ? Timeout.InfiniteTimeSpan : promiseTimeout;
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
            object value;
            try
            {
                value = _engine.Evaluate(new DocumentInfo(Path.GetFileName(_scriptPath)), script);
            }
            // A top-level await is a syntax error to V8: "await is only valid ...", or in some positions
            // (!await x, of await x) another one.
            catch (ScriptEngineException ex) when (ex.Message.StartsWith("SyntaxError", StringComparison.Ordinal) && script.Contains("await", StringComparison.Ordinal))
            {
                value = _engine.Evaluate(new DocumentInfo(Path.GetFileName(_scriptPath)), AsyncBody(script));
            }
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

    /// <summary>
    /// A script that awaits at its top level, as the body of an async function that returns the
    /// script's last expression statement, so the run's result is still the script's last value.
    /// </summary>
    internal static string AsyncBody(string script)
    {
        int start = 0, next = 0, lastCode = -1, depth = 0;
        for (var i = 0; i < script.Length; i++)
        {
            var c = script[i];
            var following = i + 1 < script.Length ? script[i + 1] : '\0';
            if (c == '/' && following == '/') { i = script.IndexOf('\n', i) is var nl && nl < 0 ? script.Length : nl - 1; continue; }
            if (c == '/' && following == '*') { i = script.IndexOf("*/", i + 2, StringComparison.Ordinal) is var close && close < 0 ? script.Length : close + 1; continue; }
            if (c is '"' or '\'' or '`')
            {
                for (i++; i < script.Length && script[i] != c; i++) if (script[i] == '\\') i++;
            }
            else if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}') depth--;
            else if (depth == 0 && (c == ';' || c == '\n' && lastCode >= start && !Continues(script, lastCode, i))) { next = i + 1; continue; }
            if (char.IsWhiteSpace(c)) continue;
            // The first code after a statement's end starts the next statement.
            if (next > start) start = next;
            lastCode = Math.Min(i, script.Length - 1);
        }

        var last = lastCode >= start ? script[start..(lastCode + 1)].Trim() : "";
        var statement = System.Text.RegularExpressions.Regex.IsMatch(last, @"^(const|let|var|if|for|while|do|switch|try|function|async\s+function|class|return|throw|import|export)\b|^[{}]");
        return last.Length == 0 || statement
            ? "(async () => {\n" + script + "\n})()"
            : "(async () => {\n" + script[..start] + "\nreturn (" + last + ");\n})()";
    }

    /// <summary>Whether the line ending at a newline carries on into the next (a trailing operator or a leading one).</summary>
    private static bool Continues(string script, int lastCode, int newline)
    {
        var nextCode = newline + 1;
        while (nextCode < script.Length && char.IsWhiteSpace(script[nextCode])) nextCode++;
        return ",([{.+-*/%=&|^!?:<>".Contains(script[lastCode])
            || nextCode < script.Length && ".)]?:,+-*/%=&|^<>".Contains(script[nextCode]) && !script.AsSpan(nextCode).StartsWith("//");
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
