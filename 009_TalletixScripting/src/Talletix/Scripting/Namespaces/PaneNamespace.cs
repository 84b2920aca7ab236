using System.ComponentModel;

namespace Talletix.Scripting.Namespaces;

/// <summary>g.pane: the desktop's tool panes, where the host offers them.</summary>
[ScriptNamespace("pane", "The desktop's tool panes (console, network, ...): show, hide, toggle, focus.")]
public sealed class PaneNamespace(ScriptContext ctx)
{
    /// <summary>Fails where the host's feature policy says panes are not available; with no policy at all, pane calls proceed.</summary>
    internal static void RequirePanes(ScriptContext ctx, string paneName)
    {
        if (ctx.HostFeatures is null)
            return;

        var availability = ctx.HostFeatures.GetFeature("desktop.panes");
        if (availability.Available)
            return;

        var requestedPane = string.IsNullOrWhiteSpace(paneName) ? "(unknown)" : paneName;
        var host = ctx.HostInfo?.Mode.ToString() ?? "this host";
        throw new InvalidOperationException(
            $"Pane operations are not available in Talletix {host}. " +
            $"Requested pane '{requestedPane}' requires feature 'desktop.panes'. " +
            $"{availability.UnavailableReason} Use Talletix Complete or talletix-observer for pane UI.");
    }

    // The availability check runs before the pane call. When the pane service is missing, the
    // call does nothing.
    [Description("Shows the named pane (\"default\" when none is named).")]
    public void show(string? paneName = null)
    {
        RequirePanes(ctx, paneName ?? "default");
        ctx.Panes?.ShowPane(paneName ?? "default");
    }

    [Description("Hides the named pane (\"default\" when none is named).")]
    public void hide(string? paneName = null)
    {
        RequirePanes(ctx, paneName ?? "default");
        ctx.Panes?.HidePane(paneName ?? "default");
    }

    [Description("Toggles the named pane (\"default\" when none is named).")]
    public void toggle(string? paneName = null)
    {
        RequirePanes(ctx, paneName ?? "default");
        ctx.Panes?.TogglePane(paneName ?? "default");
    }

    [Description("Moves focus to the named pane (\"default\" when none is named).")]
    public void focus(string? paneName = null)
    {
        RequirePanes(ctx, paneName ?? "default");
        ctx.Panes?.FocusPane(paneName ?? "default");
    }
}
