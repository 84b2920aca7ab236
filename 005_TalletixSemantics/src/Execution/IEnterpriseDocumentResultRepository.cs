using Talletix.Semantics.Audit;
using Talletix.Semantics.Catalog;

namespace Talletix.Semantics.Execution;

/// <summary>Durably accepts immutable enterprise document facts before any explicit repository commit is requested.</summary>
public interface IEnterpriseDocumentResultRepository
{
 bool IsConfigured { get; }
 /// <summary>
 /// The schema arrives as verified UTF-8 bytes, so the repository checks against them without
 /// loading its own copy.
 /// </summary>
 Task<EnterpriseDocumentResultAcceptance> AcceptDocumentResultAsync(EnterpriseDocumentResultSubmission request, byte[] verifiedSchemaUtf8, OperationalAuditMutationContext audit, CancellationToken cancellationToken = default);
 Task<EnterpriseDocumentAcceptedResult> ReadDocumentResultAsync(WorkspaceRevisionKey key, string campaignId, string workUnitId, CancellationToken cancellationToken = default);
}
