/*
 * Wraps an operation's runbook help in an immutable record and renders each section as display
 * text. FromDefinition copies a definition's fields, or returns the shared Empty instance when
 * given null. The text properties then substitute fallback wording for a blank purpose or an empty
 * list. HasContent reports whether any section has something to show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talletix.Data;

namespace Talletix.Services;

public sealed record WorkflowOperationHelpState(
    string? Purpose,
    IReadOnlyList<string> WhenToRun,
    IReadOnlyList<string> WhatItDoes,
    IReadOnlyList<string> InputsAndAssumptions,
    IReadOnlyList<string> ExpectedOutcome,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> Troubleshooting)
{
    /// <summary>
    /// Shared instance with a null purpose and zero-length lists, so HasContent is false and every
    /// text property returns its fallback wording.
    /// </summary>
    public static WorkflowOperationHelpState Empty { get; } = new(
        Purpose: null,
        WhenToRun: Array.Empty<string>(),
        WhatItDoes: Array.Empty<string>(),
        InputsAndAssumptions: Array.Empty<string>(),
        ExpectedOutcome: Array.Empty<string>(),
        Warnings: Array.Empty<string>(),
        Troubleshooting: Array.Empty<string>());

    /// <summary>
    /// True as soon as any one section is filled; a whitespace-only purpose counts as absent, the
    /// same test PurposeText uses.
    /// </summary>
    public bool HasContent =>
        !string.IsNullOrWhiteSpace(Purpose) ||
        WhenToRun.Count > 0 ||
        WhatItDoes.Count > 0 ||
        InputsAndAssumptions.Count > 0 ||
        ExpectedOutcome.Count > 0 ||
        Warnings.Count > 0 ||
        Troubleshooting.Count > 0;

    public string PurposeText => string.IsNullOrWhiteSpace(Purpose)
        ? "No runbook purpose has been defined for this operation."
        : Purpose;

    public string WhenToRunText => FormatList(WhenToRun);

    public string WhatItDoesText => FormatList(WhatItDoes);

    public string InputsAndAssumptionsText => FormatList(InputsAndAssumptions);

    public string ExpectedOutcomeText => FormatList(ExpectedOutcome);

    public string WarningsText => FormatList(Warnings);

    public string TroubleshootingText => FormatList(Troubleshooting);

    public static WorkflowOperationHelpState FromDefinition(WorkflowOperationHelpDefinition? definition)
    {
        if (definition is null)
        {
            return Empty;
        }

        return new WorkflowOperationHelpState(
            Purpose: definition.Purpose,
            WhenToRun: definition.WhenToRun,
            WhatItDoes: definition.WhatItDoes,
            InputsAndAssumptions: definition.InputsAndAssumptions,
            ExpectedOutcome: definition.ExpectedOutcome,
            Warnings: definition.Warnings,
            Troubleshooting: definition.Troubleshooting);
    }

    private static string FormatList(IReadOnlyList<string> values)
    {
        if (values.Count == 0)
        {
            return "Not specified.";
        }

        // Each entry becomes a dash-prefixed line joined by the platform newline, so ["a","b"]
        // gives "- a" and "- b" on separate lines with no trailing newline.
        return string.Join(Environment.NewLine, values.Select(value => $"- {value}"));
    }
}
