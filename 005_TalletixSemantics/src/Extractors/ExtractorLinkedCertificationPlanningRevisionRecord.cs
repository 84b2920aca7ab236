using Talletix.Semantics.Catalog;

namespace Talletix.Semantics.Extractors;

/// <summary>The linked-certification plan of one parent extractor in one revision, as stored JSON.</summary>
public sealed record ExtractorLinkedCertificationPlanningRevisionRecord(WorkspaceRevisionKey Revision, string ParentExtractorId, string PlanJson);
