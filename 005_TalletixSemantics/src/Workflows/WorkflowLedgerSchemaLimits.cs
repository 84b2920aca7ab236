namespace Talletix.Semantics.Workflows;

/// <summary>
/// Shared, client-side bounds for WorkflowLedgerSchema v1.3 authoring inputs. Frozen v1.0 and
/// v1.1 manifests remain resumable, but they are no longer selectable as new authoring targets.
/// These limits prevent browser/HTML workbenches from retaining or submitting unbounded
/// manifest snapshots. Systems, operations, articles, profiles, and stages remain many-to-many;
/// <see cref="MaximumValues"/> is the strict global relational cardinality across those links.
/// </summary>
public static class WorkflowLedgerSchemaLimits
{
    /// <summary>
    /// A manifest is capped at 1 MiB of JSON and 10_000 relational values in total, each at most
    /// 256 characters.
    /// </summary>
    public const int MaximumJsonLength = 1_048_576;
    public const int MaximumValues = 10_000;
    public const int MaximumValueLength = 256;
}
