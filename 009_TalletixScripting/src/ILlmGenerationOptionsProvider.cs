using System.Threading;
using System.Threading.Tasks;

namespace Talletix.Scripting;

/// <summary>
/// Exposes typed generation controls for providers that can accept them.
/// </summary>
public interface ILlmGenerationOptionsProvider
{
    /// <summary>
    /// Mirrors ILlmProvider generation but adds typed LlmGenerationOptions; source defaults to
    /// "unknown".
    /// </summary>
    Task<string> GenerateAsync(
        string model,
        string prompt,
        LlmGenerationOptions options,
        string source = "unknown",
        CancellationToken ct = default);

    /// <summary>
    /// Takes the same options, with the image passed as raw bytes.
    /// </summary>
    Task<string> GenerateWithVisionAsync(
        string model,
        string prompt,
        byte[] imageData,
        LlmGenerationOptions options,
        string source = "unknown",
        CancellationToken ct = default);
}
