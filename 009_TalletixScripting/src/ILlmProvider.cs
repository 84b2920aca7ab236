using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Talletix.Scripting;

/// <summary>
/// Unified abstraction for LLM inference providers (Ollama, LM Studio, OpenAI, Anthropic, Jan, etc.)
/// </summary>
public interface ILlmProvider
{
    /// <summary>
    /// source labels the caller and defaults to "unknown" when the caller gives none.
    /// </summary>
    Task<string> GenerateAsync(
        string model,
        string prompt,
        string source = "unknown",
        CancellationToken ct = default);

    Task<string> GenerateWithVisionAsync(
        string model,
        string prompt,
        byte[] imageData,
        string source = "unknown",
        CancellationToken ct = default);

    /// <summary>
    /// Streaming variants yield text pieces through IAsyncEnumerable instead of returning one final
    /// string.
    /// </summary>
    IAsyncEnumerable<string> GenerateStreamAsync(
        string model,
        string prompt,
        string source = "unknown",
        CancellationToken ct = default);

    IAsyncEnumerable<string> GenerateWithVisionStreamAsync(
        string model,
        string prompt,
        byte[] imageData,
        string source = "unknown",
        CancellationToken ct = default);

    /// <summary>
    /// One chat turn (optional system prompt, then the user prompt); returns the reply text.
    /// </summary>
    Task<string> ChatAsync(Dtos.LocalLlmInferenceRequest request, CancellationToken ct = default);

    /// <summary>
    /// Raised with LlmRequestInfo once a request has completed.
    /// </summary>
    event System.EventHandler<LlmRequestInfo> RequestCompleted;
}
