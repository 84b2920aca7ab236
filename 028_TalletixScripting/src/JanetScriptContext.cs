/*
 * Hosts a Janet interpreter on one dedicated background thread and exposes the host's services to
 * scripts through a root table g that holds one table per namespace (g/dom, g/queue, g/postgres
 * and the rest). The constructor starts that thread and then, through Invoke, creates the runtime
 * and runs every Register*Namespace method on it, so all Janet work happens on one thread while
 * each caller blocks until its item finishes. Each namespace follows the same pattern: define a
 * g/x table, register C# callbacks under dotted names wrapped by SafeJanet, put them into g/x
 * under keywords, and finally attach g/x to g. The callbacks read arguments with GetOpt and the
 * Convert* helpers, call services from the shared ScriptContext synchronously, and convert the
 * results back into Janet values. ExecuteAsync keeps a per-run CancellationTokenSource; Stop
 * cancels it, and several namespaces take their cancellation tokens from it.
 */
using Talletix.Data;
using Talletix.Services;
using Talletix.Scripting.Contracts;
using JanetSharp;
using Newtonsoft.Json;
using System.Collections;
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using HttpRequestOptions = Talletix.Scripting.Namespaces.HttpRequestOptions;

namespace Talletix.Scripting;

/// <summary>
/// Runs Janet scripts on a dedicated background thread to be thread-safe.
/// Registers the g.* scripting API namespaces.
/// </summary>
public partial class JanetScriptContext : IScriptEngine, IDisposable
{
    /// <summary>
    /// Shared script context given at construction. Every namespace callback reads its services
    /// (browser, tab manager, queue, store, databases, interception and so on) and the current
    /// TaskId from it, and RunLoop logs item failures through its ScriptExecutor, so it must stay
    /// valid for the whole life of this object.
    /// </summary>
    private readonly ScriptContext _ctx;
    /// <summary>
    /// Work items for the script thread. Invoke adds wrapped actions and RunLoop runs them one at a
    /// time in order, so Janet evaluation and the native callbacks it triggers never run on two
    /// threads at once. Dispose calls CompleteAdding on it to end the loop.
    /// </summary>
    private readonly BlockingCollection<Action> _workQueue = new();
    /// <summary>
    /// The only thread that ever touches _janet. It is named so it can be told apart in a debugger,
    /// and it is marked as a background thread so it does not keep the process alive on its own.
    /// </summary>
    private readonly Thread _thread;
    
    /// <summary>
    /// Assigned by the first work item the constructor queues, so it is null until that item has
    /// run. Only the script thread creates, uses and (through Dispose) releases it.
    /// </summary>
    private JanetRuntime _janet = null!;
    /// <summary>
    /// Set only at the end of Dispose. RunLoop checks it before each item and both Invoke overloads
    /// check it before queuing, so once it is true no further Janet work starts.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Non-null only while ExecuteAsync is running. Stop cancels it, and the MongoDB, PostgreSQL,
    /// robots, queue-wait and model-list callbacks take their token from it, falling back to the
    /// context token or to CancellationToken.None when it is null.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Token source for the one promptLocalLlm call in progress. Each new prompt cancels and
    /// replaces it, abortLocalLlm cancels it, and the prompt clears it back to null in its finally
    /// block.
    /// </summary>
    private CancellationTokenSource? _ollamaCts;
    /// <summary>
    /// Per-context robots override changed by the g.robots functions. Null means the robots service
    /// decides, and false is set by g.robots.disable. g.robots.enable resets it to null rather than
    /// setting it to true, so no state can force checks on.
    /// </summary>
    private bool? _robotsOverride;

    /// <summary>
    /// Does not return until the runtime exists and every namespace is registered, because the
    /// Invoke below blocks on the script thread. An exception thrown during any registration is
    /// rethrown here to the code that builds the context.
    /// </summary>
    public JanetScriptContext(ScriptContext ctx)
    {
        _ctx = ctx;
        // The thread has to be started before Invoke is called below; otherwise the queued setup
        // item would never be consumed and the constructor would never return.
        _thread = new Thread(RunLoop)
        {
            Name = "JanetScriptThread",
            IsBackground = true
        };
        _thread.Start();

        // Initialize Janet runtime on the dedicated thread
        Invoke(() =>
        {
            _janet = new JanetRuntime();
            // Must run after the runtime is created, because registration evaluates Janet forms
            // such as (def g @{}) that need a live runtime. Both steps share one work item so
            // nothing else can run between them.
            RegisterApiFunctions();
        });
    }

    /// <summary>
    /// Body of the script thread. GetConsumingEnumerable blocks while the queue is empty and ends
    /// once CompleteAdding has been called and the remaining items have been taken, which is how
    /// Dispose stops this loop.
    /// </summary>
    private void RunLoop()
    {
        try
        {
            foreach (var workItem in _workQueue.GetConsumingEnumerable())
            {
                // After Dispose has marked the context, items still in the queue are taken but not
                // run.
                if (_disposed)
                    break;

                try
                {
                    // Items from Invoke catch their own exceptions and hand them to the waiting
                    // caller, so this handler only sees exceptions that escape an item. In either
                    // case one failing item does not stop the loop.
                    workItem();
                }
                catch (Exception ex)
                {
                    // Logged under the current TaskId so the message appears alongside the owning
                    // script's console output.
                    _ctx.ScriptExecutor.LogToConsole("error", $"Janet Host Thread Exception: {ex.Message}", _ctx.TaskId);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Ignore
        }
        catch (ObjectDisposedException)
        {
            // Ignore if disposed while waiting
        }
    }

    /// <summary>
    /// Runs an action on the script thread and blocks the calling thread until it has finished,
    /// then rethrows any exception the action threw. It must not be called from the script thread
    /// itself, because the new item would be queued behind the item that is currently running;
    /// Dispose checks for this case before calling it.
    /// </summary>
    private void Invoke(Action action)
    {
        // After disposal the action is dropped without being run and without an error.
        if (_disposed) return;

        // The completion source carries the outcome back across threads; GetResult below unwraps
        // it, so the caller receives the original exception rather than an AggregateException.
        var tcs = new TaskCompletionSource();
        _workQueue.Add(() =>
        {
            try
            {
                action();
                tcs.SetResult();
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });

        tcs.Task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Same cross-thread round trip as the Action overload, but it returns the function's value.
    /// After disposal it returns default(T) without running func, which for a Janet result is a
    /// default struct rather than a real Janet value.
    /// </summary>
    private T Invoke<T>(Func<T> func)
    {
        if (_disposed) return default!;

        var tcs = new TaskCompletionSource<T>();
        _workQueue.Add(() =>
        {
            try
            {
                var result = func();
                tcs.SetResult(result);
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });

        // Blocks the caller until the script thread has run func; an exception thrown there is
        // rethrown here unchanged.
        return tcs.Task.GetAwaiter().GetResult();
    }
    /// <summary>
    /// Registers g/clipboard. Every callback gets its service from RequireClipboard, so when no
    /// clipboard service is configured the calls go to NullClipboardService.Instance instead of
    /// failing.
    /// </summary>
    private void RegisterClipboardNamespace()
    {
        _janet.Eval("(def g/clipboard @{})");

        _janet.Register("g.clipboard.copy", SafeJanet(args =>
        {
            // Copies the first argument's text and returns true to the script.
            RequireClipboard().SetText(args[0].AsString());
            return Janet.From(true);
        }));

        _janet.Register("g.clipboard.paste", SafeJanet(args =>
        {
            // Returns the clipboard text as a Janet string.
            return Janet.From(RequireClipboard().GetText());
        }));

        _janet.Register("g.clipboard.copyElement", SafeJanet(args =>
        {
            // Hands the clipboard, the whole context and the first argument's text to
            // ScriptClipboardHelpers.CopyElementHtml, and returns true once that call returns.
            ScriptClipboardHelpers.CopyElementHtml(RequireClipboard(), _ctx, args[0].AsString());
            return Janet.True;
        }));

        // The put forms run after all three Register calls so the named functions exist when Janet
        // evaluates them. Afterwards the same callbacks can be reached as (get-in g [:clipboard
        // :copy]) or by the dotted name.
        _janet.Eval("(put g/clipboard :copy g.clipboard.copy)");
        _janet.Eval("(put g/clipboard :paste g.clipboard.paste)");
        _janet.Eval("(put g/clipboard :copyElement g.clipboard.copyElement)");

        // This put needs g to exist already, which holds because RegisterApiFunctions defines g
        // before calling any namespace method.
        _janet.Eval("(put g :clipboard g/clipboard)");
    }
    /// <summary>
    /// Never returns null: a missing clipboard service is replaced by the shared null-object
    /// instance.
    /// </summary>
    private IClipboardService RequireClipboard() => _ctx.Clipboard ?? NullClipboardService.Instance;

    /// <summary>
    /// This engine offers no debugging: SupportsDebugging is always false and Debugger is always
    /// null.
    /// </summary>
    public bool SupportsDebugging => false;
    public IScriptDebugger? Debugger => null;

    /// <summary>
    /// Builds the whole g API on the script thread during construction. The root table is defined
    /// first because each namespace method ends by putting its own table into g. g.log and g.wait
    /// are registered here only under their dotted names and are never put into g.
    /// </summary>
    private void RegisterApiFunctions()
    {
        // Must be evaluated before any Register*Namespace call, since each of them evaluates (put
        // g ...) and would fail if g were not yet defined.
        _janet.Eval("(def g @{})");

        // g.log
        _janet.Register("g.log", SafeJanet(args =>
        {
            // The level is the first argument; a missing message becomes an empty string, so
            // (g.log "info") logs an empty line under the current TaskId.
            if (args.Length < 1) throw new JanetException("log requires 2 arguments: level and message");
            var level = args[0].AsString();
            var message = args.Length > 1 ? args[1].AsString() : "";
            _ctx.ScriptExecutor.LogToConsole(level, message, _ctx.TaskId);
            return Janet.Nil;
        }));

        // g.wait
        _janet.Register("g.wait", SafeJanet(args =>
        {
            if (args.Length < 1) throw new JanetException("wait requires 1 argument: milliseconds");
            // The number is truncated toward zero by the cast, e.g. 1500.9 becomes 1500.
            // Thread.Sleep then blocks the script thread, and every other queued item with it, for
            // that long; it treats -1 as an infinite wait and throws for any other negative value.
            int ms = (int)args[0].AsNumber();
            Thread.Sleep(ms);
            return Janet.Nil;
        }));

        // None of these methods reads a table that another one defines, so their order does not
        // change the resulting API; each one needs only the root g defined above.
        RegisterNavNamespace();
        RegisterTabsNamespace();
        RegisterDomNamespace();
        RegisterStoreNamespace();
        RegisterQueueNamespace();
        RegisterWorkflowLedgerNamespace();
        RegisterHttpNamespace();
        RegisterSecretsNamespace();
        RegisterWorkersNamespace();
        RegisterInterceptNamespace();
        RegisterLayoutNamespace();
        RegisterSearchNamespace();
        RegisterLlmNamespace();
        RegisterElasticsearchNamespace();
        RegisterPostgresNamespace();
        RegisterMongodbNamespace();
        RegisterS3Namespace();
        RegisterScreenshotNamespace();
        RegisterViewportNamespace();
        RegisterPageNamespace();
        RegisterHostNamespace();
        RegisterNetworkNamespace();
        RegisterHtmlNamespace();
        RegisterHistoryNamespace();
        RegisterTtsNamespace();

        RegisterSttNamespace();
        RegisterWorkflowsNamespace();
        RegisterRobotsNamespace();
        RegisterClipboardNamespace();
        RegisterToolNamespace();
        RegisterPaneNamespace();
        RegisterTriggerNamespace();
    }

    /// <summary>
    /// Looks an option up under its keyword first and then under the plain string key, so both
    /// {:url "x"} and {"url" "x"} work; if both are present the keyword entry wins. Any opts that
    /// is not a table or struct, including nil, yields nil. This is how callers fall back to their
    /// defaults when the options argument is omitted or has another type.
    /// </summary>
    private Janet GetOpt(Janet opts, string key)
    {
        var keyword = JanetKeyword.Create(key);
        var stringKey = Janet.From(key);
        
        if (opts.Type == JanetType.Table)
        {
            using var table = opts.AsTable();
            if (table.ContainsKey(keyword)) return table[keyword];
            if (table.ContainsKey(stringKey)) return table[stringKey];
        }
        
        if (opts.Type == JanetType.Struct)
        {
            using var st = opts.AsStruct();
            if (st.ContainsKey(keyword)) return st[keyword];
            if (st.ContainsKey(stringKey)) return st[stringKey];
        }
        
        return Janet.Nil;
    }

    /// <summary>
    /// Returns null unless the value is a Janet string, so a keyword value such as :post is treated
    /// as if it were absent.
    /// </summary>
    private string? GetStringOpt(Janet opts, string key)
    {
        var val = GetOpt(opts, key);
        return val.Type == JanetType.String ? val.AsString() : null;
    }

    /// <summary>
    /// Returns null unless the value is a Janet boolean, so nil, 0 and strings all read as "not
    /// given".
    /// </summary>
    private bool? GetBoolOpt(Janet opts, string key)
    {
        var val = GetOpt(opts, key);
        return val.Type == JanetType.Boolean ? val.AsBoolean() : null;
    }

    /// <summary>
    /// Converts host values into Janet values for return to scripts. Every numeric type becomes a
    /// Janet number (a double), so a long above 2^53 loses precision. The order of the checks
    /// matters: string is tested before IEnumerable so that text is not split into characters, and
    /// IDictionary is tested before IEnumerable so that maps become tables rather than arrays of
    /// entries. Any other type falls back to its ToString text.
    /// </summary>
    private static Janet ConvertToJanetValue(object? value)
    {
        if (value == null) return Janet.Nil;
        
        if (value is bool b) return Janet.From(b);
        if (value is int i) return Janet.From((double)i);
        if (value is long l) return Janet.From((double)l);
        if (value is double d) return Janet.From(d);
        if (value is float f) return Janet.From((double)f);
        if (value is string s) return Janet.From(s);

        if (value is IDictionary dict)
        {
            // Keys are converted with the same method, so a C# string key becomes a Janet string
            // key rather than a keyword; scripts read these tables with string keys, e.g. (get t
            // "name").
            var table = JanetTable.Create(0);
            foreach (var key in dict.Keys)
            {
                table[ConvertToJanetValue(key)] = ConvertToJanetValue(dict[key]);
            }
            return table;
        }

        if (value is IEnumerable enumerable)
        {
            // Any other sequence, such as a List<object> or an array of dictionaries, becomes a
            // Janet array in enumeration order, with each element converted recursively.
            var array = JanetArray.Create(0);
            foreach (var item in enumerable)
            {
                array.Add(ConvertToJanetValue(item));
            }
            return array;
        }

        return Janet.From(value.ToString() ?? "");
    }

    /// <summary>
    /// Converts a Janet value into plain CLR values for JSON serialization and service calls.
    /// Numbers become double, symbols and keywords become their text, arrays and tuples become
    /// List&lt;object?&gt;, and tables and structs become Dictionary&lt;string, object?&gt;. Any
    /// other type falls back to its ToString text.
    /// </summary>
    private static object? ConvertJanetValueToObject(Janet value)
    {
        return value.Type switch
        {
            JanetType.Nil => null,
            JanetType.Boolean => value.AsBoolean(),
            JanetType.Number => value.AsNumber(),
            JanetType.String => value.AsString(),
            JanetType.Symbol => value.AsString(),
            JanetType.Keyword => value.AsString(),
            JanetType.Array => ConvertJanetArray(value.AsArray()),
            JanetType.Tuple => ConvertJanetTuple(value.AsTuple()),
            JanetType.Table => ConvertJanetTable(value.AsTable()),
            JanetType.Struct => ConvertJanetStruct(value.AsStruct()),
            _ => value.ToString()
        };
    }

    /// <summary>
    /// Items are converted recursively, so nested arrays and tables become nested lists and
    /// dictionaries; the wrapper is disposed once the copy is made.
    /// </summary>
    private static List<object?> ConvertJanetArray(JanetArray array)
    {
        using (array)
        {
            var list = new List<object?>(array.Count);
            foreach (var item in array)
                list.Add(ConvertJanetValueToObject(item));
            return list;
        }
    }

    private static List<object?> ConvertJanetTuple(JanetTuple tuple)
    {
        using (tuple)
        {
            var list = new List<object?>(tuple.Count);
            foreach (var item in tuple)
                list.Add(ConvertJanetValueToObject(item));
            return list;
        }
    }

    /// <summary>
    /// Keys are flattened to strings: string, symbol and keyword keys use their text and any other
    /// key uses ToString. Distinct Janet keys with the same text, such as :a and "a", therefore
    /// collide, and whichever is enumerated last wins.
    /// </summary>
    private static Dictionary<string, object?> ConvertJanetTable(JanetTable table)
    {
        using (table)
        {
            var dict = new Dictionary<string, object?>();
            foreach (var kvp in table)
            {
                var key = kvp.Key.Type is JanetType.String or JanetType.Symbol or JanetType.Keyword
                    ? kvp.Key.AsString()
                    : kvp.Key.ToString();
                dict[key ?? ""] = ConvertJanetValueToObject(kvp.Value);
            }
            return dict;
        }
    }

    /// <summary>
    /// Applies the same key flattening and recursion as ConvertJanetTable to an immutable struct.
    /// </summary>
    private static Dictionary<string, object?> ConvertJanetStruct(JanetStruct st)
    {
        using (st)
        {
            var dict = new Dictionary<string, object?>();
            foreach (var kvp in st)
            {
                var key = kvp.Key.Type is JanetType.String or JanetType.Symbol or JanetType.Keyword
                    ? kvp.Key.AsString()
                    : kvp.Key.ToString();
                dict[key ?? ""] = ConvertJanetValueToObject(kvp.Value);
            }
            return dict;
        }
    }

    /// <summary>
    /// Wraps every native callback so that failures reach Janet in one form.
    /// OperationCanceledException is rethrown as is; any other exception is rethrown as
    /// InvalidOperationException that keeps only its message, so its original type and stack trace
    /// are lost.
    /// </summary>
    private JanetCallback.CallbackFunc SafeJanet(Func<ReadOnlySpan<Janet>, Janet> func)
    {
        return args =>
        {
            try
            {
                return func(args);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(ex.Message);
            }
        };
    }

    /// <summary>
    /// Runs synchronously despite its Task signature: the caller blocks in Invoke while the script
    /// executes, and an already completed Task is returned. A new token source is created for each
    /// run and disposed afterwards, so Stop only has an effect while a script is running. No
    /// exception escapes this method; any failure becomes Success = false together with its
    /// message.
    /// </summary>
    public Task<ScriptExecutionResult> ExecuteAsync(string script)
    {
        _cts = new CancellationTokenSource();
        
        try
        {
            var result = Invoke(() =>
            {
                try
                {
                    // When the Janet error value is a string, only that text is kept; otherwise
                    // the exception's own message is used. Either way it is rethrown as
                    // InvalidOperationException and caught by the outer handler below.
                    return _janet.Eval(script);
                }
                catch (JanetException ex)
                {
                    var errorDetail = ex.ErrorValue.Type == JanetType.String 
                        ? ex.ErrorValue.AsString() 
                        : ex.Message;
                    throw new InvalidOperationException(errorDetail);
                }
            });

            // Everything from here on runs on the calling thread after Invoke has returned the raw
            // Janet value.
            var returnValues = new List<object>();

            // A tuple result is spread into separate return values, and nil entries are dropped.
            // For example, a script ending in [1 nil "a"] yields ReturnValues [1.0, "a"], and a
            // single nil result yields an empty list.
            if (result.Type == JanetType.Tuple)
            {
                foreach (var item in result.AsTuple())
                {
                    var value = ConvertJanetValueToObject(item);
                    if (value != null) returnValues.Add(value);
                }
            }
            else
            {
                var value = ConvertJanetValueToObject(result);
                if (value != null) returnValues.Add(value);
            }

            return Task.FromResult(new ScriptExecutionResult
            {
                Success = true,
                Error = "",
                ReturnValues = returnValues
            });
        }
        catch (Exception ex)
        {
            return Task.FromResult(new ScriptExecutionResult
            {
                Success = false,
                Error = ex.Message
            });
        }
        finally
        {
            // Runs whether the script succeeded or failed, so a later Stop finds _cts null and
            // does nothing.
            _cts?.Dispose();
            _cts = null;
        }
    }

    /// <summary>
    /// Host code cannot set or read script variables: SetVariable does nothing and GetVariable
    /// always returns null.
    /// </summary>
    public void SetVariable(string name, object? value)
    {
        // Not supported easily over thread boundary without complex marshaling
    }

    public object? GetVariable(string name)
    {
        return null;
    }

    /// <summary>
    /// Cancels the token of the script currently inside ExecuteAsync, if there is one. It does not
    /// touch the runtime; only callbacks that pass that token on to their services can observe the
    /// cancellation.
    /// </summary>
    public void Stop()
    {
        if (!_disposed)
        {
            _cts?.Cancel();
        }
    }

    /// <summary>
    /// Shuts down in a fixed order: cancel the running script, dispose the runtime on the script
    /// thread, then mark the context disposed, close the queue, wait for the thread and release the
    /// rest. _disposed must be set only after the runtime is disposed, because Invoke returns
    /// without running anything once it is true.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        
        try
        {
            // Cancelling first lets a callback that is waiting on the script's token give up, so
            // the queued disposal item below can run.
            _cts?.Cancel();
            
            // Only invoke dispose logic if we are NOT on the app thread 
            // to prevent deadlocks on shutdown
            if (Thread.CurrentThread == _thread)
            {
                // We are on the thread, just dispose directly
                _janet?.Dispose();
            }
            else
            {
                // The disposal item is queued behind any work already waiting, so the runtime is
                // disposed only after those earlier items have run.
                Invoke(() => _janet?.Dispose());
            }
        }
        finally
        {
            // From here RunLoop stops running items, and CompleteAdding lets its foreach end once
            // the queue is empty.
            _disposed = true;
            _workQueue.CompleteAdding();
            
            if (Thread.CurrentThread != _thread)
            {
                // Waits at most two seconds for the thread to exit; if it is still busy, disposal
                // carries on and the background thread is left to finish on its own.
                _thread.Join(TimeSpan.FromSeconds(2));
            }
            
            _workQueue.Dispose();
            _cts?.Dispose();
            _ollamaCts?.Dispose();
        }
    }

    /// <summary>
    /// Registers g/dom, the element-level browser actions. Each callback runs on the script thread
    /// and blocks on the async browser call with GetAwaiter().GetResult(), so a script sees an
    /// ordinary synchronous function that returns nil on success and raises an error on failure.
    /// </summary>
    private void RegisterDomNamespace()
    {
        _janet.Eval("(def g/dom @{})");

        _janet.Register("g.dom.click", SafeJanet(args =>
        {
            if (args.Length < 1) throw new JanetException("click requires 1 argument: selector");
            var selector = args[0].AsString();
            // Options come from an optional second argument, and each key is applied only when it
            // has the expected Janet type, so a wrongly typed value leaves the InteractionOptions
            // default in place. Numbers are truncated to int, e.g. a navigationTimeout of 2500.7
            // becomes 2500.
            var options = new InteractionOptions();
            if (args.Length > 1)
            {
                var opts = args[1];
                var val = GetOpt(opts, "waitForNavigation");
                if (val.Type == JanetType.Boolean) options.WaitForNavigation = val.AsBoolean();
                
                val = GetOpt(opts, "navigationTimeout");
                if (val.Type == JanetType.Number) options.NavigationTimeout = (int)val.AsNumber();
                
                val = GetOpt(opts, "elementTimeout");
                if (val.Type == JanetType.Number) options.ElementTimeout = (int)val.AsNumber();
                
                val = GetOpt(opts, "retries");
                if (val.Type == JanetType.Number) options.Retries = (int)val.AsNumber();
            }

            // BrowserInteraction.RunAsync receives the selector, the options, a delegate that
            // performs the click, and the context token. Its (success, error) result decides
            // whether the script gets an error; when no error text comes back, a message naming
            // the selector is built instead.
            var (success, error) = BrowserInteraction.RunAsync(_ctx.Browser, selector, options, () => _ctx.Browser.ClickAsync(selector, cancellationToken: _ctx.CancellationToken), _ctx.CancellationToken)
                .GetAwaiter().GetResult();
            if (!success)
                throw new InvalidOperationException(error ?? $"Click on '{selector}' failed");
            return Janet.Nil;
        }));
        _janet.Eval("(put g/dom :click g.dom.click)");

        // Same shape as click, but the options are read from the third argument because the second
        // one is the text, and only elementTimeout and retries are read.
        _janet.Register("g.dom.enterText", SafeJanet(args =>
        {
            if (args.Length < 2) throw new JanetException("enterText requires 2 arguments: selector, text");
            var selector = args[0].AsString();
            var text = args[1].AsString();
            var options = new InteractionOptions();
            if (args.Length > 2)
            {
                var opts = args[2];
                var val = GetOpt(opts, "elementTimeout");
                if (val.Type == JanetType.Number) options.ElementTimeout = (int)val.AsNumber();
                
                val = GetOpt(opts, "retries");
                if (val.Type == JanetType.Number) options.Retries = (int)val.AsNumber();
            }
            var (success, error) = BrowserInteraction.RunAsync(_ctx.Browser, selector, options, () => _ctx.Browser.EnterTextAsync(selector, text), _ctx.CancellationToken)
                .GetAwaiter().GetResult();
            if (!success)
                throw new InvalidOperationException(error ?? $"Enter text into '{selector}' failed");
            return Janet.Nil;
        }));
        _janet.Eval("(put g/dom :enterText g.dom.enterText)");

        // The second argument is the option value to select; elementTimeout and retries come from
        // the third argument, as in enterText.
        _janet.Register("g.dom.selectOption", SafeJanet(args =>
        {
            if (args.Length < 2) throw new JanetException("selectOption requires 2 arguments");
            var selector = args[0].AsString();
            var value = args[1].AsString();
            var options = new InteractionOptions();
            if (args.Length > 2)
            {
                var opts = args[2];
                var val = GetOpt(opts, "elementTimeout");
                if (val.Type == JanetType.Number) options.ElementTimeout = (int)val.AsNumber();
                
                val = GetOpt(opts, "retries");
                if (val.Type == JanetType.Number) options.Retries = (int)val.AsNumber();
            }
            var (success, error) = BrowserInteraction.RunAsync(_ctx.Browser, selector, options, () => _ctx.Browser.SelectOptionAsync(selector, value), _ctx.CancellationToken)
                .GetAwaiter().GetResult();
            if (!success)
                throw new InvalidOperationException(error ?? $"Select option on '{selector}' failed");
            return Janet.Nil;
        }));
        _janet.Eval("(put g/dom :selectOption g.dom.selectOption)");

        // Returns the extracted content as a Janet string. The options are baseUri, elementTimeout
        // and cleanText, each applied only when it has the matching type.
        _janet.Register("g.dom.extractContent", SafeJanet(args =>
        {
            if (args.Length < 1) throw new JanetException("extractContent requires 1 argument: selector");
            var selector = args[0].AsString();
            var options = new ContentOptions();
            if (args.Length > 1)
            {
                var opts = args[1];
                var val = GetOpt(opts, "baseUri");
                if (val.Type == JanetType.String) options.BaseUri = val.AsString();
                
                val = GetOpt(opts, "elementTimeout");
                if (val.Type == JanetType.Number) options.ElementTimeout = (int)val.AsNumber();
                
                val = GetOpt(opts, "cleanText");
                if (val.Type == JanetType.Boolean) options.CleanText = val.AsBoolean();
            }
            return Janet.From(BrowserContentHelper.ExtractContentAsync(_ctx.Browser, selector, options, _ctx.CancellationToken)
                .GetAwaiter().GetResult());
        }));
        _janet.Eval("(put g/dom :extractContent g.dom.extractContent)");

        // Calls the browser directly rather than through BrowserInteraction, so only
        // elementTimeout applies. A failure raises a TimeoutException, which SafeJanet rewraps
        // like any other exception, so the script sees only its message.
        _janet.Register("g.dom.waitForElement", SafeJanet(args =>
        {
            if (args.Length < 1) throw new JanetException("waitForElement requires 1 argument: selector");
            var selector = args[0].AsString();
            var options = new InteractionOptions();
            if (args.Length > 1)
            {
                var opts = args[1];
                var val = GetOpt(opts, "elementTimeout");
                if (val.Type == JanetType.Number) options.ElementTimeout = (int)val.AsNumber();
            }
            var (success, error) = _ctx.Browser.WaitForElementAsync(selector, options.ElementTimeout)
                .GetAwaiter().GetResult();
            if (!success)
                throw new TimeoutException(error ?? $"Element '{selector}' not found");
            return Janet.Nil;
        }));
        _janet.Eval("(put g/dom :waitForElement g.dom.waitForElement)");

        // Defaults are a 15000 ms timeout and a 500 ms quiet period, and a number in the options
        // overrides either one; e.g. {:timeout 5000} keeps the 500 ms quiet period. No selector is
        // taken, so the options are the first argument.
        _janet.Register("g.dom.waitForDomStable", SafeJanet(args =>
        {
            int timeout = 15000;
            int quietPeriod = 500;
            if (args.Length > 0)
            {
                var opts = args[0];
                var val = GetOpt(opts, "timeout");
                timeout = (int)(val.Type == JanetType.Number ? val.AsNumber() : timeout);
                val = GetOpt(opts, "quietPeriod");
                quietPeriod = (int)(val.Type == JanetType.Number ? val.AsNumber() : quietPeriod);
            }
            // The third argument is passed as null, and the context token is not passed to this
            // wait.
            var (success, error) = _ctx.Browser.WaitForDomStableAsync(timeout, quietPeriod, null).GetAwaiter().GetResult();
            if (!success) throw new InvalidOperationException(error ?? "Wait for DOM stable failed");
            return Janet.Nil;
        }));
        _janet.Eval("(put g/dom :waitForDomStable g.dom.waitForDomStable)");

        // Uses the same defaults and option handling as waitForDomStable, but calls the browser's
        // WaitForReadyAsync and passes null as its first argument.
        _janet.Register("g.dom.waitForReady", SafeJanet(args =>
        {
            int timeout = 15000;
            int quietPeriod = 500;
            if (args.Length > 0)
            {
                var opts = args[0];
                var val = GetOpt(opts, "timeout");
                timeout = (int)(val.Type == JanetType.Number ? val.AsNumber() : timeout);
                val = GetOpt(opts, "quietPeriod");
                quietPeriod = (int)(val.Type == JanetType.Number ? val.AsNumber() : quietPeriod);
            }
            var (success, error) = _ctx.Browser.WaitForReadyAsync(null!, timeout, quietPeriod).GetAwaiter().GetResult();
            if (!success) throw new InvalidOperationException(error ?? "Wait for ready failed");
            return Janet.Nil;
        }));
        _janet.Eval("(put g/dom :waitForReady g.dom.waitForReady)");

        _janet.Register("g.dom.waitForShadowReady", SafeJanet(args =>
        {
            // At least two arguments are needed: the options table plus hops. Hops passed as
            // extra arguments come first, followed by the options' shadowRootPath entries, so (f
            // opts "a" "b" "c") with shadowRootPath ["d"] gives the path a, b, c, d.
            if (args.Length < 2)
            {
                throw new JanetException("waitForShadowReady requires options and at least one shadow hop");
            }

            // The options table supplies selector, document (a nested table with its own selector
            // and frameUrl), shadowRootPath and actionable. GetRequiredShadowOption is given each
            // required key together with the Janet types accepted for it.
            Janet options = args[0];
            string selector = GetShadowSelector(options, "selector");
            Janet documentTable = GetRequiredShadowOption(options, "document", JanetType.Table);
            string documentSelector = GetShadowSelector(documentTable, "selector");
            string documentFrameUrl = GetRequiredShadowOption(
                documentTable,
                "frameUrl",
                JanetType.String).AsString();
            Janet shadowRootPath = GetRequiredShadowOption(
                options,
                "shadowRootPath",
                JanetType.Tuple,
                JanetType.Array);

            var shadowPath = new List<string>();

            // The cap is checked before an entry is added, so the seventeenth entry from either
            // source raises an error. Non-string entries are rejected with their zero-based
            // position; e.g. a number passed as the first hop reports entry 0.
            void AppendShadowPathEntry(Janet value)
            {
                if (shadowPath.Count == 16)
                    throw new JanetException("waitForShadowReady accepts at most 16 path entries");
                if (value.Type != JanetType.String)
                    throw new JanetException($"waitForShadowReady path entry {shadowPath.Count} must be a string");
                shadowPath.Add(value.AsString());
            }

            // Hops passed as extra arguments are added first, then the shadowRootPath entries,
            // which gives the order described above.
            for (int index = 1; index < args.Length; index++)
            {
                AppendShadowPathEntry(args[index]);
            }

            foreach (var entry in EnumerateJanetSequence(shadowRootPath))
            {
                AppendShadowPathEntry(entry);
            }
            // The combined path must hold between 1 and 16 entries. A non-empty path is already
            // guaranteed by the two-argument check above, so this mainly restates the range.
            if (shadowPath.Count is <= 0 or > 16)
            {
                throw new JanetException("waitForShadowReady accepts 1 through 16 shadow path entries");
            }

            Janet actionableValue = GetRequiredShadowOption(
                options,
                "actionable",
                JanetType.Boolean);

            // The timeout defaults to 15000 ms when it is absent or not a number. The browser then
            // receives one list: the document selector, the combined hops and the target selector.
            // For example, document selector "#host", hops "a" and "b", shadowRootPath ["c"] and
            // selector "button" give ["#host", "a", "b", "c", "button"].
            Janet timeoutValue = GetOpt(options, "timeout");
            int timeout = timeoutValue.Type == JanetType.Number
                ? (int)timeoutValue.AsNumber()
                : 15_000;

            (bool success, string? error) = (
                _ctx.Browser
                    // The browser takes one path from the document's host through the shadow hops
                    // to the element; the frame URL and actionable flag are validated above only.
                    .WaitForShadowReadyAsync([documentSelector, .. shadowPath, selector], timeout)
                    .GetAwaiter()
                    .GetResult());

            if (!success)
            {
                throw new InvalidOperationException(
                    error ?? "Wait for shadow-aware readiness failed");
            }

            return Janet.Nil;
        }));
        _janet.Eval("(put g/dom :waitForShadowReady g.dom.waitForShadowReady)");

        // scrollTo runs through BrowserInteraction like click, with only elementTimeout read from
        // the second argument.
        _janet.Register("g.dom.scrollTo", SafeJanet(args =>
        {
            if (args.Length < 1) throw new JanetException("scrollTo requires 1 argument: selector");
            var selector = args[0].AsString();
            var options = new InteractionOptions();
            if (args.Length > 1)
            {
                var opts = args[1];
                var val = GetOpt(opts, "elementTimeout");
                if (val.Type == JanetType.Number) options.ElementTimeout = (int)val.AsNumber();
            }
            var (success, error) = BrowserInteraction.RunAsync(_ctx.Browser, selector, options, () => _ctx.Browser.ScrollToAsync(selector), _ctx.CancellationToken)
                .GetAwaiter().GetResult();
            if (!success) 
                throw new InvalidOperationException(error ?? $"Scroll to '{selector}' failed");
            return Janet.Nil;
        }));
        _janet.Eval("(put g/dom :scrollTo g.dom.scrollTo)");

        // pressKey passes the key text straight to the browser; it takes no options and has no
        // element wait.
        _janet.Register("g.dom.pressKey", SafeJanet(args =>
        {
            if (args.Length < 1) throw new JanetException("pressKey requires 1 argument: key");
            var key = args[0].AsString();
            var (success, error) = _ctx.Browser.PressKeyAsync(key).GetAwaiter().GetResult();
            if (!success) 
                throw new InvalidOperationException(error ?? $"Press key '{key}' failed");
            return Janet.Nil;
        }));
        _janet.Eval("(put g/dom :pressKey g.dom.pressKey)");

        _janet.Register("g.dom.countElements", SafeJanet(args =>
        {
            if (args.Length < 1) throw new JanetException("countElements requires 1 argument: selector");
            var selector = args[0].AsString();
            // Returns the browser's count as a Janet number.
            return Janet.From(_ctx.Browser.CountElementsAsync(selector).GetAwaiter().GetResult());
        }));
        _janet.Eval("(put g/dom :countElements g.dom.countElements)");

        // Returns a Janet array holding every XPath string the browser reports for the selector.
        _janet.Register("g.dom.getElementXPaths", SafeJanet(args =>
        {
            if (args.Length < 1) throw new JanetException("getElementXPaths requires 1 argument: selector");
            var selector = args[0].AsString();
            var xpaths = _ctx.Browser.GetElementXPathsAsync(selector).GetAwaiter().GetResult();
            var array = JanetArray.Create(0);
            foreach (var xp in xpaths) array.Add(Janet.From(xp));
            return array;
        }));
        _janet.Eval("(put g/dom :getElementXPaths g.dom.getElementXPaths)");

        _janet.Register("g.dom.getElements", SafeJanet(args =>
        {
            if (args.Length < 1) throw new JanetException("getElements requires 1 argument: selector");
            var selector = args[0].AsString();
            // Queries by CSS selector with an empty extra argument list; each element's dictionary
            // becomes a Janet table keyed by its string keys.
            var result = _ctx.Browser.GetElementsAsync(selector, "css", []).GetAwaiter().GetResult();
            
            var array = JanetArray.Create(result.Count);
            foreach (var dict in result)
            {
                var table = JanetTable.Create(0);
                foreach (var kvp in dict)
                {
                    table[Janet.From(kvp.Key)] = Janet.From(kvp.Value);
                }
                array.Add(table);
            }
            return array;
        }));
        _janet.Eval("(put g/dom :getElements g.dom.getElements)");

        // The duration defaults to 2000 ms and can be overridden by a number in the duration key
        // of the options.
        _janet.Register("g.dom.highlight", SafeJanet(args =>
        {
            if (args.Length < 1) throw new JanetException("highlight requires 1 argument: selector");
            var selector = args[0].AsString();
            int duration = 2000;
            string color = "red";
            if (args.Length > 1)
            {
                var opts = args[1];
                var val = GetOpt(opts, "duration");
                if (val.Type == JanetType.Number) duration = (int)val.AsNumber();
                
                val = GetOpt(opts, "color");
                if (val.Type == JanetType.String) color = val.AsString();
            }
            // The browser draws its own highlight colour, so :color is accepted but not applied.
            _ctx.Browser.HighlightAsync(selector, duration).GetAwaiter().GetResult();
            return Janet.Nil;
        }));
        _janet.Eval("(put g/dom :highlight g.dom.highlight)");
        
        _janet.Eval("(put g :dom g/dom)");
    }
    /// <summary>
    /// Registers g/elasticsearch on one ElasticsearchNamespace instance, created here and shared by
    /// every callback. All functions are positional: url comes first, and the optional user and
    /// password follow the required arguments, so their positions differ from function to function,
    /// e.g. (g.elasticsearch.get url index id user pass). Results are converted with
    /// ConvertToJanetValue, so maps come back with string keys.
    /// </summary>
    private void RegisterElasticsearchNamespace()
    {
        _janet.Eval("(def g/elasticsearch @{})");

        var ns = new Namespaces.ElasticsearchNamespace(_ctx, null);

        _janet.Register("g.elasticsearch.ping", SafeJanet(args =>
        {
            if (args.Length < 1) throw new JanetException("ping requires 1 argument: url");
            var url = args[0].AsString();
            var user = args.Length > 1 ? args[1].AsString() : null;
            var pass = args.Length > 2 ? args[2].AsString() : null;
            // A user or password given in positions 1 and 2 is read as text; when omitted, null
            // credentials are passed.
            return Janet.From(ns.ClusterPing(url, user, pass));
        }));

        _janet.Register("g.elasticsearch.diagnose", SafeJanet(args =>
        {
            if (args.Length < 1) throw new JanetException("diagnose requires 1 argument: url");
            var url = args[0].AsString();
            var user = args.Length > 1 ? args[1].AsString() : null;
            var pass = args.Length > 2 ? args[2].AsString() : null;
            var result = ns.DiagnoseConnection(url, user, pass);
            // The diagnosis result is converted as a whole, so nested dictionaries and lists come
            // back as nested tables and arrays.
            return ConvertToJanetValue(result);
        }));

        _janet.Register("g.elasticsearch.info", SafeJanet(args =>
        {
            if (args.Length < 1) throw new JanetException("info requires 1 argument: url");
            var url = args[0].AsString();
            var user = args.Length > 1 ? args[1].AsString() : null;
            var pass = args.Length > 2 ? args[2].AsString() : null;
            var result = ns.ClusterInfo(url, user, pass);
            return ConvertToJanetValue(result);
        }));

        _janet.Register("g.elasticsearch.createIndex", SafeJanet(args =>
        {
            if (args.Length < 2) throw new JanetException("createIndex requires 2 arguments: url, index");
            var url = args[0].AsString();
            var index = args[1].AsString();
            var user = args.Length > 2 ? args[2].AsString() : null;
            var pass = args.Length > 3 ? args[3].AsString() : null;
            // createIndex takes mappings and settings at positions 4 and 5, after user and
            // password; both are converted to plain CLR values before the call.
            var mappings = args.Length > 4 ? ConvertJanetValueToObject(args[4]) : null;
            var settings = args.Length > 5 ? ConvertJanetValueToObject(args[5]) : null;
            return Janet.From(ns.CreateIndex(url, index, user, pass, mappings, settings));
        }));

        _janet.Register("g.elasticsearch.deleteIndex", SafeJanet(args =>
        {
            if (args.Length < 2) throw new JanetException("deleteIndex requires 2 arguments: url, index");
            var url = args[0].AsString();
            var index = args[1].AsString();
            var user = args.Length > 2 ? args[2].AsString() : null;
            var pass = args.Length > 3 ? args[3].AsString() : null;
            return Janet.From(ns.DeleteIndex(url, index, user, pass));
        }));

        _janet.Register("g.elasticsearch.index", SafeJanet(args =>
        {
            if (args.Length < 3) throw new JanetException("index requires 3 arguments: url, index, document");
            var url = args[0].AsString();
            var index = args[1].AsString();
            var document = ConvertJanetValueToObject(args[2]);
            var user = args.Length > 3 ? args[3].AsString() : null;
            var pass = args.Length > 4 ? args[4].AsString() : null;
            // index takes the document at position 2, then user, password and an optional document
            // id at positions 3, 4 and 5.
            var id = args.Length > 5 ? args[5].AsString() : null;
            var result = ns.IndexDocument(url, index, document, user, pass, id);
            return ConvertToJanetValue(result);
        }));

        _janet.Register("g.elasticsearch.get", SafeJanet(args =>
        {
            if (args.Length < 3) throw new JanetException("get requires 3 arguments: url, index, id");
            var url = args[0].AsString();
            var index = args[1].AsString();
            var id = args[2].AsString();
            var user = args.Length > 3 ? args[3].AsString() : null;
            var pass = args.Length > 4 ? args[4].AsString() : null;
            var result = ns.GetDocument(url, index, id, user, pass);
            return ConvertToJanetValue(result);
        }));

        _janet.Register("g.elasticsearch.bulk", SafeJanet(args =>
        {
            if (args.Length < 3) throw new JanetException("bulk requires 3 arguments: url, index, documents");
            var url = args[0].AsString();
            var index = args[1].AsString();
            // Only arrays and tuples are accepted. Each element is converted on its own, so a
            // batch may mix tables and structs.
            if (args[2].Type != JanetType.Array && args[2].Type != JanetType.Tuple)
                throw new JanetException("bulk requires an array or tuple of documents");
            var documents = new List<object?>();
            foreach (var item in EnumerateJanetSequence(args[2]))
            {
                documents.Add(ConvertJanetValueToObject(item));
            }
            var user = args.Length > 3 ? args[3].AsString() : null;
            var pass = args.Length > 4 ? args[4].AsString() : null;
            var result = ns.BulkIndex(url, index, documents, user, pass);
            // The bulk result is reduced to its three counts in a table keyed "total",
            // "successful" and "failed".
            return MakeBulkResult(result.Total, result.Successful, result.Failed);
        }));

        _janet.Register("g.elasticsearch.search", SafeJanet(args =>
        {
            if (args.Length < 2) throw new JanetException("search requires at least 2 arguments: url, index");
            var url = args[0].AsString();
            var index = args[1].AsString();
            var user = args.Length > 2 ? args[2].AsString() : null;
            var pass = args.Length > 3 ? args[3].AsString() : null;
            // The query at position 4 is converted to CLR values and serialized with
            // Newtonsoft.Json, so keyword keys become JSON property names; without it the query is
            // the empty object "{}". from defaults to 0 and size to 20, both truncated to int.
            string query;
            if (args.Length > 4)
            {
                var queryObj = ConvertJanetValueToObject(args[4]);
                query = JsonConvert.SerializeObject(queryObj);
            }
            else
            {
                query = "{}";
            }
            int from = args.Length > 5 ? (int)args[5].AsNumber() : 0;
            int size = args.Length > 6 ? (int)args[6].AsNumber() : 20;
            var result = ns.Search(url, index, query, user, pass, from, size);
            return ConvertToJanetValue(result);
        }));

        _janet.Eval("(put g/elasticsearch :ping g.elasticsearch.ping)");
        _janet.Eval("(put g/elasticsearch :diagnose g.elasticsearch.diagnose)");
        _janet.Eval("(put g/elasticsearch :info g.elasticsearch.info)");
        _janet.Eval("(put g/elasticsearch :createIndex g.elasticsearch.createIndex)");
        _janet.Eval("(put g/elasticsearch :deleteIndex g.elasticsearch.deleteIndex)");
        _janet.Eval("(put g/elasticsearch :index g.elasticsearch.index)");
        _janet.Eval("(put g/elasticsearch :get g.elasticsearch.get)");
        _janet.Eval("(put g/elasticsearch :bulk g.elasticsearch.bulk)");
        _janet.Eval("(put g/elasticsearch :search g.elasticsearch.search)");

        _janet.Eval("(put g :elasticsearch g/elasticsearch)");
    }

    /// <summary>
    /// Builds the bulk summary with the same string-cast keys used by the other result tables in
    /// this class; each count becomes a Janet number.
    /// </summary>
    private static Janet MakeBulkResult(int total, int successful, int failed)
    {
        var table = JanetTable.Create(0);
        table[(Janet)"total"] = Janet.From(total);
        table[(Janet)"successful"] = Janet.From(successful);
        table[(Janet)"failed"] = Janet.From(failed);
        return table;
    }
    /// <summary>
    /// Registers g/history over the network capture service's navigation log. Each call looks the
    /// service up through GetNetworkCapture, so a missing service raises an error when the function
    /// is used rather than during registration.
    /// </summary>
    private void RegisterHistoryNamespace()
    {
        _janet.Eval("(def g/history @{})");

        _janet.Register("g.history.search", SafeJanet(args =>
        {
            var capture = GetNetworkCapture();
            // Each filter position is used only when its value has the expected type. Passing nil
            // or a value of another type skips that filter, so a wrongly typed argument broadens
            // the search instead of failing.
            // Navigations carry no method, so the method position (args[1]) filters nothing.
            int? statusCode = args.Length > 2 && args[2].Type == JanetType.Number ? (int)args[2].AsNumber() : null;
            // Positions are a url text filter (0), a second text filter (3) and a limit (4,
            // default 50). The status filter from position 2 is applied here to the entries
            // SearchNavigation returned, so fewer entries than the limit can come back. Each entry
            // becomes a table with string keys and a round-trip "o" timestamp.
            var entries = capture.SearchNavigation(
                args.Length > 0 && args[0].Type == JanetType.String ? args[0].AsString() : null,
                args.Length > 3 && args[3].Type == JanetType.String ? args[3].AsString() : null,
                args.Length > 4 && args[4].Type == JanetType.Number ? (int)args[4].AsNumber() : 50)
                .Where(entry => statusCode == null || entry.HttpStatusCode == statusCode);
            return ConvertToJanetValue(entries.Select(entry => new Dictionary<string, object?>
            {
                ["id"] = entry.Id,
                ["url"] = entry.Url,
                ["title"] = entry.Title,
                ["statusCode"] = entry.HttpStatusCode,
                ["navigationType"] = entry.NavigationType.ToString(),
                ["tabId"] = entry.TabId,
                ["tabName"] = entry.TabName,
                ["timestamp"] = entry.Timestamp.ToString("o"),
                ["referrer"] = entry.Referrer
            }).ToArray());
        }));

        // count and clear act only on the navigation log, through NavigationCount and
        // ClearNavigation, not on the traffic log that g.network reads.
        _janet.Register("g.history.count", SafeJanet(_ =>
            Janet.From((double)GetNetworkCapture().NavigationCount())));

        _janet.Register("g.history.clear", SafeJanet(_ =>
        {
            GetNetworkCapture().ClearNavigation();
            return Janet.Nil;
        }));

        _janet.Eval("(put g/history :search g.history.search)");
        _janet.Eval("(put g/history :count g.history.count)");
        _janet.Eval("(put g/history :clear g.history.clear)");

        _janet.Eval("(put g :history g/history)");
    }
    /// <summary>
    /// Registers g/host, read-only views of host metadata and of the feature policy. Each callback
    /// resolves its service when called, so a script gets an error only from a function whose
    /// service is missing.
    /// </summary>
    private void RegisterHostNamespace()
    {
        _janet.Eval("(def g/host @{})");

        _janet.Register("g.host.info", SafeJanet(_ =>
        {
            // Raises when the context carries no host information; otherwise the projection's
            // dictionary becomes a table.
            var info = _ctx.HostInfo ?? throw new InvalidOperationException("Host metadata is not available.");
            return ConvertToJanetValue(HostFeatureScriptProjection.HostInfoToDictionary(info));
        }));

        _janet.Register("g.host.features", SafeJanet(_ =>
        {
            // Every feature the policy reports becomes one table in the returned array, through
            // the same projection that feature uses.
            var features = RequireHostFeaturePolicy().GetFeatures()
                .Select(HostFeatureScriptProjection.FeatureToDictionary)
                .ToArray();
            return ConvertToJanetValue(features);
        }));

        // feature, isAvailable and require all demand a string name. isAvailable returns a
        // boolean, while require returns nil and leaves any failure to the policy's Require.
        _janet.Register("g.host.feature", SafeJanet(args =>
        {
            if (args.Length < 1 || args[0].Type != JanetType.String)
            {
                throw new JanetException("feature requires a string feature name");
            }

            var availability = RequireHostFeaturePolicy().GetFeature(args[0].AsString());
            return ConvertToJanetValue(HostFeatureScriptProjection.FeatureToDictionary(availability));
        }));

        _janet.Register("g.host.isAvailable", SafeJanet(args =>
        {
            if (args.Length < 1 || args[0].Type != JanetType.String)
            {
                throw new JanetException("isAvailable requires a string feature name");
            }

            return Janet.From(RequireHostFeaturePolicy().IsAvailable(args[0].AsString()));
        }));

        _janet.Register("g.host.require", SafeJanet(args =>
        {
            if (args.Length < 1 || args[0].Type != JanetType.String)
            {
                throw new JanetException("require requires a string feature name");
            }

            RequireHostFeaturePolicy().Require(args[0].AsString());
            return Janet.Nil;
        }));

        _janet.Eval("(put g/host :info g.host.info)");
        _janet.Eval("(put g/host :features g.host.features)");
        _janet.Eval("(put g/host :feature g.host.feature)");
        _janet.Eval("(put g/host :isAvailable g.host.isAvailable)");
        _janet.Eval("(put g/host :require g.host.require)");
        _janet.Eval("(put g :host g/host)");
    }

    private IHostFeaturePolicy RequireHostFeaturePolicy() =>
        _ctx.HostFeatures ?? throw new InvalidOperationException("Host feature policy is not available.");
    /// <summary>
    /// Registers g/html, which holds a single HTML-to-Markdown converter.
    /// </summary>
    private void RegisterHtmlNamespace()
    {
        _janet.Eval("(def g/html @{})");

        _janet.Register("g.html.toMarkdown", SafeJanet(args =>
        {
            if (args.Length < 1 || args[0].Type != JanetType.String)
            {
                throw new JanetException("toMarkdown requires a string HTML parameter");
            }

            var html = args[0].AsString();
            // Conversion failures are rethrown with a prefixed message, which SafeJanet then
            // rewraps as InvalidOperationException, so the script sees "HTML to Markdown
            // conversion failed: " followed by the original message.
            try
            {
                return Janet.From(HtmlConvert.ToMarkdown(html));
            }
            catch (Exception ex)
            {
                throw new JanetException($"HTML to Markdown conversion failed: {ex.Message}");
            }
        }));

        _janet.Eval("(put g/html :toMarkdown g.html.toMarkdown)");
        _janet.Eval("(put g :html g/html)");
    }
    /// <summary>
    /// Registers g/http around one HttpNamespace, built here with its own NavNamespace. The only
    /// script function takes a single options table and returns a response table.
    /// </summary>
    private void RegisterHttpNamespace()
    {
        _janet.Eval("(def g/http @{})");

        var httpNs = new Namespaces.HttpNamespace(_ctx, new Namespaces.NavNamespace(_ctx));

        _janet.Register("g.http.makeHttpRequest", SafeJanet(args =>
        {
            if (args.Length < 1)
                throw new InvalidOperationException("Options argument required");

            var opts = args[0];
            var options = new HttpRequestOptions();

            // url must be a non-empty string. method, body and timeout are optional, and a method
            // that is not a string, or is empty, leaves the HttpRequestOptions default in place.
            var url = GetStringOpt(opts, "url");
            if (string.IsNullOrEmpty(url))
                throw new InvalidOperationException("url is required");
            options.Url = url;

            var method = GetStringOpt(opts, "method");
            if (!string.IsNullOrEmpty(method))
                options.Method = method;

            options.Body = GetStringOpt(opts, "body");

            var timeout = GetOpt(opts, "timeout");
            if (timeout.Type == JanetType.Number)
                options.Timeout = (int)timeout.AsNumber();

            // Headers must be a table or struct. After conversion only string values are kept, so
            // {:X-Count 3} drops the header while {:X-Count "3"} sends it. Keyword keys become
            // their text, e.g. :Accept becomes "Accept".
            var headers = GetOpt(opts, "headers");
            if (headers.Type == JanetType.Table || headers.Type == JanetType.Struct)
            {
                var dict = ConvertJanetValueToObject(headers) as Dictionary<string, object?>;
                if (dict != null)
                {
                    options.Headers = new Dictionary<string, string>();
                    foreach (var kvp in dict)
                    {
                        if (kvp.Value is string strVal)
                            options.Headers[kvp.Key] = strVal;
                    }
                }
            }

            try
            {
                // The namespace returns a dictionary, and each field is copied only when it has
                // the expected CLR type: status only as an int, statusText and body only as
                // strings, headers only as Dictionary<string, string>. A field of another type is
                // left out of the response table.
                var result = httpNs.makeHttpRequest(options).GetAwaiter().GetResult();

                var resultTable = JanetTable.Create(0);
                if (result.TryGetValue("status", out var status) && status is int statusInt)
                    resultTable[(Janet)"status"] = Janet.From(statusInt);
                if (result.TryGetValue("statusText", out var statusText))
                    if (statusText is string st)
                        resultTable[(Janet)"statusText"] = Janet.From(st);
                if (result.TryGetValue("body", out var body))
                    if (body is string b)
                        resultTable[(Janet)"body"] = Janet.From(b);
                if (result.TryGetValue("headers", out var responseHeaders))
                {
                    if (responseHeaders is Dictionary<string, string> headerDict)
                    {
                        var headerTable = JanetTable.Create(0);
                        foreach (var kvp in headerDict)
                            headerTable[(Janet)kvp.Key] = Janet.From(kvp.Value);
                        resultTable[(Janet)"headers"] = headerTable;
                    }
                }
                return resultTable;
            }
            catch (Exception ex)
            {
                // Rewraps the exception keeping only its message, which is what SafeJanet would
                // also do.
                throw new InvalidOperationException(ex.Message);
            }
        }));

        _janet.Eval("(put g/http :makeHttpRequest g.http.makeHttpRequest)");
        _janet.Eval("(put g :http g/http)");
    }
    /// <summary>
    /// Registers g/intercept for request interception. Rule management works from any script.
    /// getRequest, continue, respond and abort act on the pending request stored under the current
    /// TaskId, so they only succeed in a script run for an intercepted request.
    /// </summary>
    private void RegisterInterceptNamespace()
    {
        _janet.Eval("(def g/intercept @{})");

        _janet.Register("g.intercept.enable", SafeJanet(args =>
        {
            if (_ctx.Interception == null)
                throw new InvalidOperationException("Interception service not available");
            // enable, disable and clearRules return true after the service call; each raises when
            // the context has no interception service.
            _ctx.Interception.Enable();
            return Janet.True;
        }));

        _janet.Register("g.intercept.disable", SafeJanet(args =>
        {
            if (_ctx.Interception == null)
                throw new InvalidOperationException("Interception service not available");
            _ctx.Interception.Disable();
            return Janet.True;
        }));

        // isEnabled returns false instead of raising when no interception service exists, unlike
        // the other functions here.
        _janet.Register("g.intercept.isEnabled", SafeJanet(args =>
        {
            if (_ctx.Interception == null)
                return Janet.False;
            return Janet.From(_ctx.Interception.IsEnabled);
        }));

        _janet.Register("g.intercept.addRule", SafeJanet(args =>
        {
            if (args.Length < 2 || args[0].Type != JanetType.String || args[1].Type != JanetType.String)
                throw new InvalidOperationException("Usage: (g.intercept.addRule \"*.js\" \"script.janet\")");
            if (_ctx.Interception == null)
                throw new InvalidOperationException("Interception service not available");

            var pattern = args[0].AsString();
            var scriptPath = args[1].AsString();
            var options = new Dictionary<string, string>();

            // Values in the options table are flattened to strings (non-strings through ToString,
            // nil values skipped), but only "method" is read from them when the rule is built.
            // Every rule added here uses the Script action.
            if (args.Length > 2 && (args[2].Type == JanetType.Table || args[2].Type == JanetType.Struct))
            {
                var optTable = ConvertJanetValueToObject(args[2]) as Dictionary<string, object?>;
                if (optTable != null)
                {
                    foreach (var kvp in optTable)
                    {
                        if (kvp.Value is string sv)
                            options[kvp.Key] = sv;
                        else if (kvp.Value is not null)
                            options[kvp.Key] = kvp.Value.ToString() ?? "";
                    }
                }
            }

            var ruleId = _ctx.Interception.AddRule(new InterceptionRule
            {
                UrlPattern = pattern,
                ScriptPath = scriptPath,
                Action = InterceptionAction.Script,
                Method = options.GetValueOrDefault("method")
            });
            // Returns the service's rule id, which removeRule accepts back.
            return Janet.From(ruleId);
        }));

        _janet.Register("g.intercept.removeRule", SafeJanet(args =>
        {
            if (args.Length < 1 || args[0].Type != JanetType.String)
                throw new InvalidOperationException("Usage: (g.intercept.removeRule \"rule-id\")");
            if (_ctx.Interception == null)
                throw new InvalidOperationException("Interception service not available");
            // Returns whatever RemoveRule reports for the given id.
            return Janet.From(_ctx.Interception.RemoveRule(args[0].AsString()));
        }));

        _janet.Register("g.intercept.clearRules", SafeJanet(args =>
        {
            if (_ctx.Interception == null)
                throw new InvalidOperationException("Interception service not available");
            _ctx.Interception.ClearRules();
            return Janet.True;
        }));

        _janet.Register("g.intercept.listRules", SafeJanet(args =>
        {
            if (_ctx.Interception == null)
                throw new InvalidOperationException("Interception service not available");
            var rules = _ctx.Interception.GetRules();
            var array = JanetArray.Create(0);
            // Each rule becomes a table. method and scriptPath appear only when they are set, and
            // the action name is lower-cased, e.g. Script becomes "script".
            foreach (var rule in rules)
            {
                var table = JanetTable.Create(0);
                table[(Janet)"id"] = Janet.From(rule.Id);
                table[(Janet)"urlPattern"] = Janet.From(rule.UrlPattern);
                if (rule.Method != null)
                    table[(Janet)"method"] = Janet.From(rule.Method);
                table[(Janet)"action"] = Janet.From(rule.Action.ToString().ToLowerInvariant());
                if (rule.ScriptPath != null)
                    table[(Janet)"scriptPath"] = Janet.From(rule.ScriptPath);
                array.Add(table);
            }
            return array;
        }));

        _janet.Register("g.intercept.getRequest", SafeJanet(args =>
        {
            if (_ctx.Interception == null)
                throw new InvalidOperationException("Interception service not available");
            var taskId = _ctx.TaskId;
            if (taskId == null)
                throw new InvalidOperationException("Not inside an intercept script handler");
            // Looks up the request waiting for this task. The header table uses the request's own
            // header names as string keys, and postData and resourceType appear only when present.
            var request = _ctx.Interception.GetPendingRequest(taskId);
            if (request == null)
                throw new InvalidOperationException("No pending intercept request for this task");

            var table = JanetTable.Create(0);
            table[(Janet)"url"] = Janet.From(request.Url);
            table[(Janet)"method"] = Janet.From(request.Method);

            var headerTable = JanetTable.Create(0);
            foreach (var kvp in request.Headers)
                headerTable[(Janet)kvp.Key] = Janet.From(kvp.Value);
            table[(Janet)"headers"] = headerTable;

            if (request.PostData != null)
                table[(Janet)"postData"] = Janet.From(request.PostData);

            if (request.ResourceType != null)
                table[(Janet)"resourceType"] = Janet.From(request.ResourceType);

            return table;
        }));

        _janet.Register("g.intercept.continue", SafeJanet(args =>
        {
            if (_ctx.Interception == null)
                throw new InvalidOperationException("Interception service not available");
            var taskId = _ctx.TaskId;
            if (taskId == null)
                throw new InvalidOperationException("Not inside an intercept script handler");

            Dictionary<string, string>? headersOverride = null;
            string? urlOverride = null;

            // Optional overrides are a string url and a headers table whose string values are
            // passed on. SignalContinue returns false when no request is pending for this task,
            // and that becomes an error.
            if (args.Length > 0)
            {
                var opts = args[0];
                var urlVal = GetOpt(opts, "url");
                if (urlVal.Type == JanetType.String)
                    urlOverride = urlVal.AsString();
                var headersVal = GetOpt(opts, "headers");
                if (headersVal.Type == JanetType.Table || headersVal.Type == JanetType.Struct)
                {
                    headersOverride = ParseStringDict(headersVal);
                }
            }

            var signaled = _ctx.Interception.SignalContinue(taskId, headersOverride, urlOverride);
            if (!signaled)
                throw new InvalidOperationException("No pending intercept request for this task");
            return Janet.True;
        }));

        _janet.Register("g.intercept.respond", SafeJanet(args =>
        {
            if (args.Length < 1 || (args[0].Type != JanetType.Table && args[0].Type != JanetType.Struct))
                throw new InvalidOperationException("Usage: (g.intercept.respond {:status 200 :body \"...\" :headers {...} :contentType \"...\"})");
            if (_ctx.Interception == null)
                throw new InvalidOperationException("Interception service not available");
            var taskId = _ctx.TaskId;
            if (taskId == null)
                throw new InvalidOperationException("Not inside an intercept script handler");

            var opts = args[0];
            // Each field of the mock response is set only when its value has the expected type;
            // the rest keep the InterceptMockResponse defaults.
            var response = new InterceptMockResponse();
            var statusVal = GetOpt(opts, "status");
            if (statusVal.Type == JanetType.Number)
                response.Status = (int)statusVal.AsNumber();
            var bodyVal = GetOpt(opts, "body");
            if (bodyVal.Type == JanetType.String)
                response.Body = bodyVal.AsString();
            var contentTypeVal = GetOpt(opts, "contentType");
            if (contentTypeVal.Type == JanetType.String)
                response.ContentType = contentTypeVal.AsString();
            var headersVal = GetOpt(opts, "headers");
            if (headersVal.Type == JanetType.Table || headersVal.Type == JanetType.Struct)
                response.Headers = ParseStringDict(headersVal);

            // Content-Type is written last, so a :contentType value overrides a Content-Type entry
            // in :headers. Without any headers, an empty dictionary is sent.
            var headers = response.Headers ?? new Dictionary<string, string>();
            if (response.ContentType != null) headers["Content-Type"] = response.ContentType;
            var signaled = _ctx.Interception.SignalRespond(taskId, response.Status, headers, response.Body);
            if (!signaled)
                throw new InvalidOperationException("No pending intercept request for this task");
            return Janet.True;
        }));

        _janet.Register("g.intercept.abort", SafeJanet(args =>
        {
            if (_ctx.Interception == null)
                throw new InvalidOperationException("Interception service not available");
            var taskId = _ctx.TaskId;
            if (taskId == null)
                throw new InvalidOperationException("Not inside an intercept script handler");

            string? errorReason = null;
            // Accepts either a bare reason string or a table with :errorReason; any other argument
            // type sends a null reason.
            if (args.Length > 0)
            {
                if (args[0].Type == JanetType.String)
                    errorReason = args[0].AsString();
                else if (args[0].Type == JanetType.Table || args[0].Type == JanetType.Struct)
                {
                    var opts = args[0];
                    var reasonVal = GetOpt(opts, "errorReason");
                    if (reasonVal.Type == JanetType.String)
                        errorReason = reasonVal.AsString();
                }
            }

            var signaled = _ctx.Interception.SignalAbort(taskId, errorReason);
            if (!signaled)
                throw new InvalidOperationException("No pending intercept request for this task");
            return Janet.True;
        }));

        _janet.Eval("(put g/intercept :enable g.intercept.enable)");
        _janet.Eval("(put g/intercept :disable g.intercept.disable)");
        _janet.Eval("(put g/intercept :isEnabled g.intercept.isEnabled)");
        _janet.Eval("(put g/intercept :addRule g.intercept.addRule)");
        _janet.Eval("(put g/intercept :removeRule g.intercept.removeRule)");
        _janet.Eval("(put g/intercept :clearRules g.intercept.clearRules)");
        _janet.Eval("(put g/intercept :listRules g.intercept.listRules)");
        _janet.Eval("(put g/intercept :getRequest g.intercept.getRequest)");
        _janet.Eval("(put g/intercept :continue g.intercept.continue)");
        _janet.Eval("(put g/intercept :respond g.intercept.respond)");
        _janet.Eval("(put g/intercept :abort g.intercept.abort)");
        _janet.Eval("(put g :intercept g/intercept)");
    }

    /// <summary>
    /// Converts a Janet table or struct into string pairs, dropping non-string values without
    /// error. Input that is not a table or struct gives an empty dictionary.
    /// </summary>
    private static Dictionary<string, string> ParseStringDict(Janet val)
    {
        var result = new Dictionary<string, string>();
        var dict = ConvertJanetValueToObject(val) as Dictionary<string, object?>;
        if (dict != null)
        {
            foreach (var kvp in dict)
            {
                if (kvp.Value is string sv)
                    result[kvp.Key] = sv;
            }
        }
        return result;
    }
    /// <summary>
    /// Registers g/layout for arranging documents in panes. Every call resolves the layout service
    /// through GetLayout and raises when none is configured.
    /// </summary>
    private void RegisterLayoutNamespace()
    {
        _janet.Eval("(def g/layout @{})");

        _janet.Register("g.layout.single", SafeJanet(args =>
        {
            GetLayout().ApplySingleLayout();
            return Janet.Nil;
        }));

        _janet.Register("g.layout.horizontal", SafeJanet(args =>
        {
            GetLayout().ApplyHorizontalLayout();
            return Janet.Nil;
        }));

        _janet.Register("g.layout.vertical", SafeJanet(args =>
        {
            GetLayout().ApplyVerticalLayout();
            return Janet.Nil;
        }));

        _janet.Register("g.layout.quad", SafeJanet(args =>
        {
            GetLayout().ApplyQuadLayout();
            return Janet.Nil;
        }));

        _janet.Register("g.layout.grid", SafeJanet(args =>
        {
            if (args.Length < 2) throw new JanetException("grid requires 2 arguments: columns, rows");
            // The script passes columns first and rows second, while ApplyGridLayout receives rows
            // first; e.g. (g.layout.grid 3 2) calls ApplyGridLayout(2, 3). Both numbers are
            // truncated to int.
            int columns = (int)args[0].AsNumber();
            int rows = (int)args[1].AsNumber();
            GetLayout().ApplyGridLayout(rows, columns);
            return Janet.Nil;
        }));

        _janet.Register("g.layout.moveToPane", SafeJanet(args =>
        {
            if (args.Length < 2) throw new JanetException("moveToPane requires 2 arguments: documentId, paneIndex");
            // Pane indexes are truncated to int before being passed on, in both moveToPane and
            // focusPane.
            string documentId = args[0].AsString()!;
            int paneIndex = (int)args[1].AsNumber();
            GetLayout().MoveDocumentToPane(documentId, paneIndex);
            return Janet.Nil;
        }));

        _janet.Register("g.layout.focusPane", SafeJanet(args =>
        {
            if (args.Length < 1) throw new JanetException("focusPane requires 1 argument: paneIndex");
            int paneIndex = (int)args[0].AsNumber();
            GetLayout().FocusPane(paneIndex);
            return Janet.Nil;
        }));

        _janet.Register("g.layout.getPanes", SafeJanet(args =>
        {
            var panes = GetLayout().GetPanes();
            var array = JanetArray.Create(0);
            // Each pane becomes a table with its index as a Janet number and a documentIds array.
            foreach (var pane in panes)
            {
                var table = JanetTable.Create(0);
                table[(Janet)"index"] = Janet.From((double)pane.Index);
                var docsArray = JanetArray.Create(0);
                foreach (var docId in pane.DocumentIds)
                    docsArray.Add(Janet.From(docId));
                table[(Janet)"documentIds"] = docsArray;
                array.Add(table);
            }
            return array;
        }));

        _janet.Register("g.layout.arrange", SafeJanet(args =>
        {
            if (args.Length < 1) throw new JanetException("arrange requires an array of document IDs");
            var ids = new List<string>();
            // Only string entries of an array or tuple are kept. Any other argument type arranges
            // an empty list rather than raising.
            var arg = args[0];
            if (arg.Type == JanetType.Array)
            {
                using var arr = arg.AsArray();
                foreach (var item in arr)
                    if (item.Type == JanetType.String) ids.Add(item.AsString()!);
            }
            else if (arg.Type == JanetType.Tuple)
            {
                using var tpl = arg.AsTuple();
                foreach (var item in tpl)
                    if (item.Type == JanetType.String) ids.Add(item.AsString()!);
            }
            GetLayout().ArrangeDocuments(ids.ToArray());
            return Janet.Nil;
        }));

        _janet.Register("g.layout.arrangeByPattern", SafeJanet(args =>
        {
            if (args.Length < 1) throw new JanetException("arrangeByPattern requires a pattern argument");
            var pattern = args[0].AsString()!;
            GetLayout().ArrangeByPattern(pattern);
            return Janet.Nil;
        }));

        _janet.Eval("(put g/layout :single g.layout.single)");
        _janet.Eval("(put g/layout :horizontal g.layout.horizontal)");
        _janet.Eval("(put g/layout :vertical g.layout.vertical)");
        _janet.Eval("(put g/layout :quad g.layout.quad)");
        _janet.Eval("(put g/layout :grid g.layout.grid)");
        _janet.Eval("(put g/layout :moveToPane g.layout.moveToPane)");
        _janet.Eval("(put g/layout :focusPane g.layout.focusPane)");
        _janet.Eval("(put g/layout :getPanes g.layout.getPanes)");
        _janet.Eval("(put g/layout :arrange g.layout.arrange)");
        _janet.Eval("(put g/layout :arrangeByPattern g.layout.arrangeByPattern)");

        _janet.Eval("(put g :layout g/layout)");
    }

    private IDocumentLayoutService GetLayout() => _ctx.Layout
        ?? throw new InvalidOperationException("Layout service not available");
    /// <summary>
    /// Registers g/llm. promptLocalLlm takes positional arguments, and each later group is read
    /// only when the call supplies enough arguments: positions 1 to 6 need 7 arguments, positions 7
    /// to 9 need 10, and position 10 needs 11. For example, a call with 8 arguments reads positions
    /// 1 to 6 and ignores position 7.
    /// </summary>
    private void RegisterLlmNamespace()
    {
        _janet.Eval("(def g/llm @{})");

        _janet.Register("g.llm.promptLocalLlm", SafeJanet(args =>
        {
            if (args.Length < 1) throw new JanetException("promptLocalLlm requires at least 1 argument: prompt");

            var prompt = args[0].AsString()!;
            string? systemPrompt = null;
            string? model = null;
            string? keepAlive = null;
            // The output schema defaults to the JSON text null. A supplied schema value is
            // converted to CLR values and serialized with Newtonsoft.Json.
            var outputSchema = "null";
            int? topK = null, seed = null, maxTokens = null;
            double? topP = null, minP = null, temperature = null;

            if (args.Length >= 7)
            {
                if (args[1].Type != JanetType.Nil) systemPrompt = args[1].AsString();
                if (args[2].Type != JanetType.Nil) model = args[2].AsString();

                // topK, when supplied, must be greater than zero; zero or a negative value raises
                // ArgumentException.
                if (args[3].Type != JanetType.Nil)
                {
                    topK = ReadOptionalLlmInteger(args[3], "topK");
                    if (topK <= 0) throw new ArgumentException("Option 'topK' must be greater than 0.", nameof(args));
                }

                if (args[4].Type != JanetType.Nil) topP = ReadOptionalLlmNumber(args[4], "topP");
                if (args[5].Type != JanetType.Nil) keepAlive = args[5].AsString();

                if (args[6].Type != JanetType.Nil)
                {
                    outputSchema = JsonConvert.SerializeObject(
                        ConvertJanetValueToObject(args[6]));
                }
            }

            if (args.Length >= 10)
            {
                if (args[7].Type != JanetType.Nil)
                {
                    minP = ReadOptionalLlmNumber(args[7], "minP");
                }

                seed = ReadOptionalLlmInteger(args[8], "seed");

                if (args[9].Type != JanetType.Nil)
                {
                    temperature = ReadOptionalLlmNumber(args[9], "temperature");
                }
            }

            if (args.Length >= 11)
            {
                if (args[10].Type != JanetType.Nil)
                {
                    maxTokens = ReadOptionalLlmInteger(args[10], "maxTokens");
                    // maxTokens, when supplied, must also be greater than zero.
                    if (maxTokens <= 0)
                    {
                        throw new ArgumentException("Option 'maxTokens' must be greater than 0.", nameof(args));
                    }
                }
            }

            var request = new Talletix.Scripting.Dtos.LocalLlmInferenceRequest
            {
                Prompt = prompt,
                SystemPrompt = systemPrompt,
                Model = model,
                TopK = topK,
                TopP = topP,
                MinP = minP,
                Seed = seed,
                Temperature = temperature,
                KeepAlive = keepAlive,
                OutputSchemaJson = outputSchema,
                MaxTokens = maxTokens
            };

            // The availability guard runs only after the arguments are parsed, so bad arguments
            // are reported before a missing llm integration is.
            ScriptIntegrationAvailabilityGuard.EnsureAvailable(_ctx, "llm");

            // Cancels any token source left from an earlier prompt before replacing it. The
            // finally block below clears the field, so abortLocalLlm has nothing to cancel once
            // this call has returned.
            _ollamaCts?.Cancel();
            _ollamaCts = new CancellationTokenSource();

            try
            {
                var result = _ctx.Llm!.ChatAsync(request, _ollamaCts.Token)
                    .GetAwaiter().GetResult();
                return Janet.From(result);
            }
            catch (OperationCanceledException)
            {
                // A cancelled prompt returns nil to the script instead of raising.
                return Janet.Nil;
            }
            finally
            {
                _ollamaCts?.Dispose();
                _ollamaCts = null;
            }
        }));

        _janet.Register("g.llm.abortLocalLlm", SafeJanet(args =>
        {
            ScriptIntegrationAvailabilityGuard.EnsureAvailable(_ctx, "llm");
            _ollamaCts?.Cancel();
            return Janet.Nil;
        }));

        _janet.Register("g.llm.getLocalLlmModels", SafeJanet(args =>
        {
            ScriptIntegrationAvailabilityGuard.EnsureAvailable(_ctx, "llm");
            // Listing models needs an Llm service that also implements ILlmModelCatalog. The call
            // uses the running script's token, or a default token when there is no run in
            // progress.
            var catalog = _ctx.Llm as ILlmModelCatalog;
            if (catalog == null)
                throw new InvalidOperationException(
                    "Model listing requires Ollama provider");

            var models = catalog.GetInstalledModelsAsync(_cts?.Token ?? default)
                                 .GetAwaiter().GetResult();

            var array = JanetArray.Create(0);
            foreach (var model in models)
            {
                var table = JanetTable.Create(0);
                table[(Janet)"name"] = Janet.From(model.Name);
                // The size becomes a Janet number and ModifiedAt a round-trip "o" string.
                table[(Janet)"size"] = Janet.From((double)model.Size);
                table[(Janet)"digest"] = Janet.From(model.Digest);
                table[(Janet)"modifiedAt"] = Janet.From(model.ModifiedAt.ToString("o"));
                array.Add(table);
            }
            return array;
        }));

        // claudeCode is bound directly to ScriptMcpMethodDispatch.ClaudeAsync and is still wrapped
        // by SafeJanet.
        _janet.Register("g.llm.claudeCode", SafeJanet(
            ScriptMcpMethodDispatch.ClaudeAsync));

        _janet.Eval("(put g/llm :promptLocalLlm g.llm.promptLocalLlm)");
        _janet.Eval("(put g/llm :abortLocalLlm g.llm.abortLocalLlm)");
        _janet.Eval("(put g/llm :getLocalLlmModels g.llm.getLocalLlmModels)");
        _janet.Eval("(put g/llm :claudeCode g.llm.claudeCode)");
        _janet.Eval("(put g :llm g/llm)");
    }

    /// <summary>
    /// Reads a numeric option by key from an options table or struct. Absent or nil gives null; a
    /// non-number, NaN or an infinite value raises ArgumentException naming the option.
    /// </summary>
    private double? ReadOptionalLlmNumber(Janet options, string name)
    {
        var value = GetOpt(options, name);
        if (value.Type == JanetType.Nil) return null;
        if (value.Type != JanetType.Number)
            throw new ArgumentException($"Option '{name}' must be a finite number.", name);

        var number = value.AsNumber();
        if (!double.IsFinite(number))
            throw new ArgumentException($"Option '{name}' must be a finite number.", name);
        return number;
    }
    /// <summary>
    /// Registers g/mongodb. Every function first applies the access policy, then fetches the
    /// MongoDB service, resolves the connection string from the connection name in the first
    /// argument and passes the running script's token. Arguments are positional (connection,
    /// collection, then values specific to the operation), and each result comes back as a
    /// two-element array [value nil].
    /// </summary>
    private void RegisterMongodbNamespace()
    {
        _janet.Eval("(def g/mongodb @{})");
        _janet.Register("g.mongodb.find", SafeJanet(args =>
        {
            CheckMongodbMcpAccess();
            var service = GetMongodbService();
            // Filter, sort and projection are optional and serialized with allowEmpty: true, so an
            // empty table is accepted for each. skip and limit are truncated to int when given.
            return MongodbSuccess(service.Find(new MongodbQueryRequest
            {
                ConnectionName = args.Length > 0 ? args[0].AsString()! : null!,
                CollectionName = args.Length > 1 ? args[1].AsString()! : null!,
                FilterJson = args.Length > 2 ? service.SerializeDocument(GetOptionalJanetObject(args, 2), allowEmpty: true) : null,
                SortJson = args.Length > 3 ? service.SerializeDocument(GetOptionalJanetObject(args, 3), allowEmpty: true) : null,
                ProjectJson = args.Length > 4 ? service.SerializeDocument(GetOptionalJanetObject(args, 4), allowEmpty: true) : null,
                Skip = args.Length > 5 ? (int)args[5].AsNumber() : null,
                Limit = args.Length > 6 ? (int)args[6].AsNumber() : null
            }, ResolveMongodbConnectionString(args[0].AsString()!), CurrentMongodbCancellationToken()));
        }));
        _janet.Register("g.mongodb.findOne", SafeJanet(args =>
        {
            CheckMongodbMcpAccess();
            var service = GetMongodbService();
            return MongodbSuccess(service.FindOne(new MongodbQueryRequest
            {
                ConnectionName = args.Length > 0 ? args[0].AsString()! : null!,
                CollectionName = args.Length > 1 ? args[1].AsString()! : null!,
                FilterJson = args.Length > 2 ? service.SerializeDocument(GetOptionalJanetObject(args, 2), allowEmpty: true) : null,
                ProjectJson = args.Length > 3 ? service.SerializeDocument(GetOptionalJanetObject(args, 3), allowEmpty: true) : null,
                ThrowWhenNotFound = false
            }, ResolveMongodbConnectionString(args[0].AsString()!), CurrentMongodbCancellationToken()));
        }));
        _janet.Register("g.mongodb.insertOne", SafeJanet(args =>
        {
            CheckMongodbMcpAccess();
            var service = GetMongodbService();
            // The document at position 2 is required; a missing or nil value raises
            // ArgumentException with the text "MongoDB argument 2 is required".
            return MongodbSuccess(service.InsertOne(new MongodbDocumentWriteRequest
            {
                ConnectionName = args.Length > 0 ? args[0].AsString()! : null!,
                CollectionName = args.Length > 1 ? args[1].AsString()! : null!,
                DocumentJson = service.SerializeDocument(GetRequiredJanetObject(args, 2))
            }, ResolveMongodbConnectionString(args[0].AsString()!), CurrentMongodbCancellationToken()));
        }));
        _janet.Register("g.mongodb.insertMany", SafeJanet(args =>
        {
            CheckMongodbMcpAccess();
            var service = GetMongodbService();
            // Documents are converted with the PostgreSQL converter with literal booleans turned
            // off, so true stays a boolean. A nil document list raises "documents is required".
            return MongodbSuccess(service.InsertMany(new MongodbArrayWriteRequest
            {
                ConnectionName = args.Length > 0 ? args[0].AsString()! : null!,
                CollectionName = args.Length > 1 ? args[1].AsString()! : null!,
                DocumentsJson = service.SerializeDocumentArray(
                    JanetValueToPostgresObject(args[2], copyBooleanAsPostgresLiteral: false) ?? throw new ArgumentException("documents is required"))
            }, ResolveMongodbConnectionString(args[0].AsString()!), CurrentMongodbCancellationToken()));
        }));
        _janet.Register("g.mongodb.updateOne", SafeJanet(args =>
        {
            CheckMongodbMcpAccess();
            var service = GetMongodbService();
            // The filter at position 2 and the update at position 3 are both required; upsert at
            // position 4 is read as a boolean only when present and is false otherwise.
            return MongodbSuccess(service.UpdateOne(new MongodbUpdateRequest
            {
                ConnectionName = args.Length > 0 ? args[0].AsString()! : null!,
                CollectionName = args.Length > 1 ? args[1].AsString()! : null!,
                FilterJson = service.SerializeDocument(GetRequiredJanetObject(args, 2), allowEmpty: true),
                UpdateJson = service.SerializeDocument(GetRequiredJanetObject(args, 3)),
                Upsert = args.Length > 4 && args[4].AsBoolean()
            }, ResolveMongodbConnectionString(args[0].AsString()!), CurrentMongodbCancellationToken()));
        }));
        _janet.Register("g.mongodb.updateMany", SafeJanet(args =>
        {
            CheckMongodbMcpAccess();
            var service = GetMongodbService();
            // updateMany adds AllowUpdateAll at position 5, and deleteMany below takes AllowAll at
            // position 3; both are false when omitted.
            return MongodbSuccess(service.UpdateMany(new MongodbUpdateRequest
            {
                ConnectionName = args.Length > 0 ? args[0].AsString()! : null!,
                CollectionName = args.Length > 1 ? args[1].AsString()! : null!,
                FilterJson = service.SerializeDocument(GetRequiredJanetObject(args, 2), allowEmpty: true),
                UpdateJson = service.SerializeDocument(GetRequiredJanetObject(args, 3)),
                Upsert = args.Length > 4 && args[4].AsBoolean(),
                AllowUpdateAll = args.Length > 5 && args[5].AsBoolean()
            }, ResolveMongodbConnectionString(args[0].AsString()!), CurrentMongodbCancellationToken()));
        }));
        _janet.Register("g.mongodb.deleteOne", SafeJanet(args =>
        {
            CheckMongodbMcpAccess();
            var service = GetMongodbService();
            return MongodbSuccess(service.DeleteOne(new MongodbDeleteRequest
            {
                ConnectionName = args.Length > 0 ? args[0].AsString()! : null!,
                CollectionName = args.Length > 1 ? args[1].AsString()! : null!,
                FilterJson = service.SerializeDocument(GetRequiredJanetObject(args, 2), allowEmpty: true)
            }, ResolveMongodbConnectionString(args[0].AsString()!), CurrentMongodbCancellationToken()));
        }));
        _janet.Register("g.mongodb.deleteMany", SafeJanet(args =>
        {
            CheckMongodbMcpAccess();
            var service = GetMongodbService();
            return MongodbSuccess(service.DeleteMany(new MongodbDeleteRequest
            {
                ConnectionName = args.Length > 0 ? args[0].AsString()! : null!,
                CollectionName = args.Length > 1 ? args[1].AsString()! : null!,
                FilterJson = service.SerializeDocument(GetRequiredJanetObject(args, 2), allowEmpty: true),
                AllowAll = args.Length > 3 && args[3].AsBoolean()
            }, ResolveMongodbConnectionString(args[0].AsString()!), CurrentMongodbCancellationToken()));
        }));
        _janet.Register("g.mongodb.countDocuments", SafeJanet(args =>
        {
            CheckMongodbMcpAccess();
            var service = GetMongodbService();
            return MongodbSuccess(service.CountDocuments(new MongodbCountRequest
            {
                ConnectionName = args.Length > 0 ? args[0].AsString()! : null!,
                CollectionName = args.Length > 1 ? args[1].AsString()! : null!,
                FilterJson = args.Length > 2 ? service.SerializeDocument(GetOptionalJanetObject(args, 2), allowEmpty: true) : null
            }, ResolveMongodbConnectionString(args[0].AsString()!), CurrentMongodbCancellationToken()));
        }));
        _janet.Register("g.mongodb.listDatabases", SafeJanet(args =>
        {
            CheckMongodbMcpAccess();
            var service = GetMongodbService();
            // Database and collection listings pass only the connection name; the host field is
            // set to null and the connection comes from the resolved string.
            return MongodbSuccess(service.ListDatabases(new MongodbConnectionRequest
            {
                ConnectionName = args.Length > 0 ? args[0].AsString() : null,
                HostOrConnectionString = null!
            }, ResolveMongodbConnectionString(args[0].AsString()!), CurrentMongodbCancellationToken()));
        }));
        _janet.Register("g.mongodb.listCollections", SafeJanet(args =>
        {
            CheckMongodbMcpAccess();
            var service = GetMongodbService();
            return MongodbSuccess(service.ListCollections(new MongodbConnectionRequest
            {
                ConnectionName = args.Length > 0 ? args[0].AsString() : null,
                HostOrConnectionString = null!
            }, ResolveMongodbConnectionString(args[0].AsString()!), CurrentMongodbCancellationToken()));
        }));
        _janet.Register("g.mongodb.aggregate", SafeJanet(args =>
        {
            CheckMongodbMcpAccess();
            var service = GetMongodbService();
            // The pipeline at position 2 is converted like insertMany's documents and handed to
            // SerializeAggregatePipeline.
            return MongodbSuccess(service.Aggregate(new MongodbAggregateRequest
            {
                ConnectionName = args.Length > 0 ? args[0].AsString()! : null!,
                CollectionName = args.Length > 1 ? args[1].AsString()! : null!,
                Pipeline = service.SerializeAggregatePipeline(JanetValueToPostgresObject(args[2], copyBooleanAsPostgresLiteral: false))
            }, ResolveMongodbConnectionString(args[0].AsString()!), CurrentMongodbCancellationToken()));
        }));
        _janet.Register("g.mongodb.createIndex", SafeJanet(args =>
        {
            CheckMongodbMcpAccess();
            var service = GetMongodbService();
            // Index options at position 3 may set name, unique and expireAfterSeconds;
            // expireAfterSeconds is used only when it is a number.
            return MongodbSuccess(service.CreateIndex(new MongodbCreateIndexRequest
            {
                ConnectionName = args.Length > 0 ? args[0].AsString()! : null!,
                CollectionName = args.Length > 1 ? args[1].AsString()! : null!,
                KeysJson = service.SerializeDocument(GetRequiredJanetObject(args, 2)),
                IndexName = args.Length > 3 ? GetOpt(args[3], "name").AsString() : null,
                Unique = args.Length > 3 && GetOpt(args[3], "unique").AsBoolean(),
                ExpireAfterSeconds = args.Length > 3 && GetOpt(args[3], "expireAfterSeconds").Type == JanetType.Number
                    ? (int)GetOpt(args[3], "expireAfterSeconds").AsNumber() : null
            }, ResolveMongodbConnectionString(args[0].AsString()!), CurrentMongodbCancellationToken()));
        }));
        _janet.Register("g.mongodb.dropCollection", SafeJanet(args =>
        {
            CheckMongodbMcpAccess();
            var service = GetMongodbService();
            // AllowDrop comes from position 2 and is false when omitted.
            return MongodbSuccess(service.DropCollection(new MongodbDropCollectionRequest
            {
                ConnectionName = args.Length > 0 ? args[0].AsString()! : null!,
                CollectionName = args.Length > 1 ? args[1].AsString()! : null!,
                AllowDrop = args.Length > 2 && args[2].AsBoolean()
            }, ResolveMongodbConnectionString(args[0].AsString()!), CurrentMongodbCancellationToken()));
        }));
        _janet.Register("g.mongodb.replaceOne", SafeJanet(args =>
        {
            CheckMongodbMcpAccess();
            var service = GetMongodbService();
            return MongodbSuccess(service.ReplaceOne(new MongodbReplaceRequest
            {
                ConnectionName = args.Length > 0 ? args[0].AsString()! : null!,
                CollectionName = args.Length > 1 ? args[1].AsString()! : null!,
                FilterJson = service.SerializeDocument(GetRequiredJanetObject(args, 2), allowEmpty: true),
                ReplacementJson = service.SerializeDocument(GetRequiredJanetObject(args, 3)),
                Upsert = args.Length > 4 && args[4].AsBoolean()
            }, ResolveMongodbConnectionString(args[0].AsString()!), CurrentMongodbCancellationToken()));
        }));
        _janet.Register("g.mongodb.distinct", SafeJanet(args =>
        {
            CheckMongodbMcpAccess();
            var service = GetMongodbService();
            // distinct takes the field name at position 2 and an optional filter at position 3.
            return MongodbSuccess(service.Distinct(new MongodbDistinctRequest
            {
                ConnectionName = args.Length > 0 ? args[0].AsString()! : null!,
                CollectionName = args.Length > 1 ? args[1].AsString()! : null!,
                Field = args.Length > 2 ? args[2].AsString()! : null!,
                FilterJson = args.Length > 3 ? service.SerializeDocument(GetOptionalJanetObject(args, 3), allowEmpty: true) : null
            }, ResolveMongodbConnectionString(args[0].AsString()!), CurrentMongodbCancellationToken()));
        }));
        _janet.Register("g.mongodb.bulkWrite", SafeJanet(args =>
        {
            CheckMongodbMcpAccess();
            var service = GetMongodbService();
            // Bulk requests are converted like insertMany's documents; a nil request list raises
            // "requests is required".
            return MongodbSuccess(service.BulkWrite(new MongodbBulkWriteRequest
            {
                ConnectionName = args.Length > 0 ? args[0].AsString()! : null!,
                CollectionName = args.Length > 1 ? args[1].AsString()! : null!,
                RequestsJson = service.SerializeBulkWriteRequests(
                    JanetValueToPostgresObject(args[2], copyBooleanAsPostgresLiteral: false) ?? throw new ArgumentException("requests is required"))
            }, ResolveMongodbConnectionString(args[0].AsString()!), CurrentMongodbCancellationToken()));
        }));

        _janet.Eval("(put g/mongodb :find g.mongodb.find)");
        _janet.Eval("(put g/mongodb :findOne g.mongodb.findOne)");
        _janet.Eval("(put g/mongodb :insertOne g.mongodb.insertOne)");
        _janet.Eval("(put g/mongodb :insertMany g.mongodb.insertMany)");
        _janet.Eval("(put g/mongodb :updateOne g.mongodb.updateOne)");
        _janet.Eval("(put g/mongodb :updateMany g.mongodb.updateMany)");
        _janet.Eval("(put g/mongodb :deleteOne g.mongodb.deleteOne)");
        _janet.Eval("(put g/mongodb :deleteMany g.mongodb.deleteMany)");
        _janet.Eval("(put g/mongodb :countDocuments g.mongodb.countDocuments)");
        _janet.Eval("(put g/mongodb :listDatabases g.mongodb.listDatabases)");
        _janet.Eval("(put g/mongodb :listCollections g.mongodb.listCollections)");
        _janet.Eval("(put g/mongodb :aggregate g.mongodb.aggregate)");
        _janet.Eval("(put g/mongodb :createIndex g.mongodb.createIndex)");
        _janet.Eval("(put g/mongodb :dropCollection g.mongodb.dropCollection)");
        _janet.Eval("(put g/mongodb :replaceOne g.mongodb.replaceOne)");
        _janet.Eval("(put g/mongodb :distinct g.mongodb.distinct)");
        _janet.Eval("(put g/mongodb :bulkWrite g.mongodb.bulkWrite)");
        _janet.Eval("(put g :mongodb g/mongodb)");
    }

    /// <summary>
    /// Asks McpScriptAccessPolicy about the current context. A denial raises
    /// UnauthorizedAccessException before any connection string is resolved.
    /// </summary>
    private void CheckMongodbMcpAccess()
    {
        if (!McpScriptAccessPolicy.IsMongodbAllowed(_ctx))
            throw new UnauthorizedAccessException("Access denied: MCP-origin scripts cannot use g.mongodb");
    }

    private IMongodbScriptService GetMongodbService() =>
        _ctx.Mongodb ?? throw new InvalidOperationException("g.mongodb requires a MongoDB script service.");

    private string ResolveMongodbConnectionString(string connectionName) =>
        MongodbConnectionResolver.ResolveConnectionString(_ctx, connectionName);

    /// <summary>
    /// Uses the running script's token; outside ExecuteAsync the call gets CancellationToken.None
    /// and cannot be cancelled.
    /// </summary>
    private CancellationToken CurrentMongodbCancellationToken() =>
        _cts?.Token ?? CancellationToken.None;

    private static object? GetOptionalJanetObject(ReadOnlySpan<Janet> args, int index) =>
        args.Length > index ? ConvertJanetValueToObject(args[index]) : null;

    /// <summary>
    /// A missing position and an explicit nil both count as absent and raise the same error.
    /// </summary>
    private static object GetRequiredJanetObject(ReadOnlySpan<Janet> args, int index) =>
        GetOptionalJanetObject(args, index) ?? throw new ArgumentException($"MongoDB argument {index} is required");

    /// <summary>
    /// Wraps a result as a two-element array whose second slot is always nil on this path; failures
    /// raise instead of filling that slot.
    /// </summary>
    private static Janet MongodbSuccess(object value)
    {
        var success = JanetArray.Create(0);
        success.Add(ConvertToJanetValue(value));
        success.Add(Janet.Nil);
        return success;
    }
    /// <summary>
    /// Registers g/nav. navigateToUrl consults the robots check before navigating, and redirect
    /// blocking is a flag on the tab manager.
    /// </summary>
    private void RegisterNavNamespace()
    {
        _janet.Eval("(def g/nav @{})");

        _janet.Register("g.nav.navigateToUrl", SafeJanet(args =>
        {
            if (args.Length < 1) throw new JanetException("navigateToUrl requires 1 argument: url");
            var url = args[0].AsString();
            // A non-null reason means the robots rules disallow the URL; it is raised as the error
            // and no navigation is attempted.
            var blockedReason = CheckRobotsAsync(url!).GetAwaiter().GetResult();
            if (blockedReason != null) throw new InvalidOperationException(blockedReason);
            var result = _ctx.Browser.NavigateToUrlAsync(url!, cancellationToken: _ctx.CancellationToken).GetAwaiter().GetResult();
            // Only the navigation's Success flag is returned, so a failed load returns false
            // rather than raising.
            return Janet.From(result.Success);
        }));
        _janet.Eval("(put g/nav :navigateToUrl g.nav.navigateToUrl)");

        _janet.Register("g.nav.blockRedirects", SafeJanet(args =>
        {
            // blockRedirects and allowRedirects only flip RedirectsBlocked on the shared tab
            // manager.
            _ctx.TabManager.RedirectsBlocked = true;
            return Janet.Nil;
        }));
        _janet.Eval("(put g/nav :blockRedirects g.nav.blockRedirects)");

        _janet.Register("g.nav.allowRedirects", SafeJanet(args =>
        {
            _ctx.TabManager.RedirectsBlocked = false;
            return Janet.Nil;
        }));
        _janet.Eval("(put g/nav :allowRedirects g.nav.allowRedirects)");

        _janet.Eval("(put g :nav g/nav)");
    }

    /// <summary>
    /// Picks the first usable token: the caller's when it can be cancelled, then the running
    /// script's, then the context's. The per-context override is passed along so g.robots.disable
    /// can change the outcome.
    /// </summary>
    private Task<string?> CheckRobotsAsync(string url, CancellationToken cancellationToken = default) =>
        Namespaces.RobotsNamespace.CheckAsync(_ctx.Robots, _robotsOverride, url, cancellationToken.CanBeCanceled ? cancellationToken : _cts?.Token ?? _ctx.CancellationToken);
    /// <summary>
    /// Registers g/network over the captured traffic log; the capture service is resolved on every
    /// call.
    /// </summary>
    private void RegisterNetworkNamespace()
    {
        _janet.Eval("(def g/network @{})");

        _janet.Register("g.network.search", SafeJanet(args =>
        {
            var capture = GetNetworkCapture();
            int? statusCode = args.Length > 2 && args[2].Type == JanetType.Number ? (int)args[2].AsNumber() : null;
            var resourceType = args.Length > 3 && args[3].Type == JanetType.String ? args[3].AsString() : null;
            // Positions are url (0), method (1), status (2), resource type (3), another text
            // filter (4) and limit (5, default 50). The single status value is passed to both
            // status parameters, and the resource type is filtered on the returned entries, so
            // fewer entries than the limit can come back.
            var entries = capture.SearchTraffic(
                args.Length > 0 && args[0].Type == JanetType.String ? args[0].AsString() : null,
                args.Length > 1 && args[1].Type == JanetType.String ? args[1].AsString() : null,
                statusCode, statusCode,
                args.Length > 4 && args[4].Type == JanetType.String ? args[4].AsString() : null,
                args.Length > 5 && args[5].Type == JanetType.Number ? (int)args[5].AsNumber() : 50)
                .Where(entry => resourceType == null || entry.ResourceType == resourceType).ToList();
            var array = JanetArray.Create(entries.Count);
            foreach (var entry in entries)
            {
                // summary: true leaves out the headers and the reason phrase; getById and
                // waitForRequest return the full form.
                array.Add(TrafficEntryToJanetTable(entry, summary: true));
            }
            return array;
        }));

        _janet.Register("g.network.getById", SafeJanet(args =>
        {
            if (args.Length < 1 || args[0].Type != JanetType.String)
                throw new InvalidOperationException("Expected a string network traffic ID");
            var id = args[0].AsString();
            var entry = GetNetworkCapture().GetById(id!);
            if (entry == null)
                throw new InvalidOperationException($"No network traffic entry found for ID: {id}");
            return TrafficEntryToJanetTable(entry, summary: false);
        }));

        _janet.Register("g.network.getResponseBody", SafeJanet(args =>
        {
            if (args.Length < 1 || args[0].Type != JanetType.String)
                throw new InvalidOperationException("Expected a string network traffic ID");
            var id = args[0].AsString();
            var body = GetNetworkCapture().GetResponseBody(id!);
            if (body == null)
                throw new InvalidOperationException($"No response body available for ID: {id}");
            // The entry is fetched again only for its content type; if it is missing, a null
            // content type is passed to the decoder.
            var entry = GetNetworkCapture().GetById(id!);
            return Janet.From(BodyToString(body, entry?.ContentType));
        }));

        _janet.Register("g.network.getRequestBody", SafeJanet(args =>
        {
            if (args.Length < 1 || args[0].Type != JanetType.String)
                throw new InvalidOperationException("Expected a string network traffic ID");
            var id = args[0].AsString();
            var entry = GetNetworkCapture().GetById(id!);
            if (entry == null)
                throw new InvalidOperationException($"No network traffic entry found for ID: {id}");
            if (entry.RequestBody == null)
                return Janet.Nil;
            // A request without a body returns nil, and the request's own Content-Type header
            // guides the decoding.
            return Janet.From(BodyToString(entry.RequestBody, entry.RequestHeaders.GetValueOrDefault("Content-Type")));
        }));

        _janet.Register("g.network.count", SafeJanet(_ =>
        {
            return Janet.From((double)GetNetworkCapture().TrafficCount());
        }));

        _janet.Register("g.network.clear", SafeJanet(_ =>
        {
            GetNetworkCapture().ClearTraffic();
            return Janet.Nil;
        }));

        _janet.Register("g.network.enable", SafeJanet(_ =>
        {
            // enable, disable and isEnabled set or read the capture service's IsEnabled flag
            // directly.
            GetNetworkCapture().IsEnabled = true;
            return Janet.Nil;
        }));

        _janet.Register("g.network.disable", SafeJanet(_ =>
        {
            GetNetworkCapture().IsEnabled = false;
            return Janet.Nil;
        }));

        _janet.Register("g.network.isEnabled", SafeJanet(_ =>
        {
            return Janet.From(GetNetworkCapture().IsEnabled);
        }));

        _janet.Register("g.network.waitForRequest", SafeJanet(args =>
        {
            if (args.Length < 1 || args[0].Type != JanetType.String)
                throw new InvalidOperationException("Usage: (g.network.waitForRequest \"pattern\" method timeout)");

            var urlPattern = args[0].AsString()!;
            string? method = null;
            // Waits up to 10000 ms by default; a numeric third argument overrides the wait and a
            // string second argument restricts the method.
            int timeoutMs = 10000;

            if (args.Length > 1 && args[1].Type == JanetType.String)
                method = args[1].AsString();
            if (args.Length > 2 && args[2].Type == JanetType.Number)
                timeoutMs = (int)args[2].AsNumber();

            var entry = NetworkCaptureScriptHelper.WaitForRequest(GetNetworkCapture(), urlPattern, method, timeoutMs);
            return TrafficEntryToJanetTable(entry, summary: false);
        }));

        _janet.Eval("(put g/network :search g.network.search)");
        _janet.Eval("(put g/network :getById g.network.getById)");
        _janet.Eval("(put g/network :getResponseBody g.network.getResponseBody)");
        _janet.Eval("(put g/network :getRequestBody g.network.getRequestBody)");
        _janet.Eval("(put g/network :count g.network.count)");
        _janet.Eval("(put g/network :clear g.network.clear)");
        _janet.Eval("(put g/network :enable g.network.enable)");
        _janet.Eval("(put g/network :disable g.network.disable)");
        _janet.Eval("(put g/network :isEnabled g.network.isEnabled)");
        _janet.Eval("(put g/network :waitForRequest g.network.waitForRequest)");

        _janet.Eval("(put g :network g/network)");
    }

    private INetworkCaptureService GetNetworkCapture() => _ctx.NetworkCapture
        ?? throw new InvalidOperationException("Network capture service not available");

    /// <summary>
    /// Builds the table for one traffic entry. Numeric fields become Janet numbers, a null content
    /// type becomes an empty string and timestamps use the round-trip "o" format. The full form
    /// adds request and response header tables and the reason phrase.
    /// </summary>
    private static JanetTable TrafficEntryToJanetTable(NetworkTrafficEntry e, bool summary)
    {
        var table = JanetTable.Create(0);
        table[(Janet)"id"] = Janet.From(e.Id);
        table[(Janet)"method"] = Janet.From(e.Method);
        table[(Janet)"url"] = Janet.From(e.Url);
        table[(Janet)"responseStatusCode"] = Janet.From((double)e.ResponseStatusCode);
        table[(Janet)"contentType"] = Janet.From(e.ContentType ?? "");
        table[(Janet)"contentLength"] = Janet.From((double)e.ContentLength);
        table[(Janet)"resourceType"] = Janet.From(e.ResourceType);
        table[(Janet)"tabId"] = Janet.From(e.TabId);
        table[(Janet)"tabName"] = Janet.From(e.TabName);
        table[(Janet)"timestamp"] = Janet.From(e.Timestamp.ToString("o"));
        table[(Janet)"durationMs"] = Janet.From((double)e.DurationMs);
        if (!summary)
        {
            var reqHeaders = JanetTable.Create(0);
            foreach (var kvp in e.RequestHeaders)
                reqHeaders[(Janet)kvp.Key] = Janet.From(kvp.Value);
            table[(Janet)"requestHeaders"] = reqHeaders;

            var respHeaders = JanetTable.Create(0);
            foreach (var kvp in e.ResponseHeaders)
                respHeaders[(Janet)kvp.Key] = Janet.From(kvp.Value);
            table[(Janet)"responseHeaders"] = respHeaders;

            table[(Janet)"responseReasonPhrase"] = Janet.From(e.ResponseReasonPhrase ?? "");
        }
        return table;
    }

    private static string BodyToString(byte[] body, string? contentType) => NetworkCaptureScriptHelper.BodyToString(body, contentType);
    /// <summary>
    /// Registers g/page: page reads, structured profiles, JavaScript execution and OCR, all against
    /// the context's browser.
    /// </summary>
    private void RegisterPageNamespace()
    {
        _janet.Eval("(def g/page @{})");

        _janet.Register("g.page.getUrl", SafeJanet(args =>
        {
            var url = _ctx.Browser.GetUrlAsync().GetAwaiter().GetResult();
            return Janet.From(url);
        }));

        _janet.Register("g.page.getDom", SafeJanet(args =>
        {
            var dom = _ctx.Browser.GetDomAsync()
                .GetAwaiter().GetResult();
            return Janet.From(dom);
        }));

        _janet.Register("g.page.getPageSource", SafeJanet(args =>
        {
            var source = _ctx.Browser.GetPageSourceAsync()
                .GetAwaiter().GetResult();
            return Janet.From(source);
        }));

        _janet.Register("g.page.getPageElements", SafeJanet(args =>
        {
            // The browser's page scan returns every element it classifies; there are no filters.
            var elements = _ctx.Browser.GetPageElementsAsync().GetAwaiter().GetResult();
            var array = JanetArray.Create(0);
            // Each element dictionary becomes a table whose values are converted recursively.
            foreach (var dict in elements)
            {
                var table = JanetTable.Create(0);
                foreach (var kvp in dict)
                {
                    table[Janet.From(kvp.Key)] = ConvertToJanetValue(kvp.Value);
                }
                array.Add(table);
            }
            return array;
        }));

        _janet.Register("g.page.profileDocument", SafeJanet(args =>
        {
            // Without an argument the options object keeps its own defaults. With one, it must be
            // a table or struct, and maxNodes and maxDigestMaterialBytes default to 50000 and
            // 65536 when absent.
            var options = new DocumentProfileOptions();
            if (args.Length > 0)
            {
                var opts = args[0];
                if (opts.Type is not JanetType.Table and not JanetType.Struct)
                    throw new ArgumentException("Document profile options must be a table or struct.", nameof(args));
                options = new DocumentProfileOptions
                {
                    BrowserTabId = GetStringOpt(opts, "browserTabId"),
                    MaxNodes = GetDocumentProfileInteger(opts, "maxNodes") ?? 50000,
                    MaxDigestMaterialBytes = GetDocumentProfileInteger(opts, "maxDigestMaterialBytes") ?? 65536
                };
            }

            var result = _ctx.Browser.ProfileDocumentAsync(options, _ctx.CancellationToken).GetAwaiter().GetResult();
            // Return as structured table
            return ConvertToJanetValue(ToScriptValue(result));
        }));

        _janet.Register("g.page.profileVisual", SafeJanet(args =>
        {
            // A missing options argument becomes nil, which GetOpt treats as empty, so every field
            // takes its fallback: an empty navigation id, zero width and height, and tiles off.
            var opts = args.Length > 0 ? args[0] : Janet.Nil;
            var options = new VisualProfileOptions
            {
                BrowserTabId = GetStringOpt(opts, "browserTabId"),
                ExpectedNavigationId = GetStringOpt(opts, "expectedNavigationId") ?? "",
                ExpectedViewportWidth = GetDocumentProfileInteger(opts, "expectedViewportWidth") ?? 0,
                ExpectedViewportHeight = GetDocumentProfileInteger(opts, "expectedViewportHeight") ?? 0,
                IncludeTiles = GetBoolOpt(opts, "includeTiles") ?? false
            };
            return ConvertToJanetValue(ToScriptValue(_ctx.Browser.ProfileVisualAsync(options, _ctx.CancellationToken).GetAwaiter().GetResult()));
        }));
        _janet.Register("g.page.compareVisualProfiles", SafeJanet(args =>
        {
            if (args.Length < 2)
                throw new ArgumentException("compareVisualProfiles requires two profiles.");
            // Profiles arrive as Janet tables, are turned into CLR values and then rebuilt as
            // VisualProfileResult; the labels left and right say which argument could not be read.
            var left = FromScriptValue<VisualProfileResult>(ConvertJanetValueToObject(args[0]), "left");
            var right = FromScriptValue<VisualProfileResult>(ConvertJanetValueToObject(args[1]), "right");
            return ConvertToJanetValue(ToScriptValue(_ctx.Browser.CompareVisualProfiles(left, right)));
        }));

        _janet.Register("g.page.executeJS", SafeJanet(args =>
        {
            if (args.Length < 1) throw new JanetException("executeJS requires 1 argument: script");
            var script = args[0].AsString();
            var result = _ctx.Browser.ExecuteJsAsync(script!).GetAwaiter().GetResult();
            // A null result from the browser is returned as an empty string.
            return Janet.From(result ?? "");
        }));

        _janet.Register("g.page.ocr", SafeJanet(args =>
        {
            var opts = new OcrOptions();

            // The options are x, y, width and height (numbers, truncated to int) and lang and
            // browserTabId (strings); each is applied only when it has the right type.
            if (args.Length > 0)
            {
                var arg = args[0];

                var val = GetOpt(arg, "x");
                if (val.Type == JanetType.Number)
                    opts.X = (int)val.AsNumber();

                val = GetOpt(arg, "y");
                if (val.Type == JanetType.Number)
                    opts.Y = (int)val.AsNumber();

                val = GetOpt(arg, "width");
                if (val.Type == JanetType.Number)
                    opts.Width = (int)val.AsNumber();

                val = GetOpt(arg, "height");
                if (val.Type == JanetType.Number)
                    opts.Height = (int)val.AsNumber();

                var langVal = GetStringOpt(arg, "lang");
                if (langVal != null)
                    opts.Lang = langVal;

                var tabVal = GetStringOpt(arg, "browserTabId");
                if (tabVal != null)
                    opts.BrowserTabId = tabVal;
            }

            var result = _ctx.Browser.OcrAsync(opts)
                .GetAwaiter().GetResult();

            var table = JanetTable.Create(0);
            table[(Janet)"text"] = Janet.From(result.Text ?? "");
            // Returns the text (empty when null) and the confidence as a Janet number.
            table[(Janet)"confidence"] = Janet.From((double)result.Confidence);
            return table;
        }));

        _janet.Eval("(put g/page :getUrl g.page.getUrl)");
        _janet.Eval("(put g/page :getDom g.page.getDom)");
        _janet.Eval("(put g/page :getPageSource g.page.getPageSource)");
        _janet.Eval("(put g/page :getPageElements g.page.getPageElements)");
        _janet.Eval("(put g/page :profileDocument g.page.profileDocument)");
        _janet.Eval("(put g/page :profileVisual g.page.profileVisual)");
        _janet.Eval("(put g/page :compareVisualProfiles g.page.compareVisualProfiles)");
        _janet.Eval("(put g/page :executeJS g.page.executeJS)");
        _janet.Eval("(put g/page :ocr g.page.ocr)");
        _janet.Eval("(put g :page g/page)");
    }

    /// <summary>
    /// Accepts only whole numbers within int range: 42 gives 42, while 42.5, NaN and 3e9 raise
    /// ArgumentException, and nil gives null.
    /// </summary>
    private int? GetDocumentProfileInteger(Janet options, string name)
    {
        var value = GetOpt(options, name);
        if (value.Type == JanetType.Nil)
            return null;
        if (value.Type != JanetType.Number)
            throw new ArgumentException($"Option '{name}' must be a finite integer.", name);
        var number = value.AsNumber();
        if (!double.IsFinite(number) || number != Math.Truncate(number) ||
            number is < int.MinValue or > int.MaxValue)
        {
            throw new ArgumentException($"Option '{name}' must be a finite integer.", name);
        }
        return (int)number;
    }
    /// <summary>
    /// Registers g/pane. Each function defaults the pane name to "default" and calls RequirePanes
    /// before acting on the pane service.
    /// </summary>
    private void RegisterPaneNamespace()
    {
        _janet.Eval("(def g/pane @{})");

        _janet.Register("g.pane.show", SafeJanet(args =>
        {
            var paneName = args.Length > 0 ? args[0].AsString() : null;
            RequirePanes(paneName ?? "default");
            _ctx.Panes?.ShowPane(paneName ?? "default");
            return Janet.Nil;
        }));

        _janet.Register("g.pane.hide", SafeJanet(args =>
        {
            var paneName = args.Length > 0 ? args[0].AsString() : null;
            RequirePanes(paneName ?? "default");
            _ctx.Panes?.HidePane(paneName ?? "default");
            return Janet.Nil;
        }));

        _janet.Register("g.pane.toggle", SafeJanet(args =>
        {
            var paneName = args.Length > 0 ? args[0].AsString() : null;
            RequirePanes(paneName ?? "default");
            _ctx.Panes?.TogglePane(paneName ?? "default");
            return Janet.Nil;
        }));

        _janet.Register("g.pane.focus", SafeJanet(args =>
        {
            var paneName = args.Length > 0 ? args[0].AsString() : null;
            RequirePanes(paneName ?? "default");
            _ctx.Panes?.FocusPane(paneName ?? "default");
            return Janet.Nil;
        }));

        _janet.Eval("(put g/pane :show g.pane.show)");
        _janet.Eval("(put g/pane :hide g.pane.hide)");
        _janet.Eval("(put g/pane :toggle g.pane.toggle)");
        _janet.Eval("(put g/pane :focus g.pane.focus)");

        _janet.Eval("(put g :pane g/pane)");
    }

    private void RequirePanes(string paneName) => Namespaces.PaneNamespace.RequirePanes(_ctx, paneName);
    /// <summary>
    /// Registers g/postgres. Each function refuses MCP-origin scripts, fetches the PostgreSQL
    /// service, resolves the connection string from the connection name in the first argument and
    /// passes the running script's token. Results come back as [value nil].
    /// </summary>
    private void RegisterPostgresNamespace()
    {
        _janet.Eval("(def g/postgres @{})");
        _janet.Register("g.postgres.query", SafeJanet(args =>
        {
            CheckPostgresMcpAccess();
            var service = GetPostgresService();
            // Positions are connection, SQL and an optional parameter array, and booleans in the
            // parameters stay booleans. A third argument that is not an array or tuple gives an
            // empty parameter list rather than null.
            var result = service.Query(
                args.Length > 0 ? args[0].AsString()! : null!,
                args.Length > 1 ? args[1].AsString()! : null!,
                GetOptionalJanetParameters(args, 2, copyBooleanAsPostgresLiteral: false),
                ResolvePostgresConnectionString(args[0].AsString()!),
                CurrentPostgresCancellationToken());
            return PostgresSuccess(result);
        }));
        _janet.Register("g.postgres.queryOne", SafeJanet(args =>
        {
            CheckPostgresMcpAccess();
            var service = GetPostgresService();
            var result = service.QueryOne(
                args.Length > 0 ? args[0].AsString()! : null!,
                args.Length > 1 ? args[1].AsString()! : null!,
                GetOptionalJanetParameters(args, 2, copyBooleanAsPostgresLiteral: false),
                ResolvePostgresConnectionString(args[0].AsString()!),
                CurrentPostgresCancellationToken());
            return PostgresSuccess(result);
        }));
        _janet.Register("g.postgres.execute", SafeJanet(args =>
        {
            CheckPostgresMcpAccess();
            var service = GetPostgresService();
            var result = service.Execute(
                args.Length > 0 ? args[0].AsString()! : null!,
                args.Length > 1 ? args[1].AsString()! : null!,
                GetOptionalJanetParameters(args, 2, copyBooleanAsPostgresLiteral: false),
                ResolvePostgresConnectionString(args[0].AsString()!),
                CurrentPostgresCancellationToken());
            return PostgresSuccess(result);
        }));
        _janet.Register("g.postgres.scalar", SafeJanet(args =>
        {
            CheckPostgresMcpAccess();
            var service = GetPostgresService();
            var result = service.Scalar(
                args.Length > 0 ? args[0].AsString()! : null!,
                args.Length > 1 ? args[1].AsString()! : null!,
                GetOptionalJanetParameters(args, 2, copyBooleanAsPostgresLiteral: false),
                ResolvePostgresConnectionString(args[0].AsString()!),
                CurrentPostgresCancellationToken());
            return PostgresSuccess(result);
        }));
        _janet.Register("g.postgres.listDatabases", SafeJanet(args =>
        {
            CheckPostgresMcpAccess();
            var service = GetPostgresService();
            var result = service.ListDatabases(new PostgresConnectionRequest
            {
                ConnectionName = args.Length > 0 ? args[0].AsString() : null,
            }, ResolvePostgresConnectionString(args[0].AsString()!), CurrentPostgresCancellationToken());
            return PostgresSuccess(result);
        }));
        _janet.Register("g.postgres.listSchemas", SafeJanet(args =>
        {
            CheckPostgresMcpAccess();
            var service = GetPostgresService();
            var result = service.ListSchemas(new PostgresConnectionRequest
            {
                ConnectionName = args.Length > 0 ? args[0].AsString() : null,
            }, ResolvePostgresConnectionString(args[0].AsString()!), CurrentPostgresCancellationToken());
            return PostgresSuccess(result);
        }));
        _janet.Register("g.postgres.listTables", SafeJanet(args =>
        {
            CheckPostgresMcpAccess();
            var service = GetPostgresService();
            // The schema defaults to "public" when the second argument is absent.
            var result = service.ListTables(new PostgresListTablesRequest
            {
                ConnectionName = args.Length > 0 ? args[0].AsString() : null,
                SchemaName = args.Length > 1 ? args[1].AsString()! : "public"
            }, ResolvePostgresConnectionString(args[0].AsString()!), CurrentPostgresCancellationToken());
            return PostgresSuccess(result);
        }));
        _janet.Register("g.postgres.describeTable", SafeJanet(args =>
        {
            CheckPostgresMcpAccess();
            var service = GetPostgresService();
            // describeTable takes the table name at position 1 and the schema at position 2, the
            // reverse of listIndexes and listConstraints, which take the schema at 1 and the table
            // at 2.
            var result = service.DescribeTable(new PostgresDescribeTableRequest
            {
                ConnectionName = args.Length > 0 ? args[0].AsString() : null,
                TableName = args.Length > 1 ? args[1].AsString()! : null!,
                SchemaName = args.Length > 2 ? args[2].AsString()! : "public"
            }, ResolvePostgresConnectionString(args[0].AsString()!), CurrentPostgresCancellationToken());
            return PostgresSuccess(result);
        }));
        _janet.Register("g.postgres.listIndexes", SafeJanet(args =>
        {
            CheckPostgresMcpAccess();
            var service = GetPostgresService();
            var result = service.ListIndexes(new PostgresListIndexesRequest
            {
                ConnectionName = args.Length > 0 ? args[0].AsString() : null,
                SchemaName = args.Length > 1 ? args[1].AsString()! : "public",
                TableName = args.Length > 2 ? args[2].AsString() : null
            }, ResolvePostgresConnectionString(args[0].AsString()!), CurrentPostgresCancellationToken());
            return PostgresSuccess(result);
        }));
        _janet.Register("g.postgres.listConstraints", SafeJanet(args =>
        {
            CheckPostgresMcpAccess();
            var service = GetPostgresService();
            var result = service.ListConstraints(new PostgresListConstraintsRequest
            {
                ConnectionName = args.Length > 0 ? args[0].AsString() : null,
                SchemaName = args.Length > 1 ? args[1].AsString()! : "public",
                TableName = args.Length > 2 ? args[2].AsString() : null
            }, ResolvePostgresConnectionString(args[0].AsString()!), CurrentPostgresCancellationToken());
            return PostgresSuccess(result);
        }));
        _janet.Register("g.postgres.executeBatch", SafeJanet(args =>
        {
            CheckPostgresMcpAccess();
            var service = GetPostgresService();
            // Statements come from the second argument as a sequence of tables with :sql and
            // optional :params; entries without SQL are skipped.
            var statements = GetJanetStatements(args[1]);
            var result = service.ExecuteBatch(new PostgresExecuteBatchRequest
            {
                ConnectionName = args.Length > 0 ? args[0].AsString()! : null!,
                StatementsJson = service.SerializeStatements(statements)
            }, ResolvePostgresConnectionString(args[0].AsString()!), CurrentPostgresCancellationToken());
            return PostgresSuccess(result);
        }));
        _janet.Register("g.postgres.copyFrom", SafeJanet(args =>
        {
            CheckPostgresMcpAccess();
            var service = GetPostgresService();
            // Rows at position 3 are arrays of values whose booleans become the text literals "t"
            // and "f". Column names come from position 2 and further options from position 4.
            var rows = GetJanetRows(args[3]);
            var options = GetJanetCopyOptions(args, 4);
            var result = service.CopyFrom(new PostgresCopyFromRequest
            {
                ConnectionName = args.Length > 0 ? args[0].AsString()! : null!,
                TableName = args.Length > 1 ? args[1].AsString()! : null!,
                ColumnsJson = service.SerializeCopyColumns(args.Length > 2 ? GetJanetValueStringArray(args[2]) : null),
                RowsJson = service.SerializeCopyRows(rows),
                Schema = options?.Schema,
                Columns = options?.Columns
            }, ResolvePostgresConnectionString(args[0].AsString()!), CurrentPostgresCancellationToken());
            return PostgresSuccess(result);
        }));
        _janet.Register("g.postgres.copyTo", SafeJanet(args =>
        {
            CheckPostgresMcpAccess();
            var service = GetPostgresService();
            // copyTo reads schema and columns from the options at position 3.
            var options = GetJanetCopyOptions(args, 3);
            var result = service.CopyTo(new PostgresCopyToRequest
            {
                ConnectionName = args.Length > 0 ? args[0].AsString()! : null!,
                TableName = args.Length > 1 ? args[1].AsString()! : null!,
                Schema = options?.Schema,
                Columns = options?.Columns
            }, ResolvePostgresConnectionString(args[0].AsString()!), CurrentPostgresCancellationToken());
            return PostgresSuccess(result);
        }));

        _janet.Eval("(put g/postgres :query g.postgres.query)");
        _janet.Eval("(put g/postgres :queryOne g.postgres.queryOne)");
        _janet.Eval("(put g/postgres :execute g.postgres.execute)");
        _janet.Eval("(put g/postgres :scalar g.postgres.scalar)");
        _janet.Eval("(put g/postgres :listDatabases g.postgres.listDatabases)");
        _janet.Eval("(put g/postgres :listSchemas g.postgres.listSchemas)");
        _janet.Eval("(put g/postgres :listTables g.postgres.listTables)");
        _janet.Eval("(put g/postgres :describeTable g.postgres.describeTable)");
        _janet.Eval("(put g/postgres :listIndexes g.postgres.listIndexes)");
        _janet.Eval("(put g/postgres :listConstraints g.postgres.listConstraints)");
        _janet.Eval("(put g/postgres :executeBatch g.postgres.executeBatch)");
        _janet.Eval("(put g/postgres :copyFrom g.postgres.copyFrom)");
        _janet.Eval("(put g/postgres :copyTo g.postgres.copyTo)");
        _janet.Eval("(put g :postgres g/postgres)");
    }

    /// <summary>
    /// Checks the origin directly, so any script started over MCP is refused.
    /// </summary>
    private void CheckPostgresMcpAccess()
    {
        if (_ctx.Origin == ScriptTaskOrigin.Mcp)
            throw new UnauthorizedAccessException("Access denied: MCP-origin scripts cannot use g.postgres");
    }

    private IPostgresScriptService GetPostgresService() =>
        _ctx.Postgres ?? throw new InvalidOperationException("g.postgres requires a PostgreSQL script service.");

    private string ResolvePostgresConnectionString(string connectionName) =>
        PostgresConnectionResolver.ResolveConnectionString(_ctx, connectionName);

    private CancellationToken CurrentPostgresCancellationToken() =>
        _cts?.Token ?? CancellationToken.None;

    /// <summary>
    /// Returns null when the argument is absent, and otherwise a list built from the array or tuple
    /// at that position.
    /// </summary>
    private static IReadOnlyList<object?>? GetOptionalJanetParameters(
        ReadOnlySpan<Janet> args,
        int index,
        bool copyBooleanAsPostgresLiteral)
    {
        if (args.Length <= index)
            return null;
        return JanetSequenceToArray(args[index], copyBooleanAsPostgresLiteral);
    }

    /// <summary>
    /// Entries that are not tables and entries whose sql is missing or empty are skipped; params
    /// are used only when they form an array or tuple.
    /// </summary>
    private IReadOnlyList<PostgresStatement> GetJanetStatements(Janet value)
    {
        var statements = new List<PostgresStatement>();
        foreach (var item in EnumerateJanetSequence(value))
        {
            if (item.Type != JanetType.Table && item.Type != JanetType.Struct)
                continue;
            var sql = GetStringOpt(item, "sql");
            if (string.IsNullOrEmpty(sql))
                continue;
            var parameters = GetOpt(item, "params");
            statements.Add(new PostgresStatement(
                sql,
                parameters.Type is JanetType.Array or JanetType.Tuple
                    ? JanetSequenceToArray(parameters, copyBooleanAsPostgresLiteral: false)
                    : null));
        }
        return statements;
    }

    /// <summary>
    /// Only array and tuple rows are kept; other entries are skipped without error.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<object?>> GetJanetRows(Janet value)
    {
        var rows = new List<IReadOnlyList<object?>>();
        foreach (var item in EnumerateJanetSequence(value))
        {
            if (item.Type is JanetType.Array or JanetType.Tuple)
                rows.Add(JanetSequenceToArray(item, copyBooleanAsPostgresLiteral: true));
        }
        return rows;
    }

    /// <summary>
    /// Returns null when there is no options argument, and otherwise a PostgresCopyOptions even
    /// when both fields are null. Column entries are stringified and empty ones dropped, and an
    /// empty result becomes null; e.g. ["id" nil ""] gives ["id"].
    /// </summary>
    private PostgresCopyOptions? GetJanetCopyOptions(ReadOnlySpan<Janet> args, int index)
    {
        if (args.Length <= index)
            return null;
        var value = args[index];
        var schema = GetStringOpt(value, "schema");
        var optionColumns = GetOpt(value, "columns");
        string[]? columns = null;
        if (optionColumns.Type is JanetType.Array or JanetType.Tuple)
        {
            columns = JanetSequenceToArray(optionColumns, copyBooleanAsPostgresLiteral: false)
                .Where(item => item != null)
                .Select(item => item!.ToString())
                .Where(item => !string.IsNullOrEmpty(item))
                .Cast<string>()
                .ToArray();
            if (columns.Length == 0)
                columns = null;
        }
        return new PostgresCopyOptions(schema, columns);
    }

    private static IReadOnlyList<object?> JanetSequenceToArray(Janet value, bool copyBooleanAsPostgresLiteral)
    {
        var result = new List<object?>();
        foreach (var item in EnumerateJanetSequence(value))
            result.Add(JanetValueToPostgresObject(item, copyBooleanAsPostgresLiteral));
        return result;
    }

    /// <summary>
    /// Yields the items of an array or tuple lazily and disposes the wrapper when enumeration ends;
    /// any other value yields nothing.
    /// </summary>
    private static IEnumerable<Janet> EnumerateJanetSequence(Janet value)
    {
        if (value.Type == JanetType.Array)
        {
            using var array = value.AsArray();
            foreach (var item in array)
                yield return item;
            yield break;
        }
        if (value.Type == JanetType.Tuple)
        {
            using var tuple = value.AsTuple();
            foreach (var item in tuple)
                yield return item;
        }
    }

    /// <summary>
    /// Converts scalars for the database services. With copyBooleanAsPostgresLiteral true, true
    /// becomes "t" and false becomes "f"; otherwise booleans stay bool. Nested values fall back to
    /// ConvertJanetValueToObject.
    /// </summary>
    private static object? JanetValueToPostgresObject(Janet value, bool copyBooleanAsPostgresLiteral)
    {
        return value.Type switch
        {
            JanetType.Nil => null,
            JanetType.String or JanetType.Symbol or JanetType.Keyword => value.AsString(),
            JanetType.Number => value.AsNumber(),
            JanetType.Boolean => copyBooleanAsPostgresLiteral
                ? value.AsBoolean() ? "t" : "f"
                : value.AsBoolean(),
            _ => ConvertJanetValueToObject(value)
        };
    }

    /// <summary>
    /// Same [value nil] shape as the MongoDB and S3 results.
    /// </summary>
    private static Janet PostgresSuccess(object value)
    {
        var success = JanetArray.Create(0);
        success.Add(ConvertToJanetValue(value));
        success.Add(Janet.Nil);
        return success;
    }
    /// <summary>
    /// Registers g/queue over the workspace queue repository. The usual cycle is dequeue or
    /// waitForItem to check an item out, then commit, abort, defer or deadLetter with the returned
    /// table, whose :id is the checkout id. Most functions take an options table holding a queue
    /// name and fall back to DefaultQueueName.
    /// </summary>
    private void RegisterQueueNamespace()
    {
        _janet.Eval("(def g/queue @{})");

        _janet.Register("g.queue.enqueue", SafeJanet(args =>
        {
            if (args.Length < 1)
                throw new JanetException("enqueue requires an item value");

            var val = args[0];
            string? queueName = null;
            int priority = 0;
            string? group = null;
            int maxRetries = 0;

            // The single argument is an options table: item is required and serialized to JSON,
            // priority and maxRetries default to 0 and are truncated, and queue and group are
            // optional strings.
            queueName = GetStringOpt(val, "queue");

            var itemVal = GetOpt(val, "item");
            if (itemVal.Type == JanetType.Nil)
                throw new JanetException("item is required in options");
            var json = JanetToJson(itemVal);

            var priorityVal = GetOpt(val, "priority");
            if (priorityVal.Type == JanetType.Number) priority = (int)priorityVal.AsNumber();

            group = GetStringOpt(val, "group");

            var retriesVal = GetOpt(val, "maxRetries");
            if (retriesVal.Type == JanetType.Number) maxRetries = (int)retriesVal.AsNumber();

            GetQueueRepo().Enqueue(queueName ?? DefaultQueueName, json, priority, maxRetries, group!);
            return Janet.True;
        }));
        _janet.Eval("(put g/queue :enqueue g.queue.enqueue)");

        _janet.Register("g.queue.dequeue", SafeJanet(args =>
        {
            string? queueName = null;
            if (args.Length > 0 && args[0].Type is JanetType.Table or JanetType.Struct)
                queueName = GetStringOpt(args[0], "queue");
            // An empty queue returns nil.
            if (GetQueueRepo().Dequeue(queueName ?? DefaultQueueName) is not { } item) return Janet.Nil;
            // The returned :id is the checkout id, which commit, abort, defer and deadLetter take
            // back; :queue tells deadLetter where the item came from.
            var checkedOut = QueueItemToJanetTable(item.CheckoutId, item.Item);
            checkedOut[(Janet)"queue"] = Janet.From(queueName ?? DefaultQueueName);
            return checkedOut;
        }));
        _janet.Eval("(put g/queue :dequeue g.queue.dequeue)");

        _janet.Register("g.queue.commit", SafeJanet(args =>
        {
            if (args.Length < 1 || args[0].Type != JanetType.Table)
                throw new JanetException("Expected checked-out item table");
            // The argument must be a mutable table such as the one dequeue returns, so a struct
            // copy is rejected. The id is read with the same string key that QueueItemToJanetTable
            // wrote.
            var t = args[0];
            var id = t[(Janet)"id"];
            GetQueueRepo().Commit(id.AsString());
            return Janet.True;
        }));
        _janet.Eval("(put g/queue :commit g.queue.commit)");

        _janet.Register("g.queue.abort", SafeJanet(args =>
        {
            if (args.Length < 1 || args[0].Type != JanetType.Table)
                throw new JanetException("Expected checked-out item table");
            var t = args[0];
            var id = t[(Janet)"id"];
            GetQueueRepo().Abort(id.AsString());
            return Janet.True;
        }));
        _janet.Eval("(put g/queue :abort g.queue.abort)");

        _janet.Register("g.queue.defer", SafeJanet(args =>
        {
            if (args.Length < 1 || args[0].Type != JanetType.Table)
                throw new JanetException("Expected checked-out item table");
            var t = args[0];
            var id = t[(Janet)"id"];
            // Defer passes the current UTC time to the repository.
            GetQueueRepo().Defer(id.AsString(), DateTimeOffset.UtcNow);
            return Janet.True;
        }));
        _janet.Eval("(put g/queue :defer g.queue.defer)");

        _janet.Register("g.queue.peek", SafeJanet(args =>
        {
            string? queueName = null;
            if (args.Length > 0 && args[0].Type is JanetType.Table or JanetType.Struct)
                queueName = GetStringOpt(args[0], "queue");
            var item = GetQueueRepo().Peek(queueName ?? DefaultQueueName);
            if (item == null) return Janet.Nil;
            // peek returns the item without a checkout id, so its table cannot be passed to commit
            // or abort.
            return QueueItemToJanetTable(null, item);
        }));
        _janet.Eval("(put g/queue :peek g.queue.peek)");

        _janet.Register("g.queue.count", SafeJanet(args =>
        {
            string? queueName = null;
            if (args.Length > 0 && args[0].Type is JanetType.Table or JanetType.Struct)
                queueName = GetStringOpt(args[0], "queue");
            var count = GetQueueRepo().Count(queueName ?? DefaultQueueName);
            return Janet.From((double)count);
        }));
        _janet.Eval("(put g/queue :count g.queue.count)");

        _janet.Register("g.queue.schedulingStatus", SafeJanet(args =>
        {
            string? queueName = null;
            if (args.Length > 0 && args[0].Type is JanetType.Table or JanetType.Struct)
                queueName = GetStringOpt(args[0], "queue");
            // Returns the scheduling counts and reason; nextEligibleAt is a round-trip string or
            // nil.
            var status = GetQueueRepo().GetSchedulingStatus(queueName ?? DefaultQueueName);
            var table = JanetTable.Create(0);
            table[(Janet)"queue"] = Janet.From(queueName ?? DefaultQueueName);
            table[(Janet)"pendingCount"] = Janet.From(status.PendingCount);
            table[(Janet)"eligibleCount"] = Janet.From(status.EligibleCount);
            table[(Janet)"heldItemCount"] = Janet.From(status.HeldItemCount);
            table[(Janet)"heldGroupCount"] = Janet.From(status.HeldGroupCount);
            table[(Janet)"nextEligibleAt"] = status.NextEligibleAt != null
                ? Janet.From(status.NextEligibleAt.Value.ToString("o"))
                : Janet.Nil;
            table[(Janet)"reason"] = Janet.From(status.Reason);
            return table;
        }));
        _janet.Eval("(put g/queue :schedulingStatus g.queue.schedulingStatus)");

        _janet.Register("g.queue.clear", SafeJanet(args =>
        {
            string? queueName = null;
            if (args.Length > 0 && args[0].Type is JanetType.Table or JanetType.Struct)
                queueName = GetStringOpt(args[0], "queue");
            GetQueueRepo().Clear(queueName ?? DefaultQueueName);
            return Janet.Nil;
        }));
        _janet.Eval("(put g/queue :clear g.queue.clear)");

        _janet.Register("g.queue.list", SafeJanet(args =>
        {
            // list returns dead-lettered items, at most 100 by default, each with a deadLetterId
            // that retry accepts.
            int skip = 0, take = 100;
            string? queueName = null;
            if (args.Length > 0 && args[0].Type is JanetType.Table or JanetType.Struct)
            {
                var opts = args[0];
                queueName = GetStringOpt(opts, "queue");
                var skipVal = GetOpt(opts, "skip");
                if (skipVal.Type == JanetType.Number) skip = (int)skipVal.AsNumber();
                var takeVal = GetOpt(opts, "take");
                if (takeVal.Type == JanetType.Number) take = (int)takeVal.AsNumber();
            }
            var items = GetQueueRepo().GetDeadLetterItems(queueName ?? DefaultQueueName, skip, take);
            var array = JanetArray.Create(0);
            foreach (var dl in items)
            {
                array.Add(DeadLetterToJanetTable(dl));
            }
            return array;
        }));
        _janet.Eval("(put g/queue :list g.queue.list)");

        _janet.Register("g.queue.queues", SafeJanet(args =>
        {
            var names = GetQueueRepo().GetQueueNames().ToArray();
            var array = JanetArray.Create(0);
            foreach (var name in names)
                array.Add(Janet.From(name));
            return array;
        }));
        _janet.Eval("(put g/queue :queues g.queue.queues)");

        _janet.Register("g.queue.deadLetter", SafeJanet(args =>
        {
            if (args.Length < 1 || args[0].Type != JanetType.Table)
                throw new JanetException("Expected checked-out item table");
            var t = args[0];
            var id = t[(Janet)"id"];
            // The reason is the second argument when given, else the table's lastError string,
            // else a fixed text. The item is rebuilt from the table's data, priority, groupKey and
            // maxRetries and dead-lettered from the table's queue, or from DefaultQueueName when
            // it has none.
            string reason = args.Length > 1
                ? args[1].AsString()!
                : (t.ContainsKey((Janet)"lastError") && t[(Janet)"lastError"].Type == JanetType.String
                    ? t[(Janet)"lastError"].AsString()! : "dead-lettered by script");
            var item = new QueueItem
            {
                JsonData = JanetToJson(t[(Janet)"data"]),
                Priority = t[(Janet)"priority"].Type == JanetType.Number ? (int)t[(Janet)"priority"].AsNumber() : 0,
                GroupKey = GetStringOpt(t, "groupKey"),
                MaxRetries = t[(Janet)"maxRetries"].Type == JanetType.Number ? (int)t[(Janet)"maxRetries"].AsNumber() : 0
            };
            GetQueueRepo().DeadLetterCheckedOutItem(GetStringOpt(t, "queue") ?? DefaultQueueName, id.AsString(), item, reason);
            return Janet.True;
        }));
        _janet.Eval("(put g/queue :deadLetter g.queue.deadLetter)");

        _janet.Register("g.queue.retry", SafeJanet(args =>
        {
            if (args.Length < 1 || args[0].Type != JanetType.Table)
                throw new JanetException("Expected dead letter item table");
            var t = args[0];
            var id = t[(Janet)"deadLetterId"];
            // Takes the :deadLetterId from a table returned by list.
            GetQueueRepo().RetryDeadLetterItem(id.AsString());
            return Janet.True;
        }));
        _janet.Eval("(put g/queue :retry g.queue.retry)");

        _janet.Register("g.queue.waitForItem", SafeJanet(args =>
        {
            // Positional, unlike the other queue functions: a timeout in ms (default 5000) and
            // then a queue name string. Returns nil when nothing arrives in time, and the wait
            // uses the running script's token.
            int timeout = args.Length > 0 && args[0].Type == JanetType.Number
                ? (int)args[0].AsNumber()
                : 5000;
            string? queueName = args.Length > 1 && args[1].Type == JanetType.String
                ? args[1].AsString()
                : null;
            if (GetQueueRepo().WaitForItem(queueName ?? DefaultQueueName, timeout, ct: _cts?.Token ?? default).GetAwaiter().GetResult() is not { } item)
                return Janet.Nil;
            return QueueItemToJanetTable(item.CheckoutId, item.Item);
        }));
        _janet.Eval("(put g/queue :waitForItem g.queue.waitForItem)");

        _janet.Register("g.queue.registerStrategy", SafeJanet(args =>
        {
            if (args.Length < 1)
                throw new JanetException("Usage: (g.queue.registerStrategy \"name\" \"grouped\"|\"fair\"|\"priority\" opts)");

            // The name is trimmed and the type lower-cased, so "FAIR" and "fair" both match; with
            // no type, grouped is assumed. The registry is required before the type is examined.
            var name = (args[0].AsString() ?? "").Trim();
            var type = args.Length > 1 && args[1].Type == JanetType.String
                ? args[1].AsString()!.ToLowerInvariant()
                : "grouped";

            var repo = _ctx.StrategyRegistry ?? throw new InvalidOperationException("g.queue.registerStrategy requires a strategy registry");

            switch (type)
            {
                case "grouped":
                {
                    int defaultMax = 1;
                    if (args.Length > 2)
                    {
                        var cfg = args[2];
                        var dmVal = GetOpt(cfg, "defaultMax");
                        if (dmVal.Type == JanetType.Number) defaultMax = (int)dmVal.AsNumber();
                    }
                    // The queue library has no per-group concurrency limit to register.
                    throw new JanetException($"Grouped strategies (defaultMax {defaultMax}) are not supported by the workspace queue.");
                }
                case "fair":
                {
                    // fair registers a round-robin strategy and priority registers a FIFO strategy
                    // under the given name.
                    repo.RegisterInstance(name, new StratQueue.RoundRobinStrategy());
                    break;
                }
                case "priority":
                {
                    repo.RegisterInstance(name, new StratQueue.FifoStrategy());
                    break;
                }
                default:
                    throw new JanetException($"Unknown strategy type '{type}'. Use grouped, fair, or priority.");
            }
            return Janet.Nil;
        }));
        _janet.Eval("(put g/queue :registerStrategy g.queue.registerStrategy)");

        _janet.Eval("(put g :queue g/queue)");
    }

    private IScriptQueueRepository GetQueueRepo() => _ctx.Queue
        ?? throw new InvalidOperationException("g.queue requires an open workspace");

    /// <summary>
    /// Builds an item table in which optional fields appear only when set. The stored JSON is
    /// parsed into a table when it is a JSON object; otherwise, for example with "[1,2]" or "null",
    /// data holds the raw JSON string.
    /// </summary>
    private static JanetTable QueueItemToJanetTable(string? checkoutId, QueueItem item)
    {
        var table = JanetTable.Create(0);
        if (checkoutId != null) table[(Janet)"id"] = Janet.From(checkoutId);
        table[(Janet)"priority"] = Janet.From(item.Priority);
        if (item.GroupKey != null) table[(Janet)"groupKey"] = Janet.From(item.GroupKey);
        table[(Janet)"attempts"] = Janet.From(item.Attempts);
        table[(Janet)"maxRetries"] = Janet.From(item.MaxRetries);
        table[(Janet)"enqueuedAt"] = Janet.From(item.EnqueuedAt.ToString("o"));
        if (item.LastAttemptAt.HasValue)
            table[(Janet)"lastAttemptAt"] = Janet.From(item.LastAttemptAt.Value.ToString("o"));
        if (item.LastError != null) table[(Janet)"lastError"] = Janet.From(item.LastError);
        try
        {
            var data = JsonConvert.DeserializeObject<Dictionary<string, object?>>(item.JsonData);
            if (data != null)
            {
                table[(Janet)"data"] = ConvertToJanetValue(data);
            }
            else
            {
                table[(Janet)"data"] = Janet.From(item.JsonData);
            }
        }
        catch
        {
            table[(Janet)"data"] = Janet.From(item.JsonData);
        }
        return table;
    }

    /// <summary>
    /// Adds the dead-letter id and time to the item table; no checkout id is included.
    /// </summary>
    private static JanetTable DeadLetterToJanetTable(DeadLetterItem dl)
    {
        var table = QueueItemToJanetTable(null, dl.Item);
        table[(Janet)"deadLetterId"] = Janet.From(dl.Id);
        table[(Janet)"deadLetteredAt"] = Janet.From(dl.DeadLetteredAt.ToString("o"));
        return table;
    }
    /// <summary>
    /// Registers g/robots. isAllowed reuses the same check as navigateToUrl, while disable and
    /// enable only change the per-context override.
    /// </summary>
    private void RegisterRobotsNamespace()
    {
        _janet.Eval("(def g/robots @{})");

        _janet.Register("g.robots.isAllowed", SafeJanet(args =>
        {
            if (args.Length < 1) throw new ArgumentException("Usage: (g.robots.isAllowed \"url\")");
            var url = args[0].AsString();
            var blockedReason = CheckRobotsAsync(url!).GetAwaiter().GetResult();
            return Janet.From(blockedReason == null);
        }));
        _janet.Eval("(put g/robots :isAllowed g.robots.isAllowed)");

        _janet.Register("g.robots.getCrawlDelay", SafeJanet(args =>
        {
            if (args.Length < 1) throw new ArgumentException("Usage: (g.robots.getCrawlDelay \"url\")");
            var url = args[0].AsString();
            var robots = _ctx.Robots;
            // Returns nil when there is no robots service, when it is disabled, or after the
            // script disabled robots checks; otherwise it returns the delay in seconds, or nil
            // when none is set.
            if (robots == null || !robots.Enabled)
                return Janet.Nil;
            if (_robotsOverride is false)
                return Janet.Nil;
            var ct = _cts?.Token ?? _ctx.CancellationToken;
            var (_, delay) = robots.CheckAsync(url!, ct).GetAwaiter().GetResult();
            return delay?.TotalSeconds is double seconds
                ? Janet.From(seconds)
                : Janet.Nil;
        }));
        _janet.Eval("(put g/robots :getCrawlDelay g.robots.getCrawlDelay)");

        _janet.Register("g.robots.disable", SafeJanet(args =>
        {
            _robotsOverride = false;
            return Janet.True;
        }));
        _janet.Eval("(put g/robots :disable g.robots.disable)");

        _janet.Register("g.robots.enable", SafeJanet(args =>
        {
            _robotsOverride = null;
            return Janet.True;
        }));
        _janet.Eval("(put g/robots :enable g.robots.enable)");

        _janet.Eval("(put g :robots g/robots)");
    }
    /// <summary>
    /// Registers g/s3 over one S3Namespace created here. Required bucket and key strings come
    /// first, and the optional connection selector is read from the position after the function's
    /// own arguments, e.g. position 2 for getObject and 4 for copyObject. Results are wrapped as
    /// [value nil], except getPresignedUrl, which returns the URL or nil.
    /// </summary>
    private void RegisterS3Namespace()
    {
        _janet.Eval("(def g/s3 @{})");
        var ns = new Namespaces.S3Namespace(_ctx);

        _janet.Register("g.s3.listBuckets", SafeJanet(args =>
        {
            var result = ns.ListBuckets(ResolveScriptS3ConnectionSelector(args));
            return S3Success(result);
        }));
        _janet.Register("g.s3.bucketExists", SafeJanet(args =>
        {
            if (!TryGetRequiredString(args, 0, out var bucketName))
                throw new JanetException("bucketExists requires bucketName");
            var result = ns.BucketExists(ResolveScriptS3ConnectionSelector(args, 1), bucketName);
            return S3Success(result);
        }));
        _janet.Register("g.s3.listObjects", SafeJanet(args =>
        {
            if (!TryGetRequiredString(args, 0, out var bucketName))
                throw new JanetException("listObjects requires bucketName");
            var prefix = GetOptionalString(args, 1);
            var continuationToken = GetOptionalString(args, 2);
            var result = ns.ListObjects(ResolveScriptS3ConnectionSelector(args, 3), bucketName, prefix, continuationToken);
            return S3Success(result);
        }));
        _janet.Register("g.s3.getObjectText", SafeJanet(args =>
        {
            if (!TryGetRequiredString(args, 0, out var bucketName) || !TryGetRequiredString(args, 1, out var key))
                throw new JanetException("getObjectText requires bucketName and key");
            var result = ns.GetObjectText(ResolveScriptS3ConnectionSelector(args, 2), bucketName, key);
            return S3Success(result);
        }));
        _janet.Register("g.s3.getObject", SafeJanet(args =>
        {
            if (!TryGetRequiredString(args, 0, out var bucketName) || !TryGetRequiredString(args, 1, out var key))
                throw new JanetException("getObject requires bucketName and key");
            var result = ns.GetObject(ResolveScriptS3ConnectionSelector(args, 2), bucketName, key);
            return S3Success(result);
        }));
        _janet.Register("g.s3.putObjectText", SafeJanet(args =>
        {
            if (!TryGetRequiredString(args, 0, out var bucketName) || !TryGetRequiredString(args, 1, out var key))
                throw new JanetException("putObjectText requires bucketName, key, and text");
            // Missing text uploads an empty string, and the content type defaults to plain UTF-8
            // text.
            var text = GetOptionalString(args, 2) ?? "";
            var contentType = GetOptionalString(args, 3) ?? "text/plain; charset=utf-8";
            var result = ns.PutObjectText(ResolveScriptS3ConnectionSelector(args, 4), bucketName, key, text, contentType);
            return S3Success(result);
        }));
        _janet.Register("g.s3.putObject", SafeJanet(args =>
        {
            // The content must be a tuple; JanetTupleToBase64 turns it into base64 before upload.
            if (args.Length < 3 || !TryGetRequiredString(args, 0, out var bucketName) ||
                !TryGetRequiredString(args, 1, out var key) || args[2].Type != JanetType.Tuple)
                throw new JanetException("putObject requires bucketName, key, and base64 bytes");
            var contentBase64 = JanetTupleToBase64(args[2]);
            var contentType = GetOptionalString(args, 3);
            var result = ns.PutObject(ResolveScriptS3ConnectionSelector(args, 4), bucketName, key, contentBase64, contentType);
            return S3Success(result);
        }));
        _janet.Register("g.s3.deleteObject", SafeJanet(args =>
        {
            if (!TryGetRequiredString(args, 0, out var bucketName) || !TryGetRequiredString(args, 1, out var key))
                throw new JanetException("deleteObject requires bucketName and key");
            var result = ns.DeleteObject(ResolveScriptS3ConnectionSelector(args, 2), bucketName, key);
            return S3Success(result);
        }));
        _janet.Register("g.s3.objectExists", SafeJanet(args =>
        {
            if (!TryGetRequiredString(args, 0, out var bucketName) || !TryGetRequiredString(args, 1, out var key))
                throw new JanetException("objectExists requires bucketName and key");
            var result = ns.ObjectExists(ResolveScriptS3ConnectionSelector(args, 2), bucketName, key);
            return S3Success(result);
        }));
        _janet.Register("g.s3.createBucket", SafeJanet(args =>
        {
            if (!TryGetRequiredString(args, 0, out var bucketName))
                throw new JanetException("createBucket requires bucketName");
            var result = ns.CreateBucket(ResolveScriptS3ConnectionSelector(args, 1), bucketName);
            return S3Success(result);
        }));
        _janet.Register("g.s3.copyObject", SafeJanet(args =>
        {
            if (!TryGetRequiredString(args, 0, out var sourceBucketName) ||
                !TryGetRequiredString(args, 1, out var sourceKey) ||
                !TryGetRequiredString(args, 2, out var destinationBucketName) ||
                !TryGetRequiredString(args, 3, out var destinationKey))
                throw new JanetException("copyObject requires source bucket, source key, destination bucket, and destination key");
            var result = ns.CopyObject(
                ResolveScriptS3ConnectionSelector(args, 4),
                sourceBucketName,
                sourceKey,
                destinationBucketName,
                destinationKey);
            return S3Success(result);
        }));
        _janet.Register("g.s3.getPresignedUrl", SafeJanet(args =>
        {
            if (!TryGetRequiredString(args, 0, out var bucketName) || !TryGetRequiredString(args, 1, out var key))
                throw new JanetException("getPresignedUrl requires bucketName and key");
            // The expiry defaults to 60 minutes and the method to GET.
            var expiresInMinutes = args.Length > 2 && args[2].Type == JanetType.Number
                ? (int)args[2].AsNumber()
                : 60;
            var method = GetOptionalString(args, 3) ?? "GET";
            var result = ns.GetPresignedUrl(ResolveScriptS3ConnectionSelector(args, 4), bucketName, key, expiresInMinutes, method);
            return result == null ? Janet.Nil : Janet.From(result);
        }));

        _janet.Eval("(put g/s3 :listBuckets g.s3.listBuckets)");
        _janet.Eval("(put g/s3 :bucketExists g.s3.bucketExists)");
        _janet.Eval("(put g/s3 :listObjects g.s3.listObjects)");
        _janet.Eval("(put g/s3 :getObjectText g.s3.getObjectText)");
        _janet.Eval("(put g/s3 :getObject g.s3.getObject)");
        _janet.Eval("(put g/s3 :putObjectText g.s3.putObjectText)");
        _janet.Eval("(put g/s3 :putObject g.s3.putObject)");
        _janet.Eval("(put g/s3 :deleteObject g.s3.deleteObject)");
        _janet.Eval("(put g/s3 :objectExists g.s3.objectExists)");
        _janet.Eval("(put g/s3 :createBucket g.s3.createBucket)");
        _janet.Eval("(put g/s3 :copyObject g.s3.copyObject)");
        _janet.Eval("(put g/s3 :getPresignedUrl g.s3.getPresignedUrl)");
        _janet.Eval("(put g :s3 g/s3)");
    }

    private static Janet S3Success(object value)
    {
        var success = JanetArray.Create(0);
        success.Add(ConvertToJanetValue(value));
        success.Add(Janet.Nil);
        return success;
    }
    /// <summary>
    /// Registers g/screenshot; each function returns the browser's capture result converted with
    /// Janet.From.
    /// </summary>
    private void RegisterScreenshotNamespace()
    {
        _janet.Eval("(def g/screenshot @{})");

        _janet.Register("g.screenshot.screenshot", SafeJanet(args =>
        {
            // The browser captures in its own format; :quality and :format are not applied.
            return Janet.From(_ctx.Browser.ScreenshotAsync().GetAwaiter().GetResult());
        }));

        _janet.Register("g.screenshot.screenshotElement", SafeJanet(args =>
        {
            if (args.Length < 1) throw new JanetException("screenshotElement requires 1 argument: selector");
            var selector = args[0].AsString();
            return Janet.From(_ctx.Browser.ScreenshotElementAsync(selector!).GetAwaiter().GetResult());
        }));

        _janet.Register("g.screenshot.screenshotFullPage", SafeJanet(args => Janet.From(_ctx.Browser.ScreenshotFullPageAsync().GetAwaiter().GetResult())));

        _janet.Eval("(put g/screenshot :screenshot g.screenshot.screenshot)");
        _janet.Eval("(put g/screenshot :screenshotElement g.screenshot.screenshotElement)");
        _janet.Eval("(put g/screenshot :screenshotFullPage g.screenshot.screenshotFullPage)");

        _janet.Eval("(put g :screenshot g/screenshot)");
    }
    /// <summary>
    /// Registers g/search over the workspace search index; the service is resolved on every call.
    /// </summary>
    private void RegisterSearchNamespace()
    {
        _janet.Eval("(def g/search @{})");

        _janet.Register("g.search.index", SafeJanet(args =>
        {
            var svc = GetSearchService();
            if (args.Length < 1) throw new JanetException("index requires a fields table");
            // The fields table is flattened to strings, with nil values skipped.
            var fields = JanetTableToStringDict(args[0]);
            svc.IndexDocument(fields);
            return Janet.Nil;
        }));
        _janet.Eval("(put g/search :index g.search.index)");

        _janet.Register("g.search.query", SafeJanet(args =>
        {
            var svc = GetSearchService();
            if (args.Length < 1) throw new JanetException("query requires a query string");
            var q = args[0].AsString()!;
            // limit defaults to 20 and offset to 0, and a string fourth argument restricts the
            // search to one collection.
            var limit = args.Length > 1 ? (int)args[1].AsNumber() : 20;
            var offset = args.Length > 2 ? (int)args[2].AsNumber() : 0;
            var collection = args.Length > 3 && args[3].Type == JanetType.String
                ? args[3].AsString() : null;
            var results = svc.Query(q, limit, offset, collection);
            var array = JanetArray.Create(0);
            foreach (var r in results)
                array.Add(SearchResultToJanetTable(r));
            return array;
        }));
        _janet.Eval("(put g/search :query g.search.query)");

        _janet.Register("g.search.delete", SafeJanet(args =>
        {
            var svc = GetSearchService();
            if (args.Length < 1) throw new JanetException("delete requires a key");
            svc.DeleteDocument(args[0].AsString()!);
            return Janet.Nil;
        }));
        _janet.Eval("(put g/search :delete g.search.delete)");

        _janet.Register("g.search.deleteByCollection", SafeJanet(args =>
        {
            var svc = GetSearchService();
            if (args.Length < 1) throw new JanetException("deleteByCollection requires a collection name");
            svc.DeleteByCollection(args[0].AsString()!);
            return Janet.Nil;
        }));
        _janet.Eval("(put g/search :deleteByCollection g.search.deleteByCollection)");

        _janet.Register("g.search.count", SafeJanet(args =>
        {
            var svc = GetSearchService();
            string? collection = args.Length > 0 && args[0].Type == JanetType.String
                ? args[0].AsString()
                : null;
            return Janet.From((double)svc.CountDocuments(collection));
        }));
        _janet.Eval("(put g/search :count g.search.count)");

        _janet.Register("g.search.clear", SafeJanet(args =>
        {
            GetSearchService().Clear();
            return Janet.Nil;
        }));
        _janet.Eval("(put g/search :clear g.search.clear)");

        _janet.Eval("(put g :search g/search)");
    }

    private ISearchIndexService GetSearchService() => _ctx.Search
        ?? throw new InvalidOperationException("g.search requires an open workspace");

    /// <summary>
    /// Flattens a table or struct into string pairs. Text-like keys and values use their text,
    /// others use ToString, and nil values are skipped. Any other input gives an empty dictionary.
    /// </summary>
    private static Dictionary<string, string> JanetTableToStringDict(Janet tableVal)
    {
        var result = new Dictionary<string, string>();
        if (tableVal.Type == JanetType.Table)
        {
            using var table = tableVal.AsTable();
            foreach (var kvp in table)
            {
                var key = kvp.Key.Type is JanetType.String or JanetType.Symbol or JanetType.Keyword
                    ? kvp.Key.AsString()
                    : kvp.Key.ToString();
                if (key == null) continue;
                if (kvp.Value.Type == JanetType.Nil) continue;
                var val = kvp.Value.Type is JanetType.String or JanetType.Symbol or JanetType.Keyword
                    ? kvp.Value.AsString()
                    : kvp.Value.ToString();
                if (val != null) result[key] = val;
            }
        }
        else if (tableVal.Type == JanetType.Struct)
        {
            using var st = tableVal.AsStruct();
            foreach (var kvp in st)
            {
                var key = kvp.Key.Type is JanetType.String or JanetType.Symbol or JanetType.Keyword
                    ? kvp.Key.AsString()
                    : kvp.Key.ToString();
                if (key == null) continue;
                if (kvp.Value.Type == JanetType.Nil) continue;
                var val = kvp.Value.Type is JanetType.String or JanetType.Symbol or JanetType.Keyword
                    ? kvp.Value.AsString()
                    : kvp.Value.ToString();
                if (val != null) result[key] = val;
            }
        }
        return result;
    }

    /// <summary>
    /// The result table holds key, an optional collection, score and a fields table.
    /// </summary>
    private static JanetTable SearchResultToJanetTable(SearchResult result)
    {
        var table = JanetTable.Create(0);
        table[(Janet)"key"] = Janet.From(result.Key);
        if (result.Collection != null)
            table[(Janet)"collection"] = Janet.From(result.Collection);
        table[(Janet)"score"] = Janet.From(result.Score);
        var fields = JanetTable.Create(0);
        foreach (var kvp in result.Fields)
            fields[(Janet)kvp.Key] = Janet.From(kvp.Value);
        table[(Janet)"fields"] = fields;
        return table;
    }
    /// <summary>
    /// Registers g/secrets. getSecret returns nil rather than raising when the argument is missing
    /// or not a string, when there is no secrets service, or when the key has no value.
    /// </summary>
    private void RegisterSecretsNamespace()
    {
        _janet.Eval("(def g/secrets @{})");

        _janet.Register("g.secrets.getSecret", SafeJanet(args =>
        {
            if (args.Length < 1 || args[0].Type != JanetType.String)
                return Janet.Nil;

            var key = args[0].AsString();
            var secret = _ctx.Secrets?.GetSecretValue(key!);
            if (secret == null) return Janet.Nil;
            return Janet.From(secret);
        }));
        _janet.Eval("(put g/secrets :getSecret g.secrets.getSecret)");

        _janet.Eval("(put g :secrets g/secrets)");
    }
    /// <summary>
    /// Registers g/store, a keyed JSON document store split into collections, with
    /// DefaultStoreCollection used when no collection is given.
    /// </summary>
    private void RegisterStoreNamespace()
    {
        _janet.Eval("(def g/store @{})");

        _janet.Register("g.store.put", SafeJanet(args =>
        {
            if (args.Length < 2)
                throw new JanetException("put requires 2 arguments: key and value");

            var key = args[0].AsString();
            string? collection = null;
            string json;

            // Any table or struct second argument is treated as an options wrapper, so storing a
            // table needs {:data tbl}, and an options table without data raises. Other values are
            // stored directly as JSON; e.g. (g.store.put "k" 5) stores 5.
            var val = args[1];
            if (val.Type == JanetType.Table || val.Type == JanetType.Struct)
            {
                collection = GetStringOpt(val, "collection");
                var dataVal = GetOpt(val, "data");
                if (dataVal.Type == JanetType.Nil)
                    throw new JanetException("data is required in options");
                json = JanetToJson(dataVal);
            }
            else
            {
                json = JanetToJson(val);
            }

            GetStore().Upsert(collection ?? DefaultStoreCollection, key!, json);
            return Janet.Nil;
        }));
        _janet.Eval("(put g/store :put g.store.put)");

        _janet.Register("g.store.get", SafeJanet(args =>
        {
            if (args.Length < 1) throw new JanetException("get requires 1 argument: key");
            var key = args[0].AsString();
            string? collection = args.Length > 1 && args[1].Type == JanetType.String
                ? args[1].AsString() : null;

            // get returns the document's JSON text rather than a table, whereas list and search
            // parse it into tables.
            var doc = GetStore().GetByKey(collection ?? DefaultStoreCollection, key!);
            return doc != null ? Janet.From(StoreDocumentData.ToJson(doc.BsonData)) : Janet.Nil;
        }));
        _janet.Eval("(put g/store :get g.store.get)");

        _janet.Register("g.store.list", SafeJanet(args =>
        {
            int skip = 0, take = 100;
            string? collection = null;

            if (args.Length > 0 && (args[0].Type == JanetType.Table || args[0].Type == JanetType.Struct))
            {
                var opts = args[0];
                collection = GetStringOpt(opts, "collection");
                var skipVal = GetOpt(opts, "skip");
                if (skipVal.Type == JanetType.Number) skip = (int)skipVal.AsNumber();
                var takeVal = GetOpt(opts, "take");
                if (takeVal.Type == JanetType.Number) take = (int)takeVal.AsNumber();
            }

            // Orders by updatedAt with the flag false; skip defaults to 0 and take to 100.
            var items = GetStore().List(collection ?? DefaultStoreCollection, skip, take, "updatedAt", false);
            var array = JanetArray.Create(0);
            foreach (var doc in items)
                array.Add(StoreDocToJanetTable(doc));
            return array;
        }));
        _janet.Eval("(put g/store :list g.store.list)");

        _janet.Register("g.store.search", SafeJanet(args =>
        {
            if (args.Length < 1) throw new JanetException("search requires a filter table");
            var filterArg = args[0];
            string? collection = null;
            string json;

            // The filter must sit under :filter in an options table, with :collection optional; a
            // missing filter or a non-table argument raises.
            if (filterArg.Type == JanetType.Table || filterArg.Type == JanetType.Struct)
            {
                collection = GetStringOpt(filterArg, "collection");
                var filterVal = GetOpt(filterArg, "filter");
                if (filterVal.Type == JanetType.Nil)
                    throw new JanetException("filter is required in options");
                json = JanetToJson(filterVal);
            }
            else
            {
                throw new JanetException("search requires a filter table");
            }

            int skip = 0, take = 100;
            if (args.Length > 1)
            {
                var skipVal = filterArg.Type == JanetType.Table || filterArg.Type == JanetType.Struct
                    ? GetOpt(filterArg, "skip") : Janet.Nil;
                if (skipVal.Type == JanetType.Number) skip = (int)skipVal.AsNumber();
                var takeVal = filterArg.Type == JanetType.Table || filterArg.Type == JanetType.Struct
                    ? GetOpt(filterArg, "take") : Janet.Nil;
                if (takeVal.Type == JanetType.Number) take = (int)takeVal.AsNumber();
            }

            // Each field of the filter must equal the document's value at that (dotted) path.
            var filter = LiteDB.JsonSerializer.Deserialize(json).AsDocument;
            var items = GetStore().Query(collection ?? DefaultStoreCollection, StoreDocumentQuery.Empty with
            {
                EqualsTo = filter.ToDictionary(field => field.Key, field => field.Value),
                Skip = skip,
                Take = take
            });
            var array = JanetArray.Create(0);
            foreach (var doc in items)
                array.Add(StoreDocToJanetTable(doc));
            return array;
        }));
        _janet.Eval("(put g/store :search g.store.search)");

        _janet.Register("g.store.delete", SafeJanet(args =>
        {
            if (args.Length < 1) throw new JanetException("delete requires 1 argument: key");
            var key = args[0].AsString();
            string? collection = args.Length > 1 && args[1].Type == JanetType.String
                ? args[1].AsString() : null;

            // Returns the repository's deleted flag as a boolean.
            var deleted = GetStore().Delete(collection ?? DefaultStoreCollection, key!);
            return Janet.From(deleted);
        }));
        _janet.Eval("(put g/store :delete g.store.delete)");

        _janet.Register("g.store.count", SafeJanet(args =>
        {
            string? collection = args.Length > 0 && args[0].Type == JanetType.String
                ? args[0].AsString() : null;

            var count = GetStore().Count(collection ?? DefaultStoreCollection);
            return Janet.From((double)count);
        }));
        _janet.Eval("(put g/store :count g.store.count)");

        _janet.Register("g.store.clear", SafeJanet(args =>
        {
            string? collection = args.Length > 0 && args[0].Type == JanetType.String
                ? args[0].AsString() : null;

            GetStore().Clear(collection ?? DefaultStoreCollection);
            return Janet.Nil;
        }));
        _janet.Eval("(put g/store :clear g.store.clear)");

        _janet.Register("g.store.collections", SafeJanet(args =>
        {
            var names = GetStore().GetCollections();
            var array = JanetArray.Create(0);
            foreach (var name in names.ToArray())
                array.Add(Janet.From(name));
            return array;
        }));
        _janet.Eval("(put g/store :collections g.store.collections)");

        _janet.Eval("(put g :store g/store)");
    }

    private IScriptStoreRepository GetStore() => _ctx.Store
        ?? throw new InvalidOperationException("g.store requires an open workspace");

    /// <summary>
    /// Converts through CLR values, so numbers serialize as doubles and keywords as plain strings;
    /// e.g. {:n 1} becomes {"n":1.0}.
    /// </summary>
    private static string JanetToJson(Janet value)
    {
        var obj = ConvertJanetValueToObject(value);
        return JsonConvert.SerializeObject(obj);
    }

    /// <summary>
    /// The data is parsed back from the stored JSON into a table; if parsing fails, the raw JSON
    /// string is kept instead.
    /// </summary>
    private static JanetTable StoreDocToJanetTable(StoreDocument doc)
    {
        var table = JanetTable.Create(0);
        table[(Janet)"key"] = Janet.From(doc.Key);
        table[(Janet)"createdAt"] = Janet.From(doc.CreatedAt.ToString("o"));
        table[(Janet)"updatedAt"] = Janet.From(doc.UpdatedAt.ToString("o"));
        try
        {
            var result = JsonConvert.DeserializeObject<Dictionary<string, object?>>(StoreDocumentData.ToJson(doc.BsonData));
            table[(Janet)"data"] = ConvertToJanetValue(result);
        }
        catch
        {
            table[(Janet)"data"] = Janet.From(StoreDocumentData.ToJson(doc.BsonData));
        }
        return table;
    }


    /// <summary>
    /// Registers g/stt for speech to text; each function raises when the context has no STT
    /// service.
    /// </summary>
    private void RegisterSttNamespace()
    {
        _janet.Eval("(def g/stt @{})");

        _janet.Register("g.stt.loadModel", SafeJanet(args =>
        {
            if (_ctx.Stt == null)
                throw new InvalidOperationException("STT service not available. Feature 'local.stt' is unavailable.");

            var path = args.Length > 0 ? args[0].AsString() : null;
            // A nil model path raises. After loading, IsLoaded must be true or the call fails.
            _ctx.Stt.LoadModelAsync(path ?? throw new JanetException("loadModel requires a model path")).GetAwaiter().GetResult();
            if (!_ctx.Stt.IsLoaded)
                throw new InvalidOperationException("Failed to load Whisper model");
            return Janet.Nil;
        }));

        _janet.Register("g.stt.listen", SafeJanet(args =>
        {
            if (_ctx.Stt == null)
                throw new InvalidOperationException("STT service not available. Feature 'local.stt' is unavailable.");
            if (!_ctx.Stt.GetInputDevices().Any())
                throw new InvalidOperationException("No microphone device available");

            // The duration comes from the second argument when it is a number, else from the
            // first, else 5 seconds. Empty text returns nil.
            double seconds = 5;
            if (args.Length > 1 && args[1].Type == JanetType.Number)
                seconds = args[1].AsNumber();
            else if (args.Length > 0 && args[0].Type == JanetType.Number)
                seconds = args[0].AsNumber();

            var text = _ctx.Stt.ListenAsync(TimeSpan.FromSeconds(seconds), _ctx.CancellationToken).GetAwaiter().GetResult();
            return string.IsNullOrEmpty(text) ? Janet.Nil : ConvertToJanetValue(text);
        }));

        _janet.Register("g.stt.transcribeFile", SafeJanet(args =>
        {
            if (_ctx.Stt == null)
                throw new InvalidOperationException("STT service not available. Feature 'local.stt' is unavailable.");

            var filepath = args[0].AsString()!;
            using var audio = File.OpenRead(filepath);
            // Segment texts are joined with spaces and trimmed, and an empty result returns nil.
            var text = string.Join(" ", _ctx.Stt.TranscribeAsync(audio, _ctx.CancellationToken).GetAwaiter().GetResult().Select(r => r.Text)).Trim();
            return text.Length > 0 ? ConvertToJanetValue(text) : Janet.Nil;
        }));

        _janet.Eval("(put g/stt :loadModel g.stt.loadModel)");
        _janet.Eval("(put g/stt :listen g.stt.listen)");
        _janet.Eval("(put g/stt :transcribeFile g.stt.transcribeFile)");

        _janet.Eval("(put g :stt g/stt)");
    }
    /// <summary>
    /// Registers g/tabs over the context's tab manager.
    /// </summary>
    private void RegisterTabsNamespace()
    {
        _janet.Eval("(def g/tabs @{})");

        _janet.Register("g.tabs.newBrowserTab", SafeJanet(args =>
        {
            string? name = null;
            if (args.Length > 0)
            {
                var arg = args[0];
                if (arg.Type == JanetType.String)
                    name = arg.AsString();
                else if (arg.Type == JanetType.Table || arg.Type == JanetType.Struct)
                    name = GetStringOpt(arg, "name");
            }

            // Tabs created by MCP-origin scripts are tagged as MCP and all others as user-script
            // tabs. The name may be a plain string or {:name ...}.
            var tabOrigin = _ctx.Origin == ScriptTaskOrigin.Mcp ? TabOrigin.Mcp : TabOrigin.UserScript;
            var tab = _ctx.TabManager.CreateTabAsync(name, tabOrigin).GetAwaiter().GetResult();
            return Janet.From(tab.Id);
        }));
        _janet.Eval("(put g/tabs :newBrowserTab g.tabs.newBrowserTab)");

        _janet.Register("g.tabs.closeTab", SafeJanet(args =>
        {
            if (args.Length < 1) throw new JanetException("closeTab requires 1 argument: tabId");
            var tabId = args[0].AsString();
            _ctx.TabManager.CloseTab(tabId!);
            return Janet.Nil;
        }));
        _janet.Eval("(put g/tabs :closeTab g.tabs.closeTab)");

        _janet.Register("g.tabs.getTabs", SafeJanet(args =>
        {
            var activeId = _ctx.TabManager.ActiveTabId;
            var tabs = _ctx.TabManager.GetAllTabs()
                .Select(t =>
                {
                    var table = JanetTable.Create(0);
                    table[(Janet)"id"] = (Janet)t.Id;
                    table[(Janet)"name"] = (Janet)(t.Name ?? "");
                    table[(Janet)"url"] = (Janet)(t.Url ?? "");
                    table[(Janet)"pageTitle"] = (Janet)(t.PageTitle ?? "");
                    table[(Janet)"isActive"] = (Janet)(t.Id == activeId);
                    return (Janet)table;
                })
                .ToArray();
            var array = JanetArray.Create(tabs.Length);
            foreach (var tab in tabs)
                array.Add(tab);
            return array;
        }));
        _janet.Eval("(put g/tabs :getTabs g.tabs.getTabs)");

        _janet.Register("g.tabs.setActiveBrowserTab", SafeJanet(args =>
        {
            if (args.Length < 1) throw new JanetException("setActiveBrowserTab requires 1 argument: tabId");
            var tabId = args[0].AsString();
            _ctx.TabManager.SetActiveTab(tabId!);
            return Janet.True;
        }));
        _janet.Eval("(put g/tabs :setActiveBrowserTab g.tabs.setActiveBrowserTab)");

        _janet.Register("g.tabs.getActiveBrowserTab", SafeJanet(args =>
        {
            var activeId = _ctx.TabManager.ActiveTabId;
            if (activeId == null) return Janet.Nil;
            return Janet.From(activeId);
        }));
        _janet.Eval("(put g/tabs :getActiveBrowserTab g.tabs.getActiveBrowserTab)");

        _janet.Register("g.tabs.findTabByUrl", SafeJanet(args =>
        {
            if (args.Length < 1)
                throw new JanetException("findTabByUrl requires 1 argument: url pattern");
            var pattern = args[0].AsString()!;
            // findTabByUrl matches the URL, and findTabByTitle the page title with the tab name as
            // fallback; the matching itself is done by TabsNamespace.FindTab.
            var tab = FindTab(pattern, t => t.Url ?? "");
            return tab != null ? JanetTabToTable(tab) : Janet.Nil;
        }));
        _janet.Eval("(put g/tabs :findTabByUrl g.tabs.findTabByUrl)");

        _janet.Register("g.tabs.findTabByTitle", SafeJanet(args =>
        {
            if (args.Length < 1)
                throw new JanetException("findTabByTitle requires 1 argument: title pattern");
            var pattern = args[0].AsString()!;
            var tab = FindTab(pattern, t => t.PageTitle ?? t.Name ?? "");
            return tab != null ? JanetTabToTable(tab) : Janet.Nil;
        }));
        _janet.Eval("(put g/tabs :findTabByTitle g.tabs.findTabByTitle)");

        _janet.Eval("(put g :tabs g/tabs)");
    }

    private BrowserTabInfo? FindTab(string pattern, Func<BrowserTabInfo, string> fieldSelector) =>
        Namespaces.TabsNamespace.FindTab(_ctx.TabManager!, pattern, fieldSelector);

    private JanetTable JanetTabToTable(BrowserTabInfo tab)
    {
        var table = JanetTable.Create(0);
        table[(Janet)"id"] = (Janet)tab.Id;
        table[(Janet)"name"] = (Janet)(tab.Name ?? "");
        table[(Janet)"url"] = (Janet)(tab.Url ?? "");
        table[(Janet)"pageTitle"] = (Janet)(tab.PageTitle ?? "");
        table[(Janet)"isActive"] = (Janet)(tab.Id == _ctx.TabManager.ActiveTabId);
        return table;
    }
    /// <summary>
    /// Registers g/tool. getArgs returns the tool arguments JSON as Janet values, or nil when there
    /// are none.
    /// </summary>
    private void RegisterToolNamespace()
    {
        _janet.Eval("(def g/tool @{})");

        _janet.Register("g.tool.getArgs", SafeJanet(args =>
        {
            if (string.IsNullOrEmpty(_ctx.ToolArgsJson))
                return Janet.Nil;
            using var doc = System.Text.Json.JsonDocument.Parse(_ctx.ToolArgsJson);
            return JsonElementToJanetValue(doc.RootElement);
        }));
        _janet.Eval("(put g/tool :getArgs g.tool.getArgs)");

        _janet.Eval("(put g :tool g/tool)");
    }

    /// <summary>
    /// JSON objects become tables with string keys, arrays become arrays, numbers become doubles,
    /// and null or undefined become nil.
    /// </summary>
    private static Janet JsonElementToJanetValue(System.Text.Json.JsonElement element)
    {
        switch (element.ValueKind)
        {
            case System.Text.Json.JsonValueKind.Object:
                var table = JanetTable.Create(0);
                foreach (var prop in element.EnumerateObject())
                {
                    table[(Janet)prop.Name] = JsonElementToJanetValue(prop.Value);
                }
                return table;
            case System.Text.Json.JsonValueKind.Array:
                var array = JanetArray.Create(0);
                foreach (var item in element.EnumerateArray())
                {
                    array.Add(JsonElementToJanetValue(item));
                }
                return array;
            case System.Text.Json.JsonValueKind.String:
                return Janet.From(element.GetString() ?? "");
            case System.Text.Json.JsonValueKind.Number:
                return Janet.From(element.GetDouble());
            case System.Text.Json.JsonValueKind.True:
                return Janet.True;
            case System.Text.Json.JsonValueKind.False:
                return Janet.False;
            default:
                return Janet.Nil;
        }
    }
    /// <summary>
    /// Registers g/trigger. getContext raises outside a trigger and otherwise copies the trigger
    /// dictionary into a table.
    /// </summary>
    private void RegisterTriggerNamespace()
    {
        _janet.Eval("(def g/trigger @{})");

        _janet.Register("g.trigger.getContext", SafeJanet(args =>
        {
            if (_ctx.TriggerContext == null)
                throw new InvalidOperationException("Not running in a trigger context");

            var table = JanetTable.Create(0);
            foreach (var kvp in _ctx.TriggerContext)
            {
                table[(Janet)kvp.Key] = ConvertToJanetValue(kvp.Value);
            }
            return table;
        }));
        _janet.Eval("(put g/trigger :getContext g.trigger.getContext)");

        _janet.Eval("(put g :trigger g/trigger)");
    }

    /// <summary>
    /// Registers g/tts; each function raises when the context has no TTS service.
    /// </summary>
    private void RegisterTtsNamespace()
    {
        _janet.Eval("(def g/tts @{})");

        _janet.Register("g.tts.speak", SafeJanet(args =>
        {
            if (_ctx.Tts == null)
                throw new InvalidOperationException("TTS service not available. Feature 'local.tts' is unavailable.");

            if (args.Length < 1 || args[0].Type != JanetType.String)
                throw new InvalidOperationException("Usage: (g.tts.speak \"text\" [opts])");

            var text = args[0].AsString()!;
            // The voice is optional; the rate defaults to 0 and is truncated to int.
            var voice = args.Length > 1 && args[1].Type == JanetType.String
                ? args[1].AsString()
                : null;
            var rate = args.Length > 2 && args[2].Type == JanetType.Number
                ? (int)args[2].AsNumber()
                : 0;

            _ctx.Tts.Speak(text, voice, rate);
            return Janet.True;
        }));

        _janet.Register("g.tts.getVoices", SafeJanet(args =>
        {
            if (_ctx.Tts == null)
                throw new InvalidOperationException("TTS service not available. Feature 'local.tts' is unavailable.");

            var voices = _ctx.Tts.GetVoices();
            var array = JanetArray.Create(0);
            foreach (var voice in voices)
                array.Add(Janet.From(voice));
            return array;
        }));

        _janet.Register("g.tts.stop", SafeJanet(args =>
        {
            if (_ctx.Tts == null)
                throw new InvalidOperationException("TTS service not available. Feature 'local.tts' is unavailable.");

            _ctx.Tts.Stop();
            return Janet.True;
        }));

        _janet.Eval("(put g/tts :speak g.tts.speak)");
        _janet.Eval("(put g/tts :getVoices g.tts.getVoices)");
        _janet.Eval("(put g/tts :stop g.tts.stop)");

        _janet.Eval("(put g :tts g/tts)");
    }
    /// <summary>
    /// Registers g/viewport over the tab manager's viewport settings.
    /// </summary>
    private void RegisterViewportNamespace()
    {
        _janet.Eval("(def g/viewport @{})");

        _janet.Register("g.viewport.setViewport", SafeJanet(args =>
        {
            string? tabId = null;
            string? preset = null;
            int? width = null;
            int? height = null;

            // tabId takes precedence over browserTabId, and a null tab id is passed on to the tab
            // manager unchanged.
            if (args.Length > 0)
            {
                var arg = args[0];
                var tabIdVal = GetStringOpt(arg, "tabId");
                if (tabIdVal != null) tabId = tabIdVal;
                var browserTabIdVal = GetStringOpt(arg, "browserTabId");
                if (browserTabIdVal != null && tabId == null) tabId = browserTabIdVal;
                var presetVal = GetStringOpt(arg, "preset");
                if (presetVal != null) preset = presetVal;
                var widthVal = GetOpt(arg, "width");
                if (widthVal.Type == JanetType.Number)
                    width = (int)widthVal.AsNumber();
                var heightVal = GetOpt(arg, "height");
                if (heightVal.Type == JanetType.Number)
                    height = (int)heightVal.AsNumber();
            }

            // A preset name takes priority. Otherwise both width and height are needed, and
            // anything less, such as width alone, resets the viewport to the "Native" preset.
            if (!string.IsNullOrEmpty(preset))
            {
                _ctx.TabManager.SetViewportByName(tabId, preset);
            }
            else if (width.HasValue && height.HasValue)
            {
                _ctx.TabManager.SetViewportByDimensions(tabId, width.Value, height.Value);
            }
            else
            {
                _ctx.TabManager.SetViewportByName(tabId, "Native");
            }

            return Janet.Nil;
        }));

        _janet.Register("g.viewport.getViewport", SafeJanet(args =>
        {
            // The tab defaults to the active tab; with no tab or no viewport the result is nil.
            var arg = args.Length > 0 && args[0].Type is JanetType.Table or JanetType.Struct ? args[0] : Janet.Nil;
            var tabId = GetStringOpt(arg, "tabId") ?? _ctx.TabManager.ActiveTabId;
            var viewport = tabId == null ? null : _ctx.TabManager.GetViewport(tabId);
            return viewport == null ? Janet.Nil : ConvertToJanetValue(ToScriptValue(viewport));
        }));

        _janet.Register("g.viewport.getViewportPresets", SafeJanet(args =>
        {
            // Preset names come from a new ViewportRuntimeService created for each call.
            var presets = new Talletix.Services.ViewportRuntimeService().GetPresetNames();
            var array = JanetArray.Create(0);
            foreach (var preset in presets)
                array.Add(Janet.From(preset));
            return array;
        }));

        _janet.Eval("(put g/viewport :setViewport g.viewport.setViewport)");
        _janet.Eval("(put g/viewport :getViewport g.viewport.getViewport)");
        _janet.Eval("(put g/viewport :getViewportPresets g.viewport.getViewportPresets)");
        _janet.Eval("(put g :viewport g/viewport)");
    }

    /// <summary>
    /// Registers g/workers to start and control queue worker pools, plus g/worker and
    /// g/worker/workflow for scripts running as a worker.
    /// </summary>
    private void RegisterWorkersNamespace()
    {
        _janet.Eval("(def g/workers @{})");

        _janet.Register("g.workers.start", SafeJanet(args =>
        {
            var svc = GetWorkerService();
            if (args.Length < 1)
                throw new JanetException("start requires a configuration table");

            var cfg = args[0];
            var config = new WorkerStartConfig();

            var clearTabsVal = GetOpt(cfg, "clearTabs");
            if (clearTabsVal.Type == JanetType.Boolean) config.ClearTabs = clearTabsVal.AsBoolean();

            var layoutVal = GetOpt(cfg, "layout");
            if (layoutVal.Type == JanetType.String) config.Layout = layoutVal.AsString();

            // workers may be an array or a tuple of tables. Non-table entries are skipped, and
            // each key is applied only when it has the matching type, e.g. {:queue "jobs"
            // :concurrency 4 :throttle {:requestsPerMinute 30}}.
            var workersVal = GetOpt(cfg, "workers");
            if (workersVal.Type == JanetType.Array)
            {
                using var arr = workersVal.AsArray();
                foreach (var item in arr)
                {
                    if (item.Type == JanetType.Table || item.Type == JanetType.Struct)
                    {
                        var wp = new WorkerPoolConfig();
                        var queueVal = GetStringOpt(item, "queue");
                        if (queueVal != null) wp.QueueName = queueVal;

                        var scriptVal = GetStringOpt(item, "script");
                        if (scriptVal != null) wp.ScriptPath = scriptVal;

                        var concVal = GetOpt(item, "concurrency");
                        if (concVal.Type == JanetType.Number) wp.Concurrency = (int)concVal.AsNumber();

                        var deqVal = GetStringOpt(item, "dequeue");
                        if (deqVal != null) wp.DequeueStrategy = deqVal;

                        var wfVal = GetOpt(item, "requiresWorkflowEnvelope");
                        if (wfVal.Type == JanetType.Boolean) wp.RequiresWorkflowEnvelope = wfVal.AsBoolean();

                        var browserVal = GetOpt(item, "requiresBrowser");
                        if (browserVal.Type == JanetType.Boolean) wp.RequiresBrowser = browserVal.AsBoolean();

                        var throttleVal = GetOpt(item, "throttle");
                        if (throttleVal.Type is JanetType.Table or JanetType.Struct)
                        {
                            var rpm = GetOpt(throttleVal, "requestsPerMinute");
                            if (rpm.Type == JanetType.Number) wp.ThrottleRequestsPerMinute = (int)rpm.AsNumber();
                        }

                        config.Workers.Add(wp);
                    }
                }
            }
            else if (workersVal.Type == JanetType.Tuple)
            {
                using var tpl = workersVal.AsTuple();
                foreach (var item in tpl)
                {
                    if (item.Type == JanetType.Table || item.Type == JanetType.Struct)
                    {
                        var wp = new WorkerPoolConfig();
                        var queueVal = GetStringOpt(item, "queue");
                        if (queueVal != null) wp.QueueName = queueVal;

                        var scriptVal = GetStringOpt(item, "script");
                        if (scriptVal != null) wp.ScriptPath = scriptVal;

                        var concVal = GetOpt(item, "concurrency");
                        if (concVal.Type == JanetType.Number) wp.Concurrency = (int)concVal.AsNumber();

                        var deqVal = GetStringOpt(item, "dequeue");
                        if (deqVal != null) wp.DequeueStrategy = deqVal;

                        var wfVal = GetOpt(item, "requiresWorkflowEnvelope");
                        if (wfVal.Type == JanetType.Boolean) wp.RequiresWorkflowEnvelope = wfVal.AsBoolean();

                        var browserVal = GetOpt(item, "requiresBrowser");
                        if (browserVal.Type == JanetType.Boolean) wp.RequiresBrowser = browserVal.AsBoolean();

                        var throttleVal = GetOpt(item, "throttle");
                        if (throttleVal.Type is JanetType.Table or JanetType.Struct)
                        {
                            var rpm = GetOpt(throttleVal, "requestsPerMinute");
                            if (rpm.Type == JanetType.Number) wp.ThrottleRequestsPerMinute = (int)rpm.AsNumber();
                        }

                        config.Workers.Add(wp);
                    }
                }
            }

            // Passes the calling script's origin along with the collected configuration.
            svc.Start(config, _ctx.Origin);
            return Janet.Nil;
        }));
        _janet.Eval("(put g/workers :start g.workers.start)");

        _janet.Register("g.workers.stop", SafeJanet(args =>
        {
            GetWorkerService().Stop();
            return Janet.Nil;
        }));
        _janet.Eval("(put g/workers :stop g.workers.stop)");

        _janet.Register("g.workers.pause", SafeJanet(args =>
        {
            GetWorkerService().Pause();
            return Janet.Nil;
        }));
        _janet.Eval("(put g/workers :pause g.workers.pause)");

        _janet.Register("g.workers.resume", SafeJanet(args =>
        {
            GetWorkerService().Resume();
            return Janet.Nil;
        }));
        _janet.Eval("(put g/workers :resume g.workers.resume)");

        _janet.Register("g.workers.status", SafeJanet(args =>
        {
            // Counts become Janet numbers, nextEligibleAt becomes a round-trip string or nil, and
            // waitingReason becomes text or nil.
            var statuses = GetWorkerService().GetStatus(true);
            var array = JanetArray.Create(0);
            foreach (var s in statuses)
            {
                var table = JanetTable.Create(0);
                table[(Janet)"queue"] = Janet.From(s.Queue);
                table[(Janet)"script"] = Janet.From(s.Script);
                table[(Janet)"state"] = Janet.From(s.State);
                table[(Janet)"concurrency"] = Janet.From((double)s.Concurrency);
                table[(Janet)"activeWorkers"] = Janet.From((double)s.ActiveWorkers);
                table[(Janet)"inFlightItems"] = Janet.From((double)s.InFlightItems);
                table[(Janet)"processed"] = Janet.From((double)s.Processed);
                table[(Janet)"failed"] = Janet.From((double)s.Failed);
                table[(Janet)"remaining"] = Janet.From((double)s.Remaining);
                table[(Janet)"eligibleRemaining"] = Janet.From((double)s.EligibleRemaining);
                table[(Janet)"heldItemCount"] = Janet.From((double)s.HeldItemCount);
                table[(Janet)"heldGroupCount"] = Janet.From((double)s.HeldGroupCount);
                table[(Janet)"nextEligibleAt"] = s.NextEligibleAt != null
                    ? Janet.From(s.NextEligibleAt.Value.ToString("o"))
                    : Janet.Nil;
                table[(Janet)"waitingReason"] = s.WaitingReason != null
                    ? Janet.From(s.WaitingReason)
                    : Janet.Nil;
                table[(Janet)"paused"] = Janet.From(s.Paused);
                table[(Janet)"requiresBrowser"] = Janet.From(s.RequiresBrowser);
                array.Add(table);
            }
            return array;
        }));
        _janet.Eval("(put g/workers :status g.workers.status)");

        _janet.Eval("(put g :workers g/workers)");

        _janet.Eval("(def g/worker @{})");

        _janet.Register("g.worker.getContext", SafeJanet(args =>
        {
            var svc = GetWorkerService();
            // Requires a task id and a worker context registered under it; the item is converted
            // recursively.
            if (string.IsNullOrWhiteSpace(_ctx.TaskId))
                throw new InvalidOperationException("Worker task id is not available.");
            var wctx = svc.GetWorkerContext(_ctx.TaskId);
            if (wctx == null)
                throw new InvalidOperationException("Not running in a worker context");

            var table = JanetTable.Create(0);
            table[(Janet)"tabId"] = Janet.From(wctx.TabId);
            table[(Janet)"queueName"] = Janet.From(wctx.QueueName);
            if (wctx.PrefetchTabId != null)
                table[(Janet)"prefetchTabId"] = Janet.From(wctx.PrefetchTabId);
            table[(Janet)"item"] = ConvertToJanetValue(wctx.Item);
            return table;
        }));

        _janet.Eval("(def g/worker/workflow @{})");

        // Access to the workflow item of the current worker goes through WorkerWorkflowHelper and
        // the workflow ledger.
        _janet.Register("g.worker.workflow.getContext", SafeJanet(args =>
            ConvertToJanetValue(WorkerWorkflowHelper.ToDictionary(
                WorkerWorkflowHelper.GetContext(GetWorkerService(), _ctx.TaskId)))));
        _janet.Register("g.worker.workflow.getItem", SafeJanet(args =>
            WorkflowItemToJanetTable(
                WorkerWorkflowHelper.GetItem(GetWorkflowLedger(), GetWorkerService(), _ctx.TaskId))));
        _janet.Register("g.worker.workflow.claim", SafeJanet(args =>
        {
            var opts = args.Length > 0 ? args[0] : Janet.Nil;
            // The lease defaults to 5 minutes, given in milliseconds through leaseDurationMs, and
            // the owner defaults to the task id, then to "worker".
            var duration = GetWorkflowInt(opts, "leaseDurationMs");
            return WorkflowItemToJanetTable(WorkerWorkflowHelper.Claim(
                GetWorkflowLedger(),
                GetWorkerService(),
                GetWorkflowString(opts, "leaseOwner") ?? _ctx.TaskId ?? "worker",
                duration.HasValue
                    ? TimeSpan.FromMilliseconds(duration.Value)
                    : TimeSpan.FromMinutes(5),
                GetWorkflowDateTime(opts, "nowUtc"),
                _ctx.TaskId));
        }));
        _janet.Register("g.worker.workflow.complete", SafeJanet(args =>
        {
            var opts = args.Length > 0 ? args[0] : Janet.Nil;
            var context = WorkerWorkflowHelper.GetContext(GetWorkerService(), _ctx.TaskId);
            return WorkflowItemToJanetTable(GetWorkflowLedger().CompleteItem(
                context.ItemId,
                GetWorkflowString(opts, "leaseOwner"),
                GetWorkflowMetadataJson(opts)));
        }));
        _janet.Register("g.worker.workflow.fail", SafeJanet(args =>
        {
            if (args.Length < 1)
                throw new JanetException("fail requires errorOrOptions");
            var opts = args[0];
            // Accepts a bare error string or a table; with a string, the other failure fields are
            // left null.
            var error = opts.Type == JanetType.String
                ? opts.AsString()
                : GetWorkflowString(opts, "error");
            if (string.IsNullOrWhiteSpace(error)) throw new ArgumentException("error is required.");
            var context = WorkerWorkflowHelper.GetContext(GetWorkerService(), _ctx.TaskId);
            return WorkflowItemToJanetTable(GetWorkflowLedger().FailItem(
                context.ItemId,
                new WorkflowFailureOptions
                {
                    Error = error,
                    ErrorType = opts.Type == JanetType.String ? null : GetWorkflowString(opts, "errorType"),
                    LeaseOwner = opts.Type == JanetType.String ? null : GetWorkflowString(opts, "leaseOwner"),
                    NextRetryAt = opts.Type == JanetType.String ? null : GetWorkflowDateTime(opts, "nextRetryAt"),
                    MetadataJson = opts.Type == JanetType.String ? null : GetWorkflowMetadataJson(opts)
                }));
        }));
        _janet.Register("g.worker.workflow.release", SafeJanet(args =>
        {
            // release defaults the lease owner the same way claim does.
            var opts = args.Length > 0 ? args[0] : Janet.Nil;
            var context = WorkerWorkflowHelper.GetContext(GetWorkerService(), _ctx.TaskId);
            return WorkflowItemToJanetTable(GetWorkflowLedger().ReleaseItem(
                context.ItemId,
                GetWorkflowString(opts, "leaseOwner") ?? _ctx.TaskId ?? "worker"));
        }));
        _janet.Register("g.worker.workflow.retry", SafeJanet(args =>
        {
            var opts = args.Length > 0 ? args[0] : Janet.Nil;
            var context = WorkerWorkflowHelper.GetContext(GetWorkerService(), _ctx.TaskId);
            return WorkflowItemToJanetTable(GetWorkflowLedger().RetryItem(
                context.ItemId,
                GetWorkflowDateTime(opts, "nextRetryAt")));
        }));
        _janet.Register("g.worker.workflow.deadLetter", SafeJanet(args =>
        {
            if (args.Length < 1)
                throw new JanetException("deadLetter requires reasonOrOptions");
            var opts = args[0];
            var reason = opts.Type == JanetType.String
                ? opts.AsString()
                : GetWorkflowString(opts, "reason");
            if (string.IsNullOrWhiteSpace(reason)) throw new ArgumentException("reason is required.");
            var context = WorkerWorkflowHelper.GetContext(GetWorkerService(), _ctx.TaskId);
            return WorkflowItemToJanetTable(GetWorkflowLedger().DeadLetterItem(context.ItemId, reason));
        }));

        _janet.Eval("(put g/worker/workflow :getContext g.worker.workflow.getContext)");
        _janet.Eval("(put g/worker/workflow :getItem g.worker.workflow.getItem)");
        _janet.Eval("(put g/worker/workflow :claim g.worker.workflow.claim)");
        _janet.Eval("(put g/worker/workflow :complete g.worker.workflow.complete)");
        _janet.Eval("(put g/worker/workflow :fail g.worker.workflow.fail)");
        _janet.Eval("(put g/worker/workflow :release g.worker.workflow.release)");
        _janet.Eval("(put g/worker/workflow :retry g.worker.workflow.retry)");
        _janet.Eval("(put g/worker/workflow :deadLetter g.worker.workflow.deadLetter)");

        _janet.Eval("(put g/worker :workflow g/worker/workflow)");
        _janet.Eval("(put g/worker :getContext g.worker.getContext)");

        _janet.Eval("(put g :worker g/worker)");
    }

    private IQueueWorkerService GetWorkerService() => _ctx.Workers
        ?? throw new InvalidOperationException("Worker service not available");
    /// <summary>
    /// Registers g/workflow with runs and items subtables over the workflow ledger. Items can be
    /// referenced by an id string, by {:id ...} or by {:workflowName ... :itemKey ...}, all
    /// resolved by ResolveWorkflowItemId.
    /// </summary>
    private void RegisterWorkflowLedgerNamespace()
    {
        _janet.Eval("(def g/workflow @{})");
        _janet.Eval("(def g/workflow/runs @{})");
        _janet.Eval("(def g/workflow/items @{})");

        _janet.Register("g.workflow.runs.start", SafeJanet(args =>
        {
            var opts = args.Length > 0 ? args[0] : Janet.Nil;
            var run = GetWorkflowLedger().StartRun(GetWorkflowString(opts, "workflowName"));
            return WorkflowRunToJanetTable(run);
        }));
        _janet.Eval("(put g/workflow/runs :start g.workflow.runs.start)");

        _janet.Register("g.workflow.runs.get", SafeJanet(args =>
        {
            if (args.Length < 1) throw new JanetException("get requires runId");
            var run = GetWorkflowLedger().GetRun(args[0].AsString()!);
            return run == null ? Janet.Nil : WorkflowRunToJanetTable(run);
        }));
        _janet.Eval("(put g/workflow/runs :get g.workflow.runs.get)");

        _janet.Register("g.workflow.runs.list", SafeJanet(args =>
        {
            var opts = args.Length > 0 ? args[0] : Janet.Nil;
            // Defaults are skip 0 and take 100.
            var runs = GetWorkflowLedger().ListRuns(
                GetWorkflowString(opts, "workflowName"),
                GetWorkflowString(opts, "status"),
                GetWorkflowInt(opts, "skip") ?? 0,
                GetWorkflowInt(opts, "take") ?? 100);
            return ToJanetArray(runs, WorkflowRunToJanetTable);
        }));
        _janet.Eval("(put g/workflow/runs :list g.workflow.runs.list)");

        _janet.Register("g.workflow.runs.finish", SafeJanet(args =>
        {
            if (args.Length < 1) throw new JanetException("finish requires runId");
            var opts = args.Length > 1 ? args[1] : Janet.Nil;
            var run = WorkflowLedgerScriptHelper.FinishRun(GetWorkflowLedger(), args[0].AsString()!,
                GetWorkflowString(opts, "status"), GetWorkflowString(opts, "lastError"), GetWorkflowMetadataJson(opts));
            return WorkflowRunToJanetTable(run);
        }));
        _janet.Eval("(put g/workflow/runs :finish g.workflow.runs.finish)");

        _janet.Register("g.workflow.runs.fail", SafeJanet(args =>
        {
            if (args.Length < 1) throw new JanetException("fail requires runId");
            var opts = args.Length > 1 ? args[1] : Janet.Nil;
            var run = GetWorkflowLedger().FailRun(
                args[0].AsString()!,
                GetWorkflowString(opts, "lastError"),
                GetWorkflowMetadataJson(opts));
            return WorkflowRunToJanetTable(run);
        }));
        _janet.Eval("(put g/workflow/runs :fail g.workflow.runs.fail)");

        _janet.Register("g.workflow.items.upsert", SafeJanet(args =>
        {
            if (args.Length < 1) throw new JanetException("upsert requires input");
            var input = args[0];
            // Alternate keys are accepted: key for itemKey and type for itemType. Priority
            // defaults to 0.
            var item = GetWorkflowLedger().UpsertItem(new WorkflowItemUpsert
            {
                WorkflowName = GetWorkflowString(input, "workflowName"),
                ItemKey = GetWorkflowString(input, "itemKey", "key"),
                ItemType = GetWorkflowString(input, "itemType", "type"),
                RunId = GetWorkflowString(input, "runId"),
                Stage = GetWorkflowString(input, "stage"),
                State = GetWorkflowString(input, "state"),
                Priority = GetWorkflowInt(input, "priority") ?? 0,
                MaxAttempts = GetWorkflowInt(input, "maxAttempts"),
                NextRetryAt = GetWorkflowDateTime(input, "nextRetryAt"),
                MetadataJson = GetWorkflowMetadataJson(input)
            });
            return WorkflowItemToJanetTable(item);
        }));
        _janet.Eval("(put g/workflow/items :upsert g.workflow.items.upsert)");

        _janet.Register("g.workflow.items.get", SafeJanet(args =>
        {
            if (args.Length < 2) throw new JanetException("get requires workflowName and itemKey");
            var item = GetWorkflowLedger().GetItem(args[0].AsString()!, args[1].AsString()!);
            return item == null ? Janet.Nil : WorkflowItemToJanetTable(item);
        }));
        _janet.Eval("(put g/workflow/items :get g.workflow.items.get)");

        _janet.Register("g.workflow.items.getById", SafeJanet(args =>
        {
            if (args.Length < 1) throw new JanetException("getById requires itemId");
            var item = GetWorkflowLedger().GetItemById(args[0].AsString()!);
            return item == null ? Janet.Nil : WorkflowItemToJanetTable(item);
        }));
        _janet.Eval("(put g/workflow/items :getById g.workflow.items.getById)");

        _janet.Register("g.workflow.items.query", SafeJanet(args =>
        {
            var filter = args.Length > 0 ? args[0] : Janet.Nil;
            var items = GetWorkflowLedger().QueryItems(BuildWorkflowItemQuery(filter));
            return ToJanetArray(items, WorkflowItemToJanetTable);
        }));
        _janet.Eval("(put g/workflow/items :query g.workflow.items.query)");

        _janet.Register("g.workflow.items.setState", SafeJanet(args =>
        {
            if (args.Length < 1) throw new JanetException("setState requires itemRef");
            var itemId = ResolveWorkflowItemId(args[0]);
            var input = args.Length > 1 ? args[1] : Janet.Nil;
            var item = GetWorkflowLedger().SetItemState(itemId, new WorkflowStateUpdate
            {
                State = GetWorkflowString(input, "state") ?? "",
                Stage = GetWorkflowString(input, "stage"),
                MetadataJson = GetWorkflowMetadataJson(input)
            });
            return WorkflowItemToJanetTable(item);
        }));
        _janet.Eval("(put g/workflow/items :setState g.workflow.items.setState)");

        _janet.Register("g.workflow.items.appendEvent", SafeJanet(args =>
        {
            if (args.Length < 1) throw new JanetException("appendEvent requires itemRef");
            var itemId = ResolveWorkflowItemId(args[0]);
            var input = args.Length > 1 ? args[1] : Janet.Nil;
            var evt = GetWorkflowLedger().AppendEvent(itemId, new WorkflowEventAppend
            {
                EventType = GetWorkflowString(input, "eventType", "type"),
                Stage = GetWorkflowString(input, "stage"),
                State = GetWorkflowString(input, "state"),
                Message = GetWorkflowString(input, "message"),
                Error = GetWorkflowString(input, "error"),
                IdempotencyKey = GetWorkflowString(input, "idempotencyKey"),
                MetadataJson = GetWorkflowMetadataJson(input)
            });
            return WorkflowEventToJanetTable(evt);
        }));
        _janet.Eval("(put g/workflow/items :appendEvent g.workflow.items.appendEvent)");

        _janet.Register("g.workflow.items.getEvents", SafeJanet(args =>
        {
            if (args.Length < 1) throw new JanetException("getEvents requires itemRef");
            var itemId = ResolveWorkflowItemId(args[0]);
            var events = GetWorkflowLedger().GetEventsForItem(itemId);
            return ToJanetArray(events, WorkflowEventToJanetTable);
        }));
        _janet.Eval("(put g/workflow/items :getEvents g.workflow.items.getEvents)");

        _janet.Register("g.workflow.items.attachArtifact", SafeJanet(args =>
        {
            if (args.Length < 1) throw new JanetException("attachArtifact requires itemRef");
            var itemId = ResolveWorkflowItemId(args[0]);
            var input = args.Length > 1 ? args[1] : Janet.Nil;
            var artifact = GetWorkflowLedger().AttachArtifact(itemId, new WorkflowArtifactAttach
            {
                ArtifactKind = GetWorkflowString(input, "artifactKind", "kind"),
                ArtifactRef = GetWorkflowString(input, "artifactRef", "ref"),
                Role = GetWorkflowString(input, "role"),
                EventId = GetWorkflowString(input, "eventId"),
                MetadataJson = GetWorkflowMetadataJson(input)
            });
            return WorkflowArtifactToJanetTable(artifact);
        }));
        _janet.Eval("(put g/workflow/items :attachArtifact g.workflow.items.attachArtifact)");

        _janet.Register("g.workflow.items.enqueue", SafeJanet(args =>
        {
            if (args.Length < 1) throw new JanetException("enqueue requires input");
            var input = args[0];
            // The request needs an item table. The payload is serialized to JSON, or to the text
            // null when absent, and the queue and event tables are optional. The result reports
            // the queue name, item and event, and whether the item was enqueued or replayed.
            var itemInput = GetOpt(input, "item");
            if (itemInput.Type == JanetType.Nil)
                throw new ArgumentException("item is required.");
            var payload = GetOpt(input, "payload");
            var queueOptions = GetOpt(input, "queue");
            var eventInput = GetOpt(input, "event");
            var result = WorkflowQueueEnqueueHelper.Enqueue(
                GetWorkflowLedger(),
                GetQueueRepo(),
                new WorkflowQueueEnqueueRequest
                {
                    QueueName = GetWorkflowString(input, "queueName"),
                    PayloadJson = payload.Type == JanetType.Nil ? "null" : JanetToJson(payload),
                    Item = new WorkflowItemUpsert
                    {
                        WorkflowName = GetWorkflowString(itemInput, "workflowName"),
                        ItemKey = GetWorkflowString(itemInput, "itemKey", "key"),
                        ItemType = GetWorkflowString(itemInput, "itemType", "type"),
                        RunId = GetWorkflowString(itemInput, "runId"),
                        Stage = GetWorkflowString(itemInput, "stage"),
                        State = GetWorkflowString(itemInput, "state"),
                        Priority = GetWorkflowInt(itemInput, "priority") ?? 0,
                        MaxAttempts = GetWorkflowInt(itemInput, "maxAttempts"),
                        NextRetryAt = GetWorkflowDateTime(itemInput, "nextRetryAt"),
                        MetadataJson = GetWorkflowMetadataJson(itemInput)
                    },
                    QueuePriority = GetWorkflowInt(queueOptions, "priority"),
                    QueueMaxRetries = GetWorkflowInt(queueOptions, "maxRetries"),
                    QueueGroup = GetWorkflowString(queueOptions, "group"),
                    EventType = GetWorkflowString(eventInput, "eventType", "type"),
                    EventMessage = GetWorkflowString(eventInput, "message"),
                    EventIdempotencyKey = GetWorkflowString(eventInput, "idempotencyKey"),
                    EventMetadataJson = GetWorkflowMetadataJson(eventInput)
                });
            var table = JanetTable.Create(0);
            table[(Janet)"queueName"] = Janet.From(result.QueueName);
            table[(Janet)"item"] = WorkflowItemToJanetTable(result.Item);
            table[(Janet)"event"] = WorkflowEventToJanetTable(result.Event);
            table[(Janet)"enqueued"] = Janet.From(result.Enqueued);
            table[(Janet)"idempotentReplay"] = Janet.From(result.IdempotentReplay);
            return table;
        }));
        _janet.Eval("(put g/workflow/items :enqueue g.workflow.items.enqueue)");

        _janet.Register("g.workflow.items.getArtifacts", SafeJanet(args =>
        {
            if (args.Length < 1) throw new JanetException("getArtifacts requires itemRef");
            var itemId = ResolveWorkflowItemId(args[0]);
            var artifacts = GetWorkflowLedger().GetArtifactsForItem(itemId);
            return ToJanetArray(artifacts, WorkflowArtifactToJanetTable);
        }));
        _janet.Eval("(put g/workflow/items :getArtifacts g.workflow.items.getArtifacts)");

        _janet.Register("g.workflow.items.claimNext", SafeJanet(args =>
        {
            var ledger = GetWorkflowLedger();
            var filter = args.Length > 0 ? args[0] : Janet.Nil;
            var options = args.Length > 1 ? args[1] : Janet.Nil;
            var duration = GetWorkflowInt(options, "leaseDurationMs");
            // Claims up to take items (default 1) that match the filter, with the same lease
            // default as worker claims, except that the owner falls back to "script".
            var items = ledger.ClaimNext(BuildWorkflowItemQuery(filter), new WorkflowClaimOptions
            {
                LeaseOwner = GetWorkflowString(options, "leaseOwner") ?? _ctx.TaskId ?? "script",
                LeaseDuration = duration.HasValue
                    ? TimeSpan.FromMilliseconds(duration.Value)
                    : TimeSpan.FromMinutes(5),
                NowUtc = GetWorkflowDateTime(options, "nowUtc"),
                Take = GetWorkflowInt(options, "take") ?? 1
            });
            return ToJanetArray(items, WorkflowItemToJanetTable);
        }));
        _janet.Eval("(put g/workflow/items :claimNext g.workflow.items.claimNext)");

        _janet.Register("g.workflow.items.complete", SafeJanet(args =>
        {
            if (args.Length < 1) throw new JanetException("complete requires itemRef");
            var options = args.Length > 1 ? args[1] : Janet.Nil;
            return WorkflowItemToJanetTable(GetWorkflowLedger().CompleteItem(
                ResolveWorkflowItemId(args[0]),
                GetWorkflowString(options, "leaseOwner"),
                GetWorkflowMetadataJson(options)));
        }));
        _janet.Eval("(put g/workflow/items :complete g.workflow.items.complete)");

        _janet.Register("g.workflow.items.fail", SafeJanet(args =>
        {
            if (args.Length < 2) throw new JanetException("fail requires itemRef and error");
            var options = args[1];
            // The second argument is either the error string or an options table with :error.
            var error = options.Type == JanetType.String
                ? options.AsString()
                : GetWorkflowString(options, "error");
            if (string.IsNullOrWhiteSpace(error)) throw new ArgumentException("error is required.");
            return WorkflowItemToJanetTable(GetWorkflowLedger().FailItem(
                ResolveWorkflowItemId(args[0]),
                new WorkflowFailureOptions
                {
                    Error = error,
                    ErrorType = options.Type == JanetType.String ? null : GetWorkflowString(options, "errorType"),
                    LeaseOwner = options.Type == JanetType.String ? null : GetWorkflowString(options, "leaseOwner"),
                    NextRetryAt = options.Type == JanetType.String ? null : GetWorkflowDateTime(options, "nextRetryAt"),
                    MetadataJson = options.Type == JanetType.String ? null : GetWorkflowMetadataJson(options)
                }));
        }));
        _janet.Eval("(put g/workflow/items :fail g.workflow.items.fail)");

        _janet.Register("g.workflow.items.release", SafeJanet(args =>
        {
            if (args.Length < 1) throw new JanetException("release requires itemRef");
            var options = args.Length > 1 ? args[1] : Janet.Nil;
            return WorkflowItemToJanetTable(GetWorkflowLedger().ReleaseItem(
                ResolveWorkflowItemId(args[0]),
                GetWorkflowString(options, "leaseOwner") ?? _ctx.TaskId ?? "script"));
        }));
        _janet.Eval("(put g/workflow/items :release g.workflow.items.release)");

        _janet.Register("g.workflow.items.retry", SafeJanet(args =>
        {
            if (args.Length < 1) throw new JanetException("retry requires itemRef");
            var options = args.Length > 1 ? args[1] : Janet.Nil;
            return WorkflowItemToJanetTable(GetWorkflowLedger().RetryItem(
                ResolveWorkflowItemId(args[0]),
                GetWorkflowDateTime(options, "nextRetryAt")));
        }));
        _janet.Eval("(put g/workflow/items :retry g.workflow.items.retry)");

        _janet.Register("g.workflow.items.deadLetter", SafeJanet(args =>
        {
            if (args.Length < 2) throw new JanetException("deadLetter requires itemRef and reason");
            var options = args[1];
            var reason = options.Type == JanetType.String
                ? options.AsString()
                : GetWorkflowString(options, "reason");
            if (string.IsNullOrWhiteSpace(reason)) throw new ArgumentException("reason is required.");
            return WorkflowItemToJanetTable(GetWorkflowLedger().DeadLetterItem(ResolveWorkflowItemId(args[0]), reason));
        }));
        _janet.Eval("(put g/workflow/items :deadLetter g.workflow.items.deadLetter)");

        _janet.Eval("(put g/workflow :runs g/workflow/runs)");
        _janet.Eval("(put g/workflow :items g/workflow/items)");
        _janet.Eval("(put g :workflow g/workflow)");
    }

    private IWorkflowLedgerRepository GetWorkflowLedger() => _ctx.WorkflowLedger
        ?? throw new InvalidOperationException("g.workflow requires an open workspace");

    /// <summary>
    /// Filter keys map one to one onto the query; skip defaults to 0 and take to 100.
    /// </summary>
    private WorkflowItemQuery BuildWorkflowItemQuery(Janet filter) => new()
    {
        WorkflowName = GetWorkflowString(filter, "workflowName"),
        RunId = GetWorkflowString(filter, "runId"),
        Stage = GetWorkflowString(filter, "stage"),
        State = GetWorkflowString(filter, "state"),
        RetryReadyAt = GetWorkflowDateTime(filter, "retryReadyAt"),
        Skip = GetWorkflowInt(filter, "skip") ?? 0,
        Take = GetWorkflowInt(filter, "take") ?? 100
    };

    /// <summary>
    /// A string is used directly as the id, and a table or struct is resolved by id or by
    /// workflowName with itemKey (or key). Any other type raises.
    /// </summary>
    private string ResolveWorkflowItemId(Janet itemRef)
    {
        if (itemRef.Type == JanetType.String)
            return itemRef.AsString()!;
        if (itemRef.Type != JanetType.Table && itemRef.Type != JanetType.Struct)
            throw new ArgumentException("itemRef must be an item ID, { id }, or { workflowName, itemKey }.");

        return WorkflowLedgerScriptHelper.ResolveItemId(GetWorkflowLedger, GetWorkflowString(itemRef, "id"),
            GetWorkflowString(itemRef, "workflowName"), GetWorkflowString(itemRef, "itemKey", "key"));
    }

    /// <summary>
    /// Tries the key and then each alternate in order, and returns the first value that is not nil;
    /// non-string values are converted with ToString.
    /// </summary>
    private string? GetWorkflowString(Janet opts, string key, params string[] alternateKeys)
    {
        var value = GetOpt(opts, key);
        if (value.Type != JanetType.Nil)
            return value.Type == JanetType.String ? value.AsString() : value.ToString();

        foreach (var alternateKey in alternateKeys)
        {
            value = GetOpt(opts, alternateKey);
            if (value.Type != JanetType.Nil)
                return value.Type == JanetType.String ? value.AsString() : value.ToString();
        }
        return null;
    }

    /// <summary>
    /// Numbers are truncated. Other non-nil values go through ToString and int.TryParse, and text
    /// that does not parse gives null rather than an error.
    /// </summary>
    private int? GetWorkflowInt(Janet opts, string key)
    {
        var value = GetOpt(opts, key);
        if (value.Type == JanetType.Nil)
            return null;
        if (value.Type == JanetType.Number)
            return (int)value.AsNumber();
        return int.TryParse(value.ToString(), out var parsed) ? parsed : null;
    }

    /// <summary>
    /// Parses with the invariant culture and round-trip kind, then converts to UTC. Text with an
    /// offset is shifted accordingly, and text without one is treated as local by ToUniversalTime.
    /// Unparseable text gives null.
    /// </summary>
    private DateTime? GetWorkflowDateTime(Janet opts, string key)
    {
        var value = GetOpt(opts, key);
        if (value.Type == JanetType.Nil)
            return null;
        var text = value.Type == JanetType.String ? value.AsString() : value.ToString();
        return DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed.ToUniversalTime()
            : null;
    }

    /// <summary>
    /// A metadata string is passed on as is, and any other value is serialized to JSON.
    /// </summary>
    private string? GetWorkflowMetadataJson(Janet opts)
    {
        var value = GetOpt(opts, "metadata");
        if (value.Type == JanetType.Nil)
            return null;
        return value.Type == JanetType.String ? value.AsString() : JanetToJson(value);
    }

    /// <summary>
    /// Optional fields become nil rather than being left out, and times use the "o" format.
    /// </summary>
    private static JanetTable WorkflowRunToJanetTable(WorkflowRun run)
    {
        var table = JanetTable.Create(0);
        table[(Janet)"id"] = Janet.From(run.Id);
        table[(Janet)"workflowName"] = Janet.From(run.WorkflowName);
        table[(Janet)"status"] = Janet.From(run.Status);
        table[(Janet)"source"] = run.Source == null ? Janet.Nil : Janet.From(run.Source);
        table[(Janet)"startedAt"] = Janet.From(run.StartedAt.ToString("o"));
        table[(Janet)"finishedAt"] = run.FinishedAt.HasValue
            ? Janet.From(run.FinishedAt.Value.ToString("o"))
            : Janet.Nil;
        table[(Janet)"lastError"] = run.LastError == null ? Janet.Nil : Janet.From(run.LastError);
        table[(Janet)"metadata"] = WorkflowMetadataJsonToJanetValue(run.MetadataJson);
        return table;
    }

    private static JanetTable WorkflowItemToJanetTable(WorkflowItem item)
    {
        var table = JanetTable.Create(0);
        table[(Janet)"id"] = Janet.From(item.Id);
        table[(Janet)"workflowName"] = Janet.From(item.WorkflowName);
        table[(Janet)"itemKey"] = Janet.From(item.ItemKey);
        table[(Janet)"itemType"] = item.ItemType == null ? Janet.Nil : Janet.From(item.ItemType);
        table[(Janet)"runId"] = item.RunId == null ? Janet.Nil : Janet.From(item.RunId);
        table[(Janet)"stage"] = Janet.From(item.Stage);
        table[(Janet)"state"] = Janet.From(item.State);
        table[(Janet)"priority"] = Janet.From(item.Priority);
        table[(Janet)"attemptCount"] = Janet.From(item.AttemptCount);
        table[(Janet)"maxAttempts"] = item.MaxAttempts.HasValue ? Janet.From(item.MaxAttempts.Value) : Janet.Nil;
        table[(Janet)"nextRetryAt"] = item.NextRetryAt.HasValue
            ? Janet.From(item.NextRetryAt.Value.ToString("o"))
            : Janet.Nil;
        table[(Janet)"leaseOwner"] = item.LeaseOwner == null ? Janet.Nil : Janet.From(item.LeaseOwner);
        table[(Janet)"leaseExpiresAt"] = item.LeaseExpiresAt.HasValue
            ? Janet.From(item.LeaseExpiresAt.Value.ToString("o"))
            : Janet.Nil;
        table[(Janet)"lastError"] = item.LastError == null ? Janet.Nil : Janet.From(item.LastError);
        table[(Janet)"lastErrorType"] = item.LastErrorType == null ? Janet.Nil : Janet.From(item.LastErrorType);
        table[(Janet)"createdAt"] = Janet.From(item.CreatedAt.ToString("o"));
        table[(Janet)"updatedAt"] = Janet.From(item.UpdatedAt.ToString("o"));
        table[(Janet)"metadata"] = WorkflowMetadataJsonToJanetValue(item.MetadataJson);
        return table;
    }

    private static JanetTable WorkflowEventToJanetTable(WorkflowEvent evt)
    {
        var table = JanetTable.Create(0);
        table[(Janet)"id"] = Janet.From(evt.Id);
        table[(Janet)"runId"] = evt.RunId == null ? Janet.Nil : Janet.From(evt.RunId);
        table[(Janet)"itemId"] = evt.ItemId == null ? Janet.Nil : Janet.From(evt.ItemId);
        table[(Janet)"eventType"] = Janet.From(evt.EventType);
        table[(Janet)"stage"] = evt.Stage == null ? Janet.Nil : Janet.From(evt.Stage);
        table[(Janet)"state"] = evt.State == null ? Janet.Nil : Janet.From(evt.State);
        table[(Janet)"message"] = evt.Message == null ? Janet.Nil : Janet.From(evt.Message);
        table[(Janet)"error"] = evt.Error == null ? Janet.Nil : Janet.From(evt.Error);
        table[(Janet)"idempotencyKey"] = evt.IdempotencyKey == null ? Janet.Nil : Janet.From(evt.IdempotencyKey);
        table[(Janet)"createdAt"] = Janet.From(evt.CreatedAt.ToString("o"));
        table[(Janet)"metadata"] = WorkflowMetadataJsonToJanetValue(evt.MetadataJson);
        return table;
    }

    private static JanetTable WorkflowArtifactToJanetTable(WorkflowArtifact artifact)
    {
        var table = JanetTable.Create(0);
        table[(Janet)"id"] = Janet.From(artifact.Id);
        table[(Janet)"itemId"] = Janet.From(artifact.ItemId);
        table[(Janet)"eventId"] = artifact.EventId == null ? Janet.Nil : Janet.From(artifact.EventId);
        table[(Janet)"artifactKind"] = Janet.From(artifact.ArtifactKind);
        table[(Janet)"artifactRef"] = Janet.From(artifact.ArtifactRef);
        table[(Janet)"role"] = artifact.Role == null ? Janet.Nil : Janet.From(artifact.Role);
        table[(Janet)"createdAt"] = Janet.From(artifact.CreatedAt.ToString("o"));
        table[(Janet)"metadata"] = WorkflowMetadataJsonToJanetValue(artifact.MetadataJson);
        return table;
    }

    /// <summary>
    /// Maps each item with the given converter into a new Janet array, keeping their order.
    /// </summary>
    private static Janet ToJanetArray<T>(IEnumerable<T> items, Func<T, JanetTable> map)
    {
        var array = JanetArray.Create(0);
        foreach (var item in items)
            array.Add(map(item));
        return array;
    }

    /// <summary>
    /// Blank metadata gives nil. Valid JSON is parsed into Janet values, and text that is not valid
    /// JSON is returned as a string.
    /// </summary>
    private static Janet WorkflowMetadataJsonToJanetValue(string? metadataJson)
    {
        if (string.IsNullOrWhiteSpace(metadataJson))
            return Janet.Nil;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(metadataJson);
            return JsonElementToJanetValue(doc.RootElement);
        }
        catch
        {
            return Janet.From(metadataJson);
        }
    }
    /// <summary>
    /// Registers g/workflows to read the active workflow, list the workspace's workflows and switch
    /// to another one through the workflow broker.
    /// </summary>
    private void RegisterWorkflowsNamespace()
    {
        _janet.Eval("(def g/workflows @{})");

        _janet.Register("g.workflows.getActive", SafeJanet(args =>
        {
            // The context's own workflow name takes priority over the workspace's active one, and
            // the path may be empty.
            var name = _ctx.WorkflowName ?? _ctx.WorkspaceManager?.ActiveWorkflowName;
            if (string.IsNullOrEmpty(name)) return Janet.Nil;
            var table = JanetTable.Create(0);
            table[(Janet)"name"] = Janet.From(name);
            table[(Janet)"path"] = Janet.From(_ctx.WorkflowPath ?? "");
            return table;
        }));

        _janet.Register("g.workflows.list", SafeJanet(args =>
        {
            var workspace = _ctx.WorkspaceManager?.CurrentWorkspace
                ?? throw new InvalidOperationException("No workspace open");
            var wfs = workspace.GetWorkflows().ToArray();
            var array = JanetArray.Create(0);
            foreach (var wf in wfs)
            {
                var table = JanetTable.Create(0);
                table[(Janet)"name"] = Janet.From(wf.Name);
                table[(Janet)"enabled"] = Janet.From(wf.Enabled);
                table[(Janet)"hasEvents"] = Janet.From(wf.HasEvents);
                table[(Janet)"hasWorkers"] = Janet.From(wf.HasWorkers);
                table[(Janet)"hasTools"] = Janet.From(wf.HasTools);
                table[(Janet)"hasViews"] = Janet.From(wf.HasViews);
                table[(Janet)"scriptCount"] = Janet.From((double)wf.ScriptCount);
                array.Add(table);
            }
            return array;
        }));

        _janet.Register("g.workflows.switch", SafeJanet(args =>
        {
            if (args.Length < 1 || args[0].Type != JanetType.String)
                throw new JanetException("switch requires a string workflow name");
            var name = args[0].AsString()!;
            // Switching needs a workflow broker; without one the call raises.
            if (_ctx.WorkflowBroker == null) throw new InvalidOperationException("Browser operations are not available within the MCP Server or in CLI mode.");
            var workflow = _ctx.WorkflowBroker.SwitchWorkflowAsync(name).GetAwaiter().GetResult();
            var table = JanetTable.Create(0);
            table[(Janet)"name"] = Janet.From(workflow.WorkflowName);
            table[(Janet)"path"] = Janet.From(workflow.WorkflowPath);
            return table;
        }));

        _janet.Eval("(put g/workflows :getActive g.workflows.getActive)");
        _janet.Eval("(put g/workflows :list g.workflows.list)");
        _janet.Eval("(put g/workflows :switch g.workflows.switch)");
        _janet.Eval("(put g :workflows g/workflows)");
    }
}
