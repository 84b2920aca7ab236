/*
 * Turns ActionStep settings into Lua source text, one step at a time or for a whole list.
 * GenerateFromSteps adds a header and calls GenerateFromStep for each top-level step.
 * GenerateFromStep builds that step's lines, mostly as calls on the "g." API object, and for a
 * ForEach it recurses on each child at one deeper indent. Before recursing, each child is cloned
 * so that {{var}} and {{index}} placeholders become Lua concatenations. Quote then turns the
 * marker characters those substitutions leave into real quotes, so the order clone, substitute,
 * then quote matters.
 */
using System.Collections.Generic;
using System.Text;

namespace Talletix.Actions;

/// <summary>
/// Generates Lua code from action step configurations.
/// </summary>
public static class LuaCodeGenerator
{
    /// <summary>
    /// Put in front of each browser API call (g.click, g.waitForElement and so on); the log and
    /// wait calls inside the generated loops and the ForEach fallback are written without it.
    /// </summary>
    private static readonly string apiPrefix = "g.";

    /// <summary>Stands for a quote that closes and reopens a string around a Lua variable; Quote turns it into '"' after escaping.</summary>
    private const char ConcatQuote = '\u0001';

    /// <summary>
    /// Generates Lua code for a single action step.
    /// </summary>
    public static string GenerateFromStep(ActionStep step, int indent = 0)
    {
        // Each indent level is four spaces, so a child of a ForEach at indent 0 starts with four
        // spaces and sits inside the Lua for body.
        var prefix = new string(' ', indent * 4);
        var sb = new StringBuilder();

        // Every case here writes whole lines ending in a newline, so callers can join results from
        // several steps directly.
        switch (step.Type)
        {
            case ActionStepType.Click:
                sb.AppendLine($"{prefix}{apiPrefix}click({Quote(step.Selector)}, {Quote(step.SelectorType ?? "css")})");
                break;

            case ActionStepType.EnterText:
                sb.AppendLine($"{prefix}{apiPrefix}enterText({Quote(step.Selector)}, {Quote(step.Value ?? "")}, {Quote(step.SelectorType ?? "css")})");
                break;

            case ActionStepType.PressKey:
                // If a selector is set, a click on that element is emitted before the key press;
                // with no selector only the key press is written.
                if (!string.IsNullOrEmpty(step.Selector))
                {
                    sb.AppendLine($"{prefix}{apiPrefix}click({Quote(step.Selector)}, {Quote(step.SelectorType ?? "css")})");
                }

                // A missing Key becomes "Enter".
                sb.AppendLine($"{prefix}{apiPrefix}pressKey({Quote(step.Key ?? "Enter")})");
                break;

            case ActionStepType.ExtractContent:
                // extractContent returns two values, a success flag and the text, and the content
                // is logged only when the flag is true.
                sb.AppendLine($"{prefix}local success, content = {apiPrefix}extractContent({Quote(step.Selector)}, {Quote(step.SelectorType ?? "css")})");
                sb.AppendLine($"{prefix}if success then");
                sb.AppendLine($"{prefix}    log(\"Extracted: \" .. content)");
                sb.AppendLine($"{prefix}end");
                break;

            case ActionStepType.ScrollTo:
                sb.AppendLine($"{prefix}{apiPrefix}scrollTo({Quote(step.Selector)}, {Quote(step.SelectorType ?? "css")})");
                break;

            case ActionStepType.WaitForVisible:
                sb.AppendLine($"{prefix}{apiPrefix}waitForElement({Quote(step.Selector)}, {{timeout = {step.TimeoutMs}, visible = true, selectorType = {Quote(step.SelectorType ?? "css")}}})");
                break;

            case ActionStepType.WaitForClickable:
                // Emits the same call as WaitForVisible; no separate enabled check is generated.
                sb.AppendLine($"{prefix}{apiPrefix}waitForElement({Quote(step.Selector)}, {{timeout = {step.TimeoutMs}, visible = true, selectorType = {Quote(step.SelectorType ?? "css")}}})");
                sb.AppendLine($"{prefix}-- Note: waitForClickable approximated with waitForElement(visible=true)");
                break;

            case ActionStepType.WaitForText:
                sb.AppendLine($"{prefix}-- Wait for element to contain specific text");
                // found, timeout and elapsed are declared local at the current indent, so a later
                // wait step in the same block declares new locals that shadow these.
                sb.AppendLine($"{prefix}local found = false");
                sb.AppendLine($"{prefix}local timeout = {step.TimeoutMs}");
                sb.AppendLine($"{prefix}local elapsed = 0");
                // elapsed grows only by the 100 ms sleeps, not by the time spent on
                // extractContent; with TimeoutMs 5000 the loop sleeps at most 50 times.
                sb.AppendLine($"{prefix}while not found and elapsed < timeout do");
                sb.AppendLine($"{prefix}    local ok, text = {apiPrefix}extractContent({Quote(step.Selector)}, {Quote(step.SelectorType ?? "css")})");
                // Lua's string.find reads ExpectedText as a Lua pattern, not as literal text.
                sb.AppendLine($"{prefix}    if ok and string.find(text, {Quote(step.ExpectedText ?? "")}) then");
                sb.AppendLine($"{prefix}        found = true");
                sb.AppendLine($"{prefix}    else");
                sb.AppendLine($"{prefix}        wait(100)");
                sb.AppendLine($"{prefix}        elapsed = elapsed + 100");
                sb.AppendLine($"{prefix}    end");
                sb.AppendLine($"{prefix}end");
                break;

            case ActionStepType.WaitForElementCount:
                sb.AppendLine($"{prefix}-- Wait for element count");
                sb.AppendLine($"{prefix}local found = false");
                sb.AppendLine($"{prefix}local timeout = {step.TimeoutMs}");
                sb.AppendLine($"{prefix}local elapsed = 0");
                sb.AppendLine($"{prefix}while not found and elapsed < timeout do");
                sb.AppendLine($"{prefix}    local count = {apiPrefix}countElements({Quote(step.Selector)}, {Quote(step.SelectorType ?? "css")})");
                // Uses >=, so with ExpectedCount 0 the condition holds on the first check.
                sb.AppendLine($"{prefix}    if count >= {step.ExpectedCount} then");
                sb.AppendLine($"{prefix}        found = true");
                sb.AppendLine($"{prefix}    else");
                sb.AppendLine($"{prefix}        wait(100)");
                sb.AppendLine($"{prefix}        elapsed = elapsed + 100");
                sb.AppendLine($"{prefix}    end");
                sb.AppendLine($"{prefix}end");
                break;

            case ActionStepType.WaitForTime:
                // TimeoutMs serves as the fixed wait duration here.
                sb.AppendLine($"{prefix}{apiPrefix}wait({step.TimeoutMs})");
                break;

            case ActionStepType.WaitForNetworkIdle:
                sb.AppendLine($"{prefix}-- Network idle wait (approximation)");
                // Emits a plain sleep of NetworkIdleMs and nothing that watches network traffic.
                sb.AppendLine($"{prefix}{apiPrefix}wait({step.NetworkIdleMs})");
                break;

            case ActionStepType.ForEach:
                {
                    var varName = step.IterationVariableName ?? "item";
                    sb.AppendLine($"{prefix}local elements = {apiPrefix}getElementXPaths({Quote(step.Selector)}, {Quote(step.SelectorType ?? "css")})");
                    // ipairs starts counting at 1, so the zero-based index on the next line is i -
                    // 1; for the third element i is 3 and item_index is 2.
                    sb.AppendLine($"{prefix}for i, {varName} in ipairs(elements) do");
                    sb.AppendLine($"{prefix}    local {varName}_index = i - 1  -- zero-based index");

                    if (step.ChildSteps != null && step.ChildSteps.Count > 0)
                    {
                        foreach (var childStep in step.ChildSteps)
                        {
                            // Children are cloned so the placeholder rewriting leaves the stored
                            // steps unchanged.
                            var clonedChild = CloneStepWithVariableSubstitution(childStep, varName);
                            sb.Append(GenerateFromStep(clonedChild, indent + 1));
                        }
                    }
                    else
                    {
                        sb.AppendLine($"{prefix}    -- Add your iteration logic here");
                        sb.AppendLine($"{prefix}    log(\"Processing element \" .. i .. \": \" .. {varName})");
                    }

                    sb.AppendLine($"{prefix}end");
                    break;
                }

            case ActionStepType.RunScript:
                if (!string.IsNullOrEmpty(step.Script))
                {
                    sb.AppendLine($"{prefix}-- Embedded script");
                    // Splitting on '\n' and trimming '\r' handles both LF and CRLF text, and
                    // prefixing each line keeps an embedded script aligned inside a ForEach body.
                    // An empty or null script produces no output at all.
                    var lines = step.Script.Split('\n');
                    foreach (var line in lines)
                    {
                        sb.AppendLine($"{prefix}{line.TrimEnd('\r')}");
                    }
                }
                break;

            case ActionStepType.RunSequence:
                sb.AppendLine($"{prefix}-- RunSequence: executes another sequence");
                if (step.MatchByUrl)
                {
                    sb.AppendLine($"{prefix}-- Auto-matches sequence by current URL pattern");
                    if (step.SequenceTypeFilter.HasValue)
                    {
                        sb.AppendLine($"{prefix}-- Type filter: {step.SequenceTypeFilter}");
                    }
                }
                else if (!string.IsNullOrEmpty(step.SequenceId))
                {
                    sb.AppendLine($"{prefix}-- Sequence ID: {step.SequenceId}");
                }
                // Only comments are produced for this step type; the generated Lua contains no
                // call that runs the other sequence.
                sb.AppendLine($"{prefix}-- (RunSequence is handled by the engine, not Lua)");
                break;

            default:
                sb.AppendLine($"{prefix}-- Unknown step type: {step.Type}");
                break;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Generates Lua code for multiple steps.
    /// </summary>
    public static string GenerateFromSteps(IEnumerable<ActionStep> steps)
    {
        var sb = new StringBuilder();

        sb.AppendLine("-- Generated Lua script from action steps");
        sb.AppendLine("-- Modify as needed");
        sb.AppendLine();

        foreach (var step in steps)
        {
            // Each step starts at indent 0 and is followed by a blank line.
            sb.Append(GenerateFromStep(step, 0));
            sb.AppendLine();
        }

        return sb.ToString();
    }

    private static string Quote(string? value)
    {
        // A null value becomes the empty Lua string literal "".
        if (value == null)
            return "\"\"";

        // Escape quotes and backslashes; the concatenation marks SubstituteVariable left become
        // real quotes only after that.
        var escaped = value
            .Replace("\\", "\\\\")
            .Replace("\"", "\\\"")
            .Replace("\n", "\\n")
            .Replace("\r", "\\r")
            .Replace("\t", "\\t")
            .Replace(ConcatQuote, '"');

        // Example: Selector "{{item}}//a" is first rewritten to marker .. item .. marker//a, then
        // comes out of Quote as "" .. item .. "//a", a Lua concatenation of the element XPath with
        // the literal suffix.
        return $"\"{escaped}\"";
    }

    /// <summary>
    /// Clones a step and substitutes variable references with Lua local variables.
    /// </summary>
    private static ActionStep CloneStepWithVariableSubstitution(ActionStep step, string varName)
    {
        // Clone the step to avoid modifying the original
        var clone = new ActionStep
        {
            Id = step.Id,
            Type = step.Type,
            Selector = SubstituteVariable(step.Selector, varName),
            SelectorType = step.SelectorType,
            Value = SubstituteVariable(step.Value, varName),
            Key = step.Key,
            Description = step.Description,
            TimeoutMs = step.TimeoutMs,
            Optional = step.Optional,
            ExpectedText = step.ExpectedText,
            ExpectedCount = step.ExpectedCount,
            Script = step.Script
        };

        // Only Selector and Value pass through SubstituteVariable; ExpectedText and Script are
        // copied unchanged. Properties not listed in the initializer, such as ChildSteps,
        // NetworkIdleMs and Key-related flags beyond Key itself, keep their ActionStep defaults.
        return clone;
    }

    /// <summary>
    /// Substitutes variable references with Lua string concatenation.
    /// {{item}} -> " .. item .. "
    /// {{index}} -> " .. item_index .. "
    /// </summary>
    private static string? SubstituteVariable(string? input, string varName)
    {
        if (string.IsNullOrEmpty(input))
            return input;

        // {{varName}} -> " .. varName .. "
        if (input.Contains($"{{{{{varName}}}}}"))
        {
            // The markers stand for quotes and come out as real '"' characters only in Quote,
            // after escaping. A literal '"' written here would be escaped to \" instead and would
            // no longer end the Lua string.
            return input.Replace($"{{{{{varName}}}}}", $"{ConcatQuote} .. {varName} .. {ConcatQuote}");
        }

        // {{index}} -> " .. varName_index .. "  (zero-based)
        if (input.Contains("{{index}}"))
        {
            // This branch runs only when {{varName}} was absent, so in a string holding both
            // placeholders {{index}} stays as it is.
            return input.Replace("{{index}}", $"{ConcatQuote} .. {varName}_index .. {ConcatQuote}");
        }

        return input;
    }
}
