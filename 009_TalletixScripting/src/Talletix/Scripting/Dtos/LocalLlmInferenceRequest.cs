namespace Talletix.Scripting.Dtos;

/// <summary>
/// One chat prompt to a local model, as g.llm.promptLocalLlm sends it. Null settings leave the
/// model's defaults; OutputSchemaJson is a JSON schema the reply must follow, or "null" for free text.
/// </summary>
public sealed class LocalLlmInferenceRequest
{
    public string Prompt { get; init; } = "";
    public string? SystemPrompt { get; init; }
    /// <summary>Null uses the provider's default model.</summary>
    public string? Model { get; init; }
    public int? TopK { get; init; }
    public double? TopP { get; init; }
    public double? MinP { get; init; }
    public int? Seed { get; init; }
    public double? Temperature { get; init; }
    /// <summary>How long the model stays loaded after the call, e.g. "5m".</summary>
    public string? KeepAlive { get; init; }
    public string OutputSchemaJson { get; init; } = "null";
    public int? MaxTokens { get; init; }
}
