/*
 * Defines the three severity strings a workspace diagnostic may carry and recognizes exactly
 * those, case-sensitively.
 */
namespace Talletix.Workspace.Authoring;

public static class WorkspaceDiagnosticSeverities
{
    public const string Error = "error";
    public const string Warning = "warning";
    public const string Information = "information";

    public static bool IsKnown(string? severity) => severity is Error or Warning or Information;
}
