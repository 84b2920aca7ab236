using System.Text;
using System.Text.Json;

namespace Talletix.Scripting.Extraction;

/// <summary>What a model slot of a strategy needs: an image-reading model or a text model.</summary>
public enum ModelType { Vision, Text }

/// <summary>Structured strategies return items; Markdown strategies return one document.</summary>
public enum ExtractionOutputType { Structured, Markdown }

/// <summary>One model a strategy runs, chosen by the user under Key.</summary>
public sealed record ModelParameter(string Key, string Label, ModelType Type, string DefaultModel);

/// <summary>One prompt a strategy sends to the model named by ModelKey; the user may edit it.</summary>
public sealed record PromptParameter(string Key, string Label, string ModelKey, string DefaultPrompt);

/// <summary>Items for structured strategies, Markdown for markdown ones.</summary>
public sealed class ExtractionResult
{
    public List<ExtractedItem> Items { get; set; } = new();
    public string Markdown { get; set; } = "";
}

/// <summary>
/// One way of turning a page screenshot into content: its model and prompt slots and the run.
/// </summary>
public interface IExtractionStrategy
{
    string Name { get; }
    ExtractionOutputType OutputType { get; }
    IReadOnlyList<ModelParameter> RequiredModels { get; }
    IReadOnlyList<PromptParameter> RequiredPrompts { get; }

    /// <summary>
    /// modelSelections and promptOverrides are keyed by the parameters' keys; a missing or blank
    /// entry falls back to the parameter's default.
    /// </summary>
    Task<ExtractionResult> ExtractAsync(
        ILlmProvider llm,
        byte[] image,
        string? userContext,
        IReadOnlyDictionary<string, string> modelSelections,
        IReadOnlyDictionary<string, string> promptOverrides,
        CancellationToken ct,
        Action<string>? onToken = null,
        Action<string>? onDiagnostic = null);
}

/// <summary>
/// Shared steps of the strategies: resolving slots, streaming a model's answer and reading the
/// JSON items out of it.
/// </summary>
public abstract class ExtractionStrategyBase : IExtractionStrategy
{
    protected const string JsonInstructions =
        "Return only a JSON array with one object per distinct item (listing, product, article, row). " +
        "Give each object a \"title\" and a \"text\" with the item's full visible text, plus one field per " +
        "labelled value (e.g. price, date, url). No commentary.";

    public abstract string Name { get; }
    public virtual ExtractionOutputType OutputType => ExtractionOutputType.Structured;
    public abstract IReadOnlyList<ModelParameter> RequiredModels { get; }
    public abstract IReadOnlyList<PromptParameter> RequiredPrompts { get; }

    public abstract Task<ExtractionResult> ExtractAsync(
        ILlmProvider llm, byte[] image, string? userContext,
        IReadOnlyDictionary<string, string> modelSelections, IReadOnlyDictionary<string, string> promptOverrides,
        CancellationToken ct, Action<string>? onToken = null, Action<string>? onDiagnostic = null);

    protected string Model(IReadOnlyDictionary<string, string> selections, string key) =>
        selections.TryGetValue(key, out var model) && !string.IsNullOrWhiteSpace(model)
            ? model
            : RequiredModels.First(m => m.Key == key).DefaultModel;

    /// <summary>The prompt text, with the user's context appended when there is one.</summary>
    protected string Prompt(IReadOnlyDictionary<string, string> overrides, string key, string? userContext)
    {
        var prompt = overrides.TryGetValue(key, out var text) && !string.IsNullOrWhiteSpace(text)
            ? text
            : RequiredPrompts.First(p => p.Key == key).DefaultPrompt;
        return string.IsNullOrWhiteSpace(userContext) ? prompt : $"{prompt}\n\nContext from the user: {userContext}";
    }

    /// <summary>Streams the answer to onToken and returns it whole; image null means a text model.</summary>
    protected static async Task<string> GenerateAsync(ILlmProvider llm, string model, string prompt, byte[]? image, CancellationToken ct, Action<string>? onToken)
    {
        var answer = new StringBuilder();
        var stream = image == null
            ? llm.GenerateStreamAsync(model, prompt, "extractor", ct)
            : llm.GenerateWithVisionStreamAsync(model, prompt, image, "extractor", ct);
        await foreach (var token in stream.WithCancellation(ct))
        {
            answer.Append(token);
            onToken?.Invoke(token);
        }
        onToken?.Invoke("\n");
        return answer.ToString();
    }

    protected static async Task<string> OcrAsync(byte[] image, Action<string>? onDiagnostic)
    {
        using var ocr = new OcrService();
        var result = await ocr.PerformOcrAsync(image, "eng");
        onDiagnostic?.Invoke($"OCR read {result.Text?.Length ?? 0} characters (confidence {result.Confidence:0}%)");
        return result.Text ?? "";
    }

    /// <summary>
    /// Reads the items out of a model answer: the outermost JSON array (or an object's "items"
    /// array, or a single object), code fences and chatter around it ignored. "title" and "text"
    /// become the item's title and text; every other property is a field.
    /// </summary>
    public static List<ExtractedItem> ParseItems(string answer, Action<string>? onDiagnostic = null)
    {
        var items = new List<ExtractedItem>();
        var start = answer.IndexOfAny(['[', '{']);
        var end = start < 0 ? -1 : answer.LastIndexOf(answer[start] == '[' ? ']' : '}');
        if (end <= start)
        {
            onDiagnostic?.Invoke("The model answer holds no JSON.");
            return items;
        }

        try
        {
            using var doc = JsonDocument.Parse(answer[start..(end + 1)]);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("items", out var inner) && inner.ValueKind == JsonValueKind.Array)
                root = inner;
            foreach (var element in root.ValueKind == JsonValueKind.Array ? root.EnumerateArray() : new[] { root }.AsEnumerable())
            {
                if (element.ValueKind != JsonValueKind.Object)
                    continue;
                var item = new ExtractedItem();
                foreach (var property in element.EnumerateObject())
                {
                    var value = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : property.Value.GetRawText();
                    if (property.NameEquals("title")) item.Title = value;
                    else if (property.NameEquals("text")) item.Text = value;
                    else item.Fields[property.Name] = value;
                }
                items.Add(item);
            }
        }
        catch (JsonException ex)
        {
            onDiagnostic?.Invoke($"The model answer is not valid JSON: {ex.Message}");
        }
        return items;
    }
}
