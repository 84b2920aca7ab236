using Talletix.Semantics.Catalog;

namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>The request that opens a publication: the revision, its root digest and the signed root bytes.</summary>
public sealed record WorkspaceRevisionPublicationStage(WorkspaceRevisionKey Key, string RootSha256, byte[] RootEnvelope);

/// <summary>The durable state of one publication; EligibilityRevision advances once per finalize.</summary>
public sealed record WorkspaceRevisionPublicationRecord(WorkspaceRevisionKey Key, string RootSha256, string State, long EligibilityRevision);

/// <summary>One artifact side effect of a publication, planned before it is written.</summary>
public sealed record WorkspaceRevisionArtifactPlan(WorkspaceRevisionKey Key, string RootSha256, WorkspaceRevisionArtifactDescriptor Descriptor);

/// <summary>The recorded state of one planned artifact: planned, verified or poisoned.</summary>
public sealed record WorkspaceRevisionArtifactRecord(WorkspaceRevisionKey Key, string RootSha256, WorkspaceRevisionArtifactDescriptor Descriptor, string State);

/// <summary>Advances a publication once, from the eligibility revision the caller last saw.</summary>
public sealed record WorkspaceRevisionPublicationFinalization(WorkspaceRevisionKey Key, string RootSha256, long ExpectedEligibilityRevision);

/// <summary>Quarantines or recovers a whole incomplete publication, with the operator's reason.</summary>
public sealed record WorkspaceRevisionPublicationStateMutation(WorkspaceRevisionKey Key, string RootSha256, string Reason);

/// <summary>Keeps a published revision from release while any pin holds it.</summary>
public sealed record WorkspaceRevisionPublicationPin(WorkspaceRevisionKey Key, string PinId);

/// <summary>The catalog record found for one canonical path, or none.</summary>
public sealed record WorkspaceRevisionCatalogPathResolution(string Path, WorkspaceRevisionCatalogRecord? Record);
