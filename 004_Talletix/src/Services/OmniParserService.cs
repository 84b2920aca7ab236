using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talletix.Services;

/// <summary>One screen element OmniParser found; BoundingBox is [x1, y1, x2, y2] as fractions of the image.</summary>
public sealed class OmniParserElement
{
    [JsonPropertyName("type")] public string Type { get; set; } = "";
    [JsonPropertyName("content")] public string? Content { get; set; }
    [JsonPropertyName("interactivity")] public bool Interactivity { get; set; }
    [JsonPropertyName("bbox")] public double[] BoundingBox { get; set; } = [];
}

public sealed class OmniParserResult
{
    public List<OmniParserElement> Elements { get; init; } = [];
    /// <summary>The screenshot as PNG with the elements marked by the server.</summary>
    public byte[] AnnotatedImage { get; init; } = [];
    /// <summary>Seconds the server took, as it reports.</summary>
    public double Latency { get; init; }
}

/// <summary>
/// Client of an OmniParser server (its /parse/ endpoint takes a base64 screenshot and answers with
/// the annotated image and the parsed element list), plus the XY-cut grouping and text layouts the
/// OmniParser pane shows.
/// </summary>
public static class OmniParserService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    public static async Task<OmniParserResult> ParseAsync(string endpoint, byte[] image, Action<string>? progress = null, CancellationToken ct = default)
    {
        var body = JsonSerializer.Serialize(new Dictionary<string, string> { ["base64_image"] = Convert.ToBase64String(image) });
        progress?.Invoke($"Sending {image.Length} bytes to {endpoint}");
        using var response = await Http.PostAsync(endpoint, new StringContent(body, Encoding.UTF8, "application/json"), ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"OmniParser answered {(int)response.StatusCode}: {text}");
        progress?.Invoke($"Received {text.Length} characters");
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        var elements = root.TryGetProperty("parsed_content_list", out var list)
            ? list.Deserialize<List<OmniParserElement>>() ?? []
            : [];
        return new OmniParserResult
        {
            Elements = elements,
            AnnotatedImage = root.TryGetProperty("som_image_base64", out var img) && img.GetString() is { } b64 ? Convert.FromBase64String(b64) : image,
            Latency = root.TryGetProperty("latency", out var latency) && latency.TryGetDouble(out var l) ? l : 0,
        };
    }

    /// <summary>
    /// Recursive XY-cut: the element set is split at the widest empty band (rows first, then
    /// columns) wider than <paramref name="gap"/>, until no band is left. Returns a 1-based group
    /// label per element, groups numbered in reading order.
    /// </summary>
    public static int[] GroupByXYCut(IReadOnlyList<OmniParserElement> elements, double gap)
    {
        var labels = new int[elements.Count];
        var next = 1;
        void Cut(List<int> items)
        {
            var split = Split(items, 1, 3) ?? Split(items, 0, 2);
            if (split == null)
            {
                foreach (var i in items) labels[i] = next;
                next++;
                return;
            }
            Cut(split.Value.First);
            Cut(split.Value.Second);
        }
        (List<int> First, List<int> Second)? Split(List<int> items, int lo, int hi)
        {
            var boxed = items.Where(i => elements[i].BoundingBox.Length >= 4).OrderBy(i => elements[i].BoundingBox[lo]).ToList();
            if (boxed.Count < 2) return null;
            double reach = elements[boxed[0]].BoundingBox[hi], best = gap;
            var at = -1;
            for (var k = 1; k < boxed.Count; k++)
            {
                var start = elements[boxed[k]].BoundingBox[lo];
                if (start - reach > best) { best = start - reach; at = k; }
                reach = Math.Max(reach, elements[boxed[k]].BoundingBox[hi]);
            }
            if (at < 0) return null;
            var first = boxed.Take(at).ToList();
            // Elements without a box stay with the first part.
            first.AddRange(items.Except(boxed));
            return (first, boxed.Skip(at).ToList());
        }
        if (elements.Count > 0) Cut(Enumerable.Range(0, elements.Count).ToList());
        return labels;
    }

    public static string FormatElementsFlat(IReadOnlyList<OmniParserElement> elements) =>
        string.Join(Environment.NewLine, elements.Select((e, i) => FormatElement(i, e)));

    public static string FormatElementsGrouped(IReadOnlyList<OmniParserElement> elements, int[]? labels)
    {
        if (labels == null || labels.Length != elements.Count) return FormatElementsFlat(elements);
        var sb = new StringBuilder();
        foreach (var group in Enumerable.Range(0, elements.Count).GroupBy(i => labels[i]).OrderBy(g => g.Key))
        {
            sb.AppendLine($"== Group {group.Key} ==");
            foreach (var i in group) sb.AppendLine(FormatElement(i, elements[i]));
        }
        return sb.ToString().TrimEnd();
    }

    private static string FormatElement(int index, OmniParserElement e) =>
        $"[{index}] {e.Type}{(e.Interactivity ? " (interactive)" : "")}: {e.Content ?? ""}";
}
