/*
 * Holds one module-progress flag, with shared presets turning it on or off.
 */
namespace Talletix.Services;

/// <summary>
/// Omitting the argument yields true, which equals Full by record value equality.
/// </summary>
public sealed record WorkflowOperationsStateOptions(bool IncludeModuleProgress = true)
{
    public static WorkflowOperationsStateOptions Full { get; } = new(IncludeModuleProgress: true);

    public static WorkflowOperationsStateOptions ControlRoom { get; } = new(IncludeModuleProgress: false);
}
