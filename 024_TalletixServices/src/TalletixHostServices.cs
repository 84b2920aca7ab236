using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Talletix.Services
{
	/// <summary>Options for reading pipeline mapper registry state.</summary>
	/// <param name="MaxDiagnosticsPerMapper">Maximum latest failure diagnostics included for each latest-attempt mapper.</param>
	public sealed record PipelineMapperReadOptions(int MaxDiagnosticsPerMapper = 100)
	{
	}

	/// <summary>Options for manual mapper sample transforms.</summary>
	/// <param name="MaxSampleBytes">Maximum accepted sample input size in bytes.</param>
	/// <param name="MaxOutputBytes">Maximum serialized transform output size in bytes.</param>
	/// <param name="MaxItems">Maximum returned item count.</param>
	/// <param name="MaxDiagnostics">Maximum returned diagnostics count.</param>
	public sealed record PipelineMapperSampleTransformOptions(int MaxSampleBytes = 64 * 1024, int MaxOutputBytes = 64 * 1024, int MaxItems = 100, int MaxDiagnostics = 100)
	{
	}
}
