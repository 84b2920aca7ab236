using System.ComponentModel;

namespace Talletix.Scripting.Namespaces;

/// <summary>g.tool: the arguments a tool call or certification run handed the script.</summary>
[ScriptNamespace("tool", "The arguments of the tool call or certification run that started the script.")]
public sealed class ToolNamespace(ScriptContext ctx)
{
    [Description("The tool's arguments (ToolArgsJson) as an object, or null when the script was not started as a tool.")]
    public object? getArgs() => string.IsNullOrEmpty(ctx.ToolArgsJson) ? null : ScriptApi.FromJson(ctx.ToolArgsJson);
}

/// <summary>g.trigger: the event that started a triggered script.</summary>
[ScriptNamespace("trigger", "The event data of a script started by an event trigger.")]
public sealed class TriggerNamespace(ScriptContext ctx)
{
    [Description("The trigger's event data; fails outside a trigger.")]
    public Dictionary<string, object?> getContext() => ctx.TriggerContext ?? throw new InvalidOperationException("Not running in a trigger context");
}
