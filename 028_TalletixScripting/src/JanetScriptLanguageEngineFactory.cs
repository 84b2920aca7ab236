using System.Collections.Generic;

namespace Talletix.Scripting;

/// <summary>
/// Provides the Janet runtime for the shared scripting pipeline.
/// </summary>
public sealed class JanetScriptLanguageEngineFactory : IScriptLanguageEngineFactory
{
	/// <inheritdoc />
	public Talletix.ScriptLanguage Language => Talletix.ScriptLanguage.Janet;

	/// <inheritdoc />
	public string DisplayName => "Janet";

	/// <inheritdoc />
	public string ImplementationName => "JanetSharp";

	/// <inheritdoc />
	public IReadOnlyCollection<string> Aliases { get; } = ["janet"];

	/// <inheritdoc />
	public IReadOnlyCollection<string> FileExtensions { get; } = [".janet"];

	/// <inheritdoc />
	public bool SupportsDebugging => false;

	/// <inheritdoc />
	public IScriptEngine Create(ScriptLanguageEngineCreateRequest request)
	{
		// Each call builds a new engine bound to the request's context, so engines are never
		// shared between callers; the returned JanetScriptContext is itself the IScriptEngine.
		return new JanetScriptContext(request.Context);
	}
}
