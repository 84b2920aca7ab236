/*
 * A one-way WPF value converter that turns a step's bound properties into display values for the
 * step list. The ConverterParameter string selects which display value to produce, and each branch
 * expects a particular bound value type: ActionStepType, a whole ActionStep, a selector-type
 * string, or a bool. A value of the wrong type becomes null through the `as` casts and yields that
 * branch's fallback rather than an error. Category colors and selector visibility come from the
 * step type's metadata via GetMetadata, while icons, names and summary text are fixed per type
 * here.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Talletix.Actions;

namespace Talletix.Panels;

/// <summary>
/// Converts ActionStep properties to display values for XAML binding.
/// </summary>
public class StepDisplayConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A missing or non-string parameter becomes empty and falls to the default branch, which
        // just returns the value's ToString.
        var paramName = parameter as string ?? "";

        // For "OptionalVisibility", only a boxed true is visible; false, null or a non-bool value
        // collapses.
        return paramName switch
        {
            "CategoryColor" => GetCategoryColor(value as ActionStepType?),
            "Icon" => GetStepIcon(value as ActionStepType?),
            "TypeName" => GetTypeName(value as ActionStepType?),
            "PrimaryInfo" => GetPrimaryInfo(value as ActionStep),
            "HasSelector" => GetHasSelectorVisibility(value as ActionStep),
            "SelectorTypeColor" => GetSelectorTypeColor(value as string),
            "SelectorTypeLabel" => GetSelectorTypeLabel(value as string),
            "OptionalVisibility" => value is true ? Visibility.Visible : Visibility.Collapsed,
            _ => value?.ToString() ?? ""
        };
    }

    private static SolidColorBrush GetCategoryColor(ActionStepType? type)
    {
        // A null type gets the same neutral color as an unrecognized category.
        if (type == null) return new SolidColorBrush(Color.FromRgb(0x9E, 0x9E, 0x9E));

        var metadata = type.Value.GetMetadata();
        // Category names are matched exactly and case-sensitively.
        return metadata.Category switch
        {
            "Action" => new SolidColorBrush(Color.FromRgb(0x21, 0x96, 0xF3)),
            "Wait" => new SolidColorBrush(Color.FromRgb(0xFF, 0x98, 0x00)),
            "Control" => new SolidColorBrush(Color.FromRgb(0x9C, 0x27, 0xB0)),
            _ => new SolidColorBrush(Color.FromRgb(0x9E, 0x9E, 0x9E))
        };
    }

    private static string GetStepIcon(ActionStepType? type)
    {
        // A null or unlisted type gets the generic bullet.
        return type switch
        {
            ActionStepType.Click => "👆",
            ActionStepType.EnterText => "⌨",
            ActionStepType.PressKey => "⎆",
            ActionStepType.ExtractContent => "📋",
            ActionStepType.ScrollTo => "↕",
            ActionStepType.WaitForVisible => "👁",
            ActionStepType.WaitForClickable => "✋",
            ActionStepType.WaitForText => "🔤",
            ActionStepType.WaitForElementCount => "#",
            ActionStepType.WaitForNetworkIdle => "🌐",
            ActionStepType.WaitForTime => "⏱",
            ActionStepType.ForEach => "🔄",
            ActionStepType.RunScript => "📜",
            ActionStepType.RunSequence => "▶",
            _ => "•"
        };
    }

    private static string GetTypeName(ActionStepType? type)
    {
        // Unlisted types fall back to the enum member name, and null gives "Unknown".
        return type switch
        {
            ActionStepType.Click => "Click",
            ActionStepType.EnterText => "Enter Text",
            ActionStepType.PressKey => "Press Key",
            ActionStepType.ExtractContent => "Extract",
            ActionStepType.ScrollTo => "Scroll To",
            ActionStepType.WaitForVisible => "Wait Visible",
            ActionStepType.WaitForClickable => "Wait Clickable",
            ActionStepType.WaitForText => "Wait for Text",
            ActionStepType.WaitForElementCount => "Wait for Count",
            ActionStepType.WaitForNetworkIdle => "Wait Network",
            ActionStepType.WaitForTime => "Wait Time",
            ActionStepType.ForEach => "For Each",
            ActionStepType.RunScript => "Script",
            ActionStepType.RunSequence => "Run Sequence",
            _ => type?.ToString() ?? "Unknown"
        };
    }

    /// <summary>
    /// Gets the primary info text to display for a step.
    /// For types without selectors, shows meaningful config info.
    /// </summary>
    private static string GetPrimaryInfo(ActionStep? step)
    {
        // Priority order is: a non-blank Description, then a type-specific summary, then the
        // selector cut to 35 characters, then the metadata description. For example, EnterText
        // with a 40-character value shows its first 29 characters plus an ellipsis inside quotes.
        if (step == null) return "";

        // If there's a description, use it
        if (!string.IsNullOrWhiteSpace(step.Description))
        {
            // The description wins even when the step has a selector or configured values.
            return step.Description;
        }

        // For types without selectors, show meaningful info from the step
        return step.Type switch
        {
            ActionStepType.EnterText => !string.IsNullOrEmpty(step.Value)
                ? $"Type: \"{Truncate(step.Value, 30)}\""
                : "Enter text into field",

            ActionStepType.PressKey => !string.IsNullOrEmpty(step.Key)
                ? $"Press {step.Key}"
                : "Press key",

            ActionStepType.WaitForText => !string.IsNullOrEmpty(step.ExpectedText)
                ? $"Wait for: \"{Truncate(step.ExpectedText, 25)}\""
                : "Wait for text content",

            ActionStepType.WaitForElementCount => $"Wait for {step.ExpectedCount} element(s)",

            ActionStepType.WaitForTime => $"Wait {step.TimeoutMs}ms",

            ActionStepType.WaitForNetworkIdle => $"Wait for network ({step.NetworkIdleMs}ms idle)",

            ActionStepType.ForEach => step.ChildSteps?.Count > 0
                ? $"Loop with {step.ChildSteps.Count} step(s)"
                : "Loop over elements",

            ActionStepType.RunScript => !string.IsNullOrEmpty(step.Script)
                ? $"{step.ScriptLanguage} ({CountLines(step.Script)} lines)"
                : "Empty script",

            ActionStepType.RunSequence => step.MatchByUrl
                ? "Auto-match by URL"
                : !string.IsNullOrEmpty(step.SequenceId)
                    ? $"Sequence: {Truncate(step.SequenceId, 20)}"
                    : "Run sequence",

            _ when !string.IsNullOrEmpty(step.Selector) => Truncate(step.Selector, 35),
            _ => step.Type.GetMetadata().Description ?? ""
        };
    }

    private static Visibility GetHasSelectorVisibility(ActionStep? step)
    {
        // Collapsed for a null step, or when the step is not an ActionStep.
        if (step == null) return Visibility.Collapsed;
        var metadata = step.Type.GetMetadata();
        // A selector on a type whose metadata does not require one stays hidden.
        return metadata.RequiresSelector && !string.IsNullOrEmpty(step.Selector)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private static SolidColorBrush GetSelectorTypeColor(string? selectorType)
    {
        // Only these exact lowercase keys get their own color; anything else, including null, is
        // neutral.
        return selectorType switch
        {
            "text-contains" => new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50)),
            "text" => new SolidColorBrush(Color.FromRgb(0x8B, 0xC3, 0x4A)),
            "css" => new SolidColorBrush(Color.FromRgb(0x21, 0x96, 0xF3)),
            "xpath" => new SolidColorBrush(Color.FromRgb(0xFF, 0x98, 0x00)),
            _ => new SolidColorBrush(Color.FromRgb(0x9E, 0x9E, 0x9E))
        };
    }

    private static string GetSelectorTypeLabel(string? selectorType)
    {
        // Unknown types are upper-cased using the current culture, so "id" gives "ID"; null gives
        // "?".
        return selectorType switch
        {
            "text-contains" => "TEXT~",
            "text" => "TEXT",
            "css" => "CSS",
            "xpath" => "XPATH",
            _ => selectorType?.ToUpper() ?? "?"
        };
    }

    private static string Truncate(string? text, int maxLength)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // A truncated result is exactly maxLength long: maxLength-1 characters plus a
        // one-character ellipsis, so 40 characters cut at 30 give 29 plus "…".
        return text.Length <= maxLength ? text : text.Substring(0, maxLength - 1) + "…";
    }

    private static int CountLines(string? text)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        // Counts segments between '\n' characters, so "a\nb\n" gives 3, and "\r\n" endings count
        // the same as "\n".
        return text.Split('\n').Length;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Throws on any call, so bindings that use this converter must be one-way.
        throw new NotSupportedException();
    }
}
