namespace Talletix.Semantics.Retention;

/// <summary>How many days each category of enterprise evidence is kept.</summary>
public sealed record EnterpriseRetentionPolicy(int EvidenceDays, int WorkspaceRevisionArtifactDays, int PoisonedPublicationDays);

public sealed record EnterpriseRetentionCategoryPreview(string SourceKind, int Count, IReadOnlyList<string> SampleIds);

/// <summary>What applying a policy would delete; ConfirmationHash must be echoed back to apply it.</summary>
public sealed record EnterpriseRetentionPreview(string TenantId, DateTimeOffset PreviewedAt, IReadOnlyList<EnterpriseRetentionCategoryPreview> Categories, string ConfirmationHash);

public sealed record EnterpriseRetentionApplyResult(string TenantId, int PlannedDeletionCount);

/// <summary>One planned artifact content deletion; SourceKind is one of EnterpriseArtifactRetentionSourceKinds.</summary>
public sealed record EnterpriseArtifactRetentionDeletion(string PlanId, string TenantId, string SourceKind, string ArtifactId, int AttemptCount);

public sealed record EnterpriseArtifactRetentionDeletionStatus(string TenantId, int PendingCount, int PoisonCount);
