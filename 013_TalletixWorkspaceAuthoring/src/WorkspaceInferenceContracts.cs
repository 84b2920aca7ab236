using System.Text.Json;

namespace Talletix.Workspace.Authoring;

/// <summary>An OpenAI-compatible gateway; ChatCompletionsUri is its chat completions endpoint.</summary>
public sealed record WorkspaceInferenceGateway(Uri ChatCompletionsUri);

/// <summary>The model alias the gateway routes to.</summary>
public sealed record WorkspaceInferenceModel(string Model);

/// <summary>One chat message; Role is "system", "user", "assistant" or "tool".</summary>
public sealed record WorkspaceInferenceMessage(string Role, string Content);

/// <summary>A function the model may call; RequiredArguments is the JSON schema of its arguments.</summary>
public sealed record WorkspaceInferenceTool(string Name, string Description, JsonElement RequiredArguments);

/// <summary>One function call the model asked for, with its arguments as JSON text.</summary>
public sealed record WorkspaceInferenceToolCall(string Id, string Name, string Arguments);

/// <summary>The assembled answer: text, the tool calls in index order, and the reported cost if any.</summary>
public sealed record WorkspaceInferenceCompletion(string Text, IReadOnlyList<WorkspaceInferenceToolCall> ToolCalls, decimal? Cost);

/// <summary>An inference failure the assistant shows as is; Code is stable ("inference-network", ...).</summary>
public sealed class WorkspaceInferenceException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

/// <summary>Sends one chat completion request and returns the whole streamed answer.</summary>
public interface IWorkspaceInferenceTransport
{
    Task<WorkspaceInferenceCompletion> CompleteAsync(
        WorkspaceInferenceGateway gateway,
        WorkspaceInferenceModel model,
        string credential,
        IReadOnlyList<WorkspaceInferenceMessage> messages,
        IReadOnlyList<WorkspaceInferenceTool> tools,
        int maximumOutputTokens,
        Action? onFirstDelta,
        CancellationToken token);
}
