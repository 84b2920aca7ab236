/*
 * Sends prompts to the context's language model provider, and separately runs the claude
 * command-line tool as a child process. promptLocalLlm checks and converts the numeric options,
 * which arrive as doubles, into a request and then checks the "llm" integration. It then cancels
 * any prompt still running and starts the new one under a fresh cancellation source kept in
 * _ollamaCts. abortLocalLlm cancels through that same field. RunClaude shares no state with the
 * rest.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using Talletix.Scripting.Dtos;

namespace Talletix.Scripting.Namespaces;

/// <summary>
/// g.llm: prompts to the host's local model (ILlmProvider, integration "llm") and the Claude Code
/// CLI. One prompt is outstanding at a time; abortLocalLlm cancels it.
/// </summary>
[ScriptNamespace("llm", "The host's local language model, and the Claude Code CLI.")]
public sealed class LlmNamespace(ScriptContext ctx)
{
    /// <summary>
    /// Non-null only while promptLocalLlm is waiting on the model; it is set before the chat call
    /// and cleared in its finally block.
    /// </summary>
    private CancellationTokenSource? _ollamaCts;

    /// <summary>A whole-number option, or null; others are refused.</summary>
    public static int? WholeOption(double? number, string name)
    {
        // 3.0 gives 3, while 2.5 is refused. NaN is refused because Floor(NaN) never equals NaN,
        // and 1e10 and infinities are refused as out of int range.
        if (number is { } n && (n != Math.Floor(n) || n < int.MinValue || n > int.MaxValue))
            throw new ArgumentException($"Option '{name}' must be an integer.", name);
        // Null passes through as null, leaving that setting to the model.
        return (int?)number;
    }

    /// <summary>
    /// Runs `claude -p PROMPT`, in the working directory when one is given, and returns its answer
    /// text; a non-zero exit is an error with its stderr.
    /// </summary>
    public static string RunClaude(string prompt, string? workingDirectory)
    {
        // Output and error are redirected so they can be read here. ArgumentList passes the prompt
        // as one argument, so spaces or quotes in it need no escaping.
        var start = new ProcessStartInfo("claude") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add("-p");
        start.ArgumentList.Add(prompt);
        if (workingDirectory != null) start.WorkingDirectory = workingDirectory;
        using var process = Process.Start(start) ?? throw new InvalidOperationException("claude could not be started");
        // Stderr is read asynchronously while stdout is read to the end, so a process that fills
        // the error pipe cannot stall while this code waits on output.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // On success the answer is the trimmed stdout. On a non-zero exit, the trimmed stderr goes
        // into the exception message.
        return process.ExitCode == 0 ? output.Trim() : throw new InvalidOperationException($"claude exited with {process.ExitCode}: {error.Result.Trim()}");
    }

    /// <summary>
    /// Starting a prompt cancels the one before; a cancelled prompt returns null. Arguments are
    /// checked before the integration's availability.
    /// </summary>
    [Description("Sends a chat prompt to the local model and returns its reply, or null when aborted. Settings left null keep the model's defaults; outputSchema is a JSON schema the reply must follow.")]
    public string? promptLocalLlm(string prompt, string? systemPrompt = null, string? model = null, double? topK = null, double? topP = null,
        string? keepAlive = null, object? outputSchema = null, double? minP = null, double? seed = null, double? temperature = null, double? maxTokens = null)
    {
        // topK and maxTokens must be whole and above zero: 0 throws, while null passes because
        // null <= 0 is false. seed only needs to be whole. A null schema is sent as the JSON text
        // "null".
        var request = new LocalLlmInferenceRequest
        {
            Prompt = prompt,
            SystemPrompt = systemPrompt,
            Model = model,
            TopK = WholeOption(topK, "topK") is var k && k <= 0 ? throw new ArgumentException("Option 'topK' must be greater than 0.", nameof(topK)) : k,
            TopP = topP,
            MinP = minP,
            Seed = WholeOption(seed, "seed"),
            Temperature = temperature,
            KeepAlive = keepAlive,
            OutputSchemaJson = outputSchema == null ? "null" : JsonSerializer.Serialize(outputSchema),
            MaxTokens = WholeOption(maxTokens, "maxTokens") is var max && max <= 0 ? throw new ArgumentException("Option 'maxTokens' must be greater than 0.", nameof(maxTokens)) : max
        };

        ScriptIntegrationAvailabilityGuard.EnsureAvailable(ctx, "llm");
        // Cancelling the previous source makes that earlier call end in its catch block and return
        // null.
        _ollamaCts?.Cancel();
        _ollamaCts = new CancellationTokenSource();
        try
        {
            return ctx.Llm!.ChatAsync(request, _ollamaCts.Token).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
            // Cancellation, whether through abortLocalLlm or a newer prompt, returns null instead
            // of throwing.
            return null;
        }
        finally
        {
            // Clearing the field makes a later abortLocalLlm do nothing until another prompt
            // starts.
            _ollamaCts?.Dispose();
            _ollamaCts = null;
        }
    }

    [Description("Cancels the prompt in progress, which then returns null.")]
    public void abortLocalLlm()
    {
        ScriptIntegrationAvailabilityGuard.EnsureAvailable(ctx, "llm");
        _ollamaCts?.Cancel();
    }

    [Description("Returns the installed models: name, size, digest and modifiedAt.")]
    public List<Dictionary<string, object?>> getLocalLlmModels()
    {
        ScriptIntegrationAvailabilityGuard.EnsureAvailable(ctx, "llm");
        // Listing works only when the provider also implements ILlmModelCatalog; otherwise it
        // throws.
        var catalog = ctx.Llm as ILlmModelCatalog ?? throw new InvalidOperationException("Model listing requires Ollama provider");
        // Size becomes a double to match script numbers, and modifiedAt becomes an ISO 8601
        // round-trip string.
        return catalog.GetInstalledModelsAsync(ctx.CancellationToken).GetAwaiter().GetResult()
            .Select(model => new Dictionary<string, object?>
            {
                ["name"] = model.Name,
                ["size"] = (double)model.Size,
                ["digest"] = model.Digest,
                ["modifiedAt"] = model.ModifiedAt.ToString("o")
            }).ToList();
    }

    /// <summary>
    /// Unlike the local-model functions, this makes no "llm" availability check.
    /// </summary>
    [Description("Runs the Claude Code CLI (claude -p) with the prompt, in workingDirectory when given, and returns its answer.")]
    public string claudeCode(string prompt, string? workingDirectory = null) => RunClaude(prompt, workingDirectory);
}
