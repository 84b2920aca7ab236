/*
 * Wraps one recorded LLM request as display strings and brushes for a history list. Each value is
 * recomputed from the request on every read.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Talletix.Scripting;

namespace Talletix.Panels;

public class LlmRequestViewModel
{
    public LlmRequestInfo Request { get; }

    public LlmRequestViewModel(LlmRequestInfo request)
    {
        Request = request;
    }

    public string TimeDisplay => Request.Timestamp.ToString("HH:mm:ss");
    public string Source => Request.Source;
    public string Model => Request.Model;
    /// <summary>
    /// Names longer than 15 characters are cut to 15 plus "...", so a 20-character name becomes 18
    /// characters.
    /// </summary>
    public string ModelShort => Request.Model.Length > 15 ? Request.Model[..15] + "..." : Request.Model;
    public string DurationDisplay => $"{Request.Duration.TotalSeconds:F1}s";
    public string StatusIcon => Request.Success ? "✔" : "✖";
    public string StatusTooltip => Request.Success ? "Success" : $"Failed: {Request.Error}";
    /// <summary>
    /// Only the source "VisionAnalysis" is drawn in blue, and every other source is gray.
    /// </summary>
    public Brush SourceColor => Request.Source == "VisionAnalysis" 
        ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1565C0"))
        : Brushes.Gray;
    public Brush StatusColor => Request.Success ? Brushes.Green : Brushes.Red;
}
