namespace Talletix.Semantics.WorkspaceAuthoring;

/// <summary>Stable include/exclude/block reason codes for enterprise and open-core workspaces.</summary>
public static class WorkspaceAuthoredFileClassificationCodes
{
    /// <summary>
    /// Every code carries the workspace-authoring- prefix; keep it on new codes so one prefix
    /// identifies this family.
    /// </summary>
    public const string RootCatalog = "workspace-authoring-root-catalog";
    public const string Descriptor = "workspace-authoring-descriptor";
    public const string ScriptModule = "workspace-authoring-script-module";
    public const string Schema = "workspace-authoring-schema";
    public const string Pipeline = "workspace-authoring-pipeline";
    public const string Destination = "workspace-authoring-destination";
    public const string Tool = "workspace-authoring-tool";
    public const string GeneratedBinding = "workspace-authoring-generated-binding";
    public const string ExplicitKind = "workspace-authoring-explicit-kind";
    public const string DevelopmentState = "workspace-authoring-development-state";
    public const string MutableState = "workspace-authoring-mutable-state";
    public const string EvidenceOrReport = "workspace-authoring-evidence-or-report";
    /// <summary>
    /// Secret-bearing files take the Block disposition, so this stops a freeze until an operator
    /// intervenes instead of quietly excluding the file.
    /// </summary>
    public const string SecretBearingName = "workspace-authoring-secret-bearing-name";
    public const string Unknown = "workspace-authoring-unknown-file";
}

/// <summary>Deterministic server-side disposition for one workspace-relative file.</summary>
public enum WorkspaceAuthoredFileDisposition
{
    /// <summary>The file is authored source material and may be frozen after all non-classification blockers pass.</summary>
    Include = 0,

    /// <summary>The file is outside the deployable source closure and must not enter a frozen revision.</summary>
    Exclude = 1,

    /// <summary>The file is secret-bearing or otherwise too ambiguous to freeze without operator intervention.</summary>
    Block = 2
}

/// <summary>Server-owned roles for files that will enter or are omitted from a frozen source revision.</summary>
public static class WorkspaceCommittedFileRoles
{
    /// <summary>Authored file that freeze would place in the deployable candidate.</summary>
    public const string Deployable = "deployable";

    /// <summary>Authored source material that is not independently deployable.</summary>
    public const string SourceSupport = "source-support";

    /// <summary>Small fixed-width file intentionally carried as evidence.</summary>
    public const string SmallFixture = "small-fixture";

    /// <summary>Known omission by deterministic source classification.</summary>
    public const string Excluded = "excluded";

    /// <summary>Known omission requiring operator intervention before freeze.</summary>
    public const string Blocked = "blocked";
}

/// <summary>Versioned, enterprise-independent blocker reasons for candidate freeze.</summary>
public static class WorkspaceCandidateFreezeBlockers
{
    /// <summary>
    /// These reasons are versioned and read by existing consumers, so add new values instead of
    /// renaming or reusing one.
    /// </summary>
    public const string ValidationIncomplete = "validation-incomplete";
    public const string ValidationFailed = "validation-failed";
    public const string ValidationStale = "validation-stale";
    public const string InventoryIncomplete = "inventory-incomplete";
    public const string UnsupportedFile = "unsupported-file";
    public const string UnresolvedDependency = "unresolved-dependency";
    public const string SafetyLimit = "safety-limit";
}

/// <summary>Stable, bounded limits for committed-source inventory and snapshot freeze.</summary>
public static class WorkspaceCommittedSourceLimits
{
    /// <summary>Hard bound for authored file entries included in one deterministic snapshot identity.</summary>
    public const int MaximumFiles = 100_000;

    /// <summary>Hard bound for authored paths needed to prove file and prefix disjointness.</summary>
    public const int MaximumPathEntries = 200_000;

    /// <summary>Hard aggregate byte bound for authored source enumerated while computing one snapshot.</summary>
    public const long MaximumSourceBytes = 2_147_483_648L;

    /// <summary>Maximum persisted issue samples for one blocked inventory.</summary>
    public const int MaximumIssues = 50;
}
