/*
 * Five extraction strategies, each turning a page screenshot into JSON items or Markdown through
 * the shared helpers of ExtractionStrategyBase. Each one declares its display Name, the models it
 * needs and the prompts it uses, each with a key and a default. ExtractAsync resolves the model
 * and prompt by those keys through Model and Prompt, so the keys in RequiredModels and
 * RequiredPrompts must match the strings passed there. The strategies differ only in what reaches
 * the model: the image itself, OCR text (plain or as HTML), or layout-grouped OmniParser elements.
 */
using System.Net;
using Talletix.Services;

namespace Talletix.Scripting.Extraction;

/// <summary>One vision model reads the screenshot and answers with the JSON items.</summary>
public sealed class SingleVlmStrategy : ExtractionStrategyBase
{
    public override string Name => "Single VLM (image → JSON)";
    /// <summary>
    /// The key "vision" is the one ExtractAsync passes to Model; renaming one without the other
    /// breaks the lookup.
    /// </summary>
    public override IReadOnlyList<ModelParameter> RequiredModels { get; } = [new("vision", "Vision model", ModelType.Vision, "qwen2.5-vl:7b")];
    public override IReadOnlyList<PromptParameter> RequiredPrompts { get; } =
        [new("prompt.vision", "Extraction prompt", "vision", "Read this web page screenshot. " + JsonInstructions)];

    public override async Task<ExtractionResult> ExtractAsync(
        ILlmProvider llm, byte[] image, string? userContext,
        IReadOnlyDictionary<string, string> modelSelections, IReadOnlyDictionary<string, string> promptOverrides,
        CancellationToken ct, Action<string>? onToken = null, Action<string>? onDiagnostic = null)
    {
        // Only this strategy hands the image bytes to GenerateAsync; the others pass null and send
        // text alone.
        var answer = await GenerateAsync(llm, Model(modelSelections, "vision"), Prompt(promptOverrides, "prompt.vision", userContext), image, ct, onToken);
        return new ExtractionResult { Items = ParseItems(answer, onDiagnostic) };
    }
}

/// <summary>
/// Tesseract reads the text, then a text model turns it into JSON items; the OCR text stays on
/// each item that has no text of its own.
/// </summary>
public class OcrThenJsonStrategy : ExtractionStrategyBase
{
    public override string Name => "OCR → LLM (JSON)";
    public override IReadOnlyList<ModelParameter> RequiredModels { get; } = [new("llm", "Text model", ModelType.Text, "gemma3:4b")];
    public override IReadOnlyList<PromptParameter> RequiredPrompts { get; } =
        [new("prompt.llm", "Structuring prompt", "llm", "Below is the OCR text of a web page. " + JsonInstructions)];

    /// <summary>How the OCR text is laid out for the model.</summary>
    protected virtual string FormatOcr(string text) => text;

    /// <summary>
    /// Runs OCR first, then asks the text model, so OCR failures surface before any model call.
    /// </summary>
    public override async Task<ExtractionResult> ExtractAsync(
        ILlmProvider llm, byte[] image, string? userContext,
        IReadOnlyDictionary<string, string> modelSelections, IReadOnlyDictionary<string, string> promptOverrides,
        CancellationToken ct, Action<string>? onToken = null, Action<string>? onDiagnostic = null)
    {
        var text = await OcrAsync(image, onDiagnostic);
        // The prompt comes first, then a blank line, then the OCR text as FormatOcr lays it out;
        // subclasses change only that last part.
        var prompt = $"{Prompt(promptOverrides, "prompt.llm", userContext)}\n\n{FormatOcr(text)}";
        // After parsing, any item whose Text is still null gets the whole page's OCR text, not
        // just the part it came from.
        var items = ParseItems(await GenerateAsync(llm, Model(modelSelections, "llm"), prompt, null, ct, onToken), onDiagnostic);
        foreach (var item in items)
            item.Text ??= text;
        return new ExtractionResult { Items = items };
    }
}

/// <summary>
/// As OCR → LLM, but the OCR text goes to the model as HTML: one paragraph per block of lines,
/// so the model sees where blocks start and end.
/// </summary>
public sealed class OcrAsHtmlThenJsonStrategy : OcrThenJsonStrategy
{
    public override string Name => "OCR as HTML → LLM (JSON)";

    /// <summary>
    /// Carriage returns are removed first so Windows line endings still split on blank lines; empty
    /// blocks are dropped and lines are HTML-encoded. For example "A\nB\n\nC" becomes
    /// "&lt;p&gt;A&lt;br&gt;B&lt;/p&gt;" and "&lt;p&gt;C&lt;/p&gt;" inside html and body tags.
    /// </summary>
    protected override string FormatOcr(string text) =>
        "<html><body>\n" + string.Join("\n", text.Replace("\r", "")
            .Split("\n\n", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(block => "<p>" + string.Join("<br>", block.Split('\n').Select(WebUtility.HtmlEncode)) + "</p>")) + "\n</body></html>";
}

/// <summary>Tesseract reads the text, then a text model rewrites it as Markdown.</summary>
public sealed class OcrThenMarkdownStrategy : ExtractionStrategyBase
{
    public override string Name => "OCR → LLM (Markdown)";
    /// <summary>
    /// With Markdown output the result fills Markdown and leaves Items unset.
    /// </summary>
    public override ExtractionOutputType OutputType => ExtractionOutputType.Markdown;
    public override IReadOnlyList<ModelParameter> RequiredModels { get; } = [new("llm", "Markdown model", ModelType.Text, "reader-lm:latest")];
    public override IReadOnlyList<PromptParameter> RequiredPrompts { get; } =
        [new("prompt.markdown", "Markdown prompt", "llm", "Below is the OCR text of a web page. Rewrite its content as clean Markdown with headings, lists and tables where the text has them. Leave out navigation and boilerplate. Return only the Markdown.")];

    /// <summary>
    /// Same OCR-then-model order as the JSON strategy, but the OCR text is passed as it is, with no
    /// FormatOcr step.
    /// </summary>
    public override async Task<ExtractionResult> ExtractAsync(
        ILlmProvider llm, byte[] image, string? userContext,
        IReadOnlyDictionary<string, string> modelSelections, IReadOnlyDictionary<string, string> promptOverrides,
        CancellationToken ct, Action<string>? onToken = null, Action<string>? onDiagnostic = null)
    {
        var text = await OcrAsync(image, onDiagnostic);
        var prompt = $"{Prompt(promptOverrides, "prompt.markdown", userContext)}\n\n{text}";
        var markdown = await GenerateAsync(llm, Model(modelSelections, "llm"), prompt, null, ct, onToken);
        // The model's answer is trimmed of surrounding whitespace and not parsed.
        return new ExtractionResult { Markdown = markdown.Trim() };
    }
}

/// <summary>
/// An OmniParser server finds the page's elements; they are grouped by layout (XY-cut) and a text
/// model turns the groups into JSON items.
/// </summary>
public sealed class OmniParserThenJsonStrategy(string endpoint = "http://localhost:8000/parse/") : ExtractionStrategyBase
{
    /// <summary>
    /// Passed as the gap threshold to GroupByXYCut; a different value changes which elements end up
    /// in one group.
    /// </summary>
    private const double GroupGap = 0.05;

    public override string Name => "OmniParser → LLM (JSON)";
    public override IReadOnlyList<ModelParameter> RequiredModels { get; } = [new("llm", "Text model", ModelType.Text, "gemma3:4b")];
    public override IReadOnlyList<PromptParameter> RequiredPrompts { get; } =
        [new("prompt.llm", "Structuring prompt", "llm", "Below are the elements OmniParser found on a web page, grouped by layout; one group is usually one item. " + JsonInstructions)];

    public override async Task<ExtractionResult> ExtractAsync(
        ILlmProvider llm, byte[] image, string? userContext,
        IReadOnlyDictionary<string, string> modelSelections, IReadOnlyDictionary<string, string> promptOverrides,
        CancellationToken ct, Action<string>? onToken = null, Action<string>? onDiagnostic = null)
    {
        // The element count goes to diagnostics before grouping, which helps tell an empty parse
        // apart from a bad model answer.
        var parsed = await OmniParserService.ParseAsync(endpoint, image, onDiagnostic, ct);
        onDiagnostic?.Invoke($"OmniParser found {parsed.Elements.Count} elements");
        // The groups are computed from the same element list they format, so both calls must get
        // parsed.Elements.
        var elements = OmniParserService.FormatElementsGrouped(parsed.Elements, OmniParserService.GroupByXYCut(parsed.Elements, GroupGap));
        var prompt = $"{Prompt(promptOverrides, "prompt.llm", userContext)}\n\n{elements}";
        // One group is meant to become one item, but ParseItems decides the final count from the
        // model's answer.
        return new ExtractionResult { Items = ParseItems(await GenerateAsync(llm, Model(modelSelections, "llm"), prompt, null, ct, onToken), onDiagnostic) };
    }
}
