using System;
using System.Linq;
using System.Text.Json;
using Talletix.Data;

namespace Talletix.Panels;

/// <summary>
/// The texts one workflow item row shows: a title, a subtitle, a context line and the full
/// identity for tooltips and copying.
/// </summary>
public sealed record WorkflowLedgerItemPresentation(
    string DisplayTitle,
    string DisplaySubtitle,
    string DisplayContext,
    string FullIdentityText);

public static class WorkflowLedgerItemPresentationResolver
{
    private static readonly string[] TitleKeys = ["title", "name", "label"];

    /// <summary>
    /// The title is the item metadata's title, name or label when one is set, otherwise the
    /// compacted item key; with a metadata title the subtitle shows the item key instead of the
    /// item type. The context names the workflow and adds the workflow's display config error
    /// when its config file is invalid.
    /// </summary>
    public static WorkflowLedgerItemPresentation Resolve(WorkflowItem item, IWorkflowLedgerDisplayConfigProvider? displayConfigProvider)
    {
        var metadataTitle = TitleKeys.Select(key => ReadMetadataString(item.MetadataJson, key))
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        var title = metadataTitle ?? WorkflowLedgerDisplayModelFactory.CompactIdentity(item.ItemKey, 64);
        var subtitle = metadataTitle is null
            ? item.ItemType ?? ""
            : WorkflowLedgerDisplayModelFactory.CompactIdentity(item.ItemKey, 64);

        var context = item.WorkflowName;
        if (displayConfigProvider?.TryGetInvalidConfigError(item.WorkflowName, out var error) == true)
            context += $"  |  display config invalid: {error}";

        var identity = $"{item.WorkflowName} / {item.ItemKey}{Environment.NewLine}item {item.Id}"
            + (string.IsNullOrWhiteSpace(item.RunId) ? "" : $"{Environment.NewLine}run {item.RunId}");
        return new WorkflowLedgerItemPresentation(title, subtitle, context, identity);
    }

    private static string? ReadMetadataString(string? json, string key)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty(key, out var value) &&
                value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
