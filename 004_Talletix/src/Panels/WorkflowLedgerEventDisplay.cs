/*
 * Wraps one WorkflowEvent for display. The constructor derives the severity label, title, subtitle
 * and detail text once and stores them. Stage, state, times and previews are read from the event
 * again on each access.
 */
using System;
using Talletix.Data;

namespace Talletix.Panels;

public sealed class WorkflowLedgerEventDisplay
{
    public WorkflowEvent Event { get; }

    public string CreatedText => WorkflowLedgerDisplayModelFactory.FormatLocalDateTime(Event.CreatedAt);

    public string CreatedUtcText => WorkflowLedgerDisplayModelFactory.FormatUtcDateTime(Event.CreatedAt);

    public string EventType => Event.EventType;

    public string Severity { get; }

    public string Title { get; }

    public string Subtitle { get; }

    public string DetailText { get; }

    public string StageText => Event.Stage ?? "";

    public string StateText => Event.State ?? "";

    public string MessagePreview => WorkflowLedgerDisplayModelFactory.Preview(Event.Message, 90);

    public string ErrorPreview => WorkflowLedgerDisplayModelFactory.Preview(Event.Error, 90);

    public string MetadataPreview => WorkflowLedgerDisplayModelFactory.Preview(Event.MetadataJson, 90);

    public WorkflowLedgerEventDisplay(WorkflowEvent evt)
    {
        Event = evt;

        // These four are fixed at construction, unlike the expression-bodied properties above,
        // which read the event afresh each time.
        Severity = ClassifySeverity(evt);
        Title = BuildTitle(evt);
        Subtitle = BuildSubtitle(evt);
        DetailText = BuildDetailText(evt);
    }

    private static string ClassifySeverity(WorkflowEvent evt)
    {
        // The checks run in order, so error outranks everything else. Any non-blank Error, or an
        // event type containing fail, dead or cancel in any case, gives error even for an event
        // typed completed. For example, "dead_lettered" or "cancelled" both give error.
        if (!string.IsNullOrWhiteSpace(evt.Error) ||
            evt.EventType.Contains("fail", StringComparison.OrdinalIgnoreCase) ||
            evt.EventType.Contains("dead", StringComparison.OrdinalIgnoreCase) ||
            evt.EventType.Contains("cancel", StringComparison.OrdinalIgnoreCase))
        {
            return "error";
        }

        // Only exact matches count here, unlike the substring tests above.
        if (evt.EventType.Equals("retry_scheduled", StringComparison.OrdinalIgnoreCase) ||
            evt.EventType.Equals("released", StringComparison.OrdinalIgnoreCase))
        {
            return "warning";
        }

        if (evt.EventType.Equals("completed", StringComparison.OrdinalIgnoreCase))
            return "success";

        return "info";
    }

    private static string BuildTitle(WorkflowEvent evt)
    {
        // Underscores become spaces and casing is kept, so "retry_scheduled" becomes "retry
        // scheduled".
        return evt.EventType.Replace('_', ' ');
    }

    private static string BuildSubtitle(WorkflowEvent evt)
    {
        // A missing half shows as a dash, so Stage "parse" with a null State gives "parse / -".
        // The string is empty only when both are null.
        var parts = evt.Stage is null && evt.State is null
            ? ""
            : $"{(evt.Stage ?? "-")} / {(evt.State ?? "-")}";

        if (!string.IsNullOrWhiteSpace(parts))
            return parts;

        // Reached only when both Stage and State are null, because any other combination contains
        // the slash.
        return WorkflowLedgerDisplayModelFactory.FormatLocalDateTime(evt.CreatedAt);
    }

    private static string BuildDetailText(WorkflowEvent evt)
    {
        if (!string.IsNullOrWhiteSpace(evt.Error) && !string.IsNullOrWhiteSpace(evt.Message))
            return $"{evt.Message}  |  Error: {evt.Error}";

        if (!string.IsNullOrWhiteSpace(evt.Error))
            return $"Error: {evt.Error}";

        // A whitespace-only Error counts as absent, so this returns the Message alone, or an empty
        // string when Message is null.
        return evt.Message ?? "";
    }
}
