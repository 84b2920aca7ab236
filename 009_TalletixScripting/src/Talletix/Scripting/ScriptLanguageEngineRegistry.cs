using System.IO;

namespace Talletix.Scripting;

/// <summary>Builds engines of one script language.</summary>
public interface IScriptLanguageEngineFactory
{
    ScriptLanguage Language { get; }
    string DisplayName { get; }
    string ImplementationName { get; }
    IReadOnlyCollection<string> Aliases { get; }
    IReadOnlyCollection<string> FileExtensions { get; }
    bool SupportsDebugging { get; }
    IScriptEngine Create(ScriptLanguageEngineCreateRequest request);
}

public sealed class ScriptLanguageEngineCreateRequest
{
    public required ScriptContext Context { get; init; }
    /// <summary>How long a script may wait on promises before giving up.</summary>
    public TimeSpan Timeout { get; init; }
    public CancellationToken CancellationToken { get; init; }
    /// <summary>Port for an attached debugger; 0 when not debugging.</summary>
    public int DebugPort { get; init; }
}

/// <summary>Decides which registered languages this host may run.</summary>
public interface IScriptEngineAvailabilityPolicy
{
    /// <summary>Null when the language may run, else the reason it may not.</summary>
    string? GetUnavailableReason(IScriptLanguageEngineFactory factory);
}

/// <summary>Every registered language is available.</summary>
public sealed class DefaultScriptEngineAvailabilityPolicy : IScriptEngineAvailabilityPolicy
{
    public string? GetUnavailableReason(IScriptLanguageEngineFactory factory) => null;
}

public sealed record ScriptLanguageEngineCapability(
    ScriptLanguage Language,
    string DisplayName,
    string ImplementationName,
    IReadOnlyCollection<string> Aliases,
    IReadOnlyCollection<string> FileExtensions,
    bool SupportsDebugging,
    bool Available,
    string? UnavailableReason);

/// <summary>
/// The languages this host can run, found by language or file name. JavaScript (ClearScript) is
/// always registered; the host passes the other factories in.
/// </summary>
public sealed class ScriptLanguageEngineRegistry
{
    private readonly Dictionary<ScriptLanguage, IScriptLanguageEngineFactory> _factories = new();
    private readonly IScriptEngineAvailabilityPolicy _policy;

    private ScriptLanguageEngineRegistry(IEnumerable<IScriptLanguageEngineFactory> factories, IScriptEngineAvailabilityPolicy policy)
    {
        _policy = policy;
        foreach (var factory in factories)
            _factories[factory.Language] = factory;
    }

    public static ScriptLanguageEngineRegistry CreateDefault(
        IEnumerable<IScriptLanguageEngineFactory>? factories = null,
        IScriptEngineAvailabilityPolicy? policy = null)
        => new([new ClearScriptLanguageEngineFactory(), .. factories ?? []], policy ?? new DefaultScriptEngineAvailabilityPolicy());

    public IReadOnlyList<ScriptLanguageEngineCapability> Capabilities => _factories.Values
        .Select(f => new ScriptLanguageEngineCapability(f.Language, f.DisplayName, f.ImplementationName, f.Aliases,
            f.FileExtensions, f.SupportsDebugging, _policy.GetUnavailableReason(f) is null, _policy.GetUnavailableReason(f)))
        .ToList();

    /// <summary>
    /// Language of a script file by its extension; an unknown or missing extension is JavaScript.
    /// </summary>
    public ScriptLanguage DetectLanguage(string? fileName)
    {
        var extension = Path.GetExtension(fileName ?? "");
        var match = _factories.Values.FirstOrDefault(f => f.FileExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase));
        return match?.Language ?? ScriptLanguage.JavaScript;
    }

    public IScriptEngine Create(ScriptLanguage language, ScriptContext context, TimeSpan timeout, CancellationToken cancellationToken, int debugPort = 0)
    {
        if (!_factories.TryGetValue(language, out var factory))
            throw new NotSupportedException($"No script engine is registered for {language}.");
        if (_policy.GetUnavailableReason(factory) is { } reason)
            throw new InvalidOperationException($"{factory.DisplayName} scripts are not available: {reason}");
        return factory.Create(new ScriptLanguageEngineCreateRequest
        {
            Context = context,
            Timeout = timeout,
            CancellationToken = cancellationToken,
            DebugPort = debugPort
        });
    }
}

/// <summary>The engine-creating call the task manager uses, usually a registry's Create.</summary>
public delegate IScriptEngine ScriptEngineCreator(ScriptLanguage language, ScriptContext context, TimeSpan timeout, CancellationToken cancellationToken, int debugPort = 0);

public sealed class ScriptRuntimeEngineFactory(ScriptEngineCreator create)
{
    public IScriptEngine Create(ScriptLanguage language, ScriptContext context, TimeSpan timeout, CancellationToken cancellationToken)
        => create(language, context, timeout, cancellationToken);
}
