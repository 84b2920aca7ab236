/*
 * Holds a discovery result submission, which combines a lease, a work binding, an attempt number
 * and exactly one of a batch or a seal, and checks whether it is valid. Also holds a pair of UTF-8
 * schema byte arrays.
 */
using System.Text.Json.Serialization;

namespace Talletix.Semantics.Execution
{
    public sealed record EnterpriseDiscoveryResultSubmission(EnterpriseLeaseAuthorizationRequest Lease, EnterpriseDiscoveryWorkBinding Work, int AttemptNumber, EnterpriseDiscoveryResultBatch? Batch = null, EnterpriseDiscoveryResultSeal? Seal = null)
    {
        /// <summary>
        /// Valid only when exactly one of Batch or Seal is set. The set one must match
        /// AttemptNumber and the work digest. A seal is checked by building a checkpoint from its
        /// own counts and head, then requiring the contract's Seal to accept it.
        /// </summary>
        [JsonIgnore]
        public bool IsValid => Lease?.Validate().Count == 0 && (Work?.IsValid ?? false) && Lease.TenantId == Work.Revision.TenantId && AttemptNumber > 0 && (Batch is null) != (Seal is null) && (Batch is not null
            ? Batch.AttemptNumber == AttemptNumber && Batch.WorkInputSha256 == Digest && EnterpriseDiscoveryResultContract.IsValidBatch(Batch)
            : Seal!.AttemptNumber == AttemptNumber && Seal.WorkInputSha256 == Digest && EnterpriseDiscoveryResultContract.Seal(new EnterpriseDiscoveryResultCheckpoint(Digest, AttemptNumber, Seal.BatchCount, Seal.RecordCount, Seal.HeadSha256, null), Seal).Accepted);

        /// <summary>
        /// Recomputed from Work on every access.
        /// </summary>
        [JsonIgnore]
        private string Digest => EnterpriseDiscoveryWorkContract.ComputeWorkInputSha256(Work);

        /// <summary>
        /// The fixed text keeps the record's generated ToString from printing member contents.
        /// </summary>
        public override string ToString() => "Discovery result submission (content omitted)";
    }

    public sealed record EnterpriseDiscoveryResultSchemas(byte[] InputUtf8, byte[] OutputUtf8)
    {
        public override string ToString() => "Discovery result schemas (content omitted)";
    }
}
