/*
 * Declares the contracts around a discovery invocation. One interface exposes the invocation's
 * work input hash, lease id, attempt number and a liveness check. The other is a result sink whose
 * begin, append and seal calls each take the stage's schema validator along with an attempt, a
 * batch or a seal.
 */
using Talletix.Semantics.Execution;

namespace Talletix.Enterprise.DiscoveryProcessing;

public interface IDiscoveryInvocationAuthority
{
    string WorkInputSha256 { get; }
    string LeaseId { get; }
    int AttemptNumber { get; }
    ValueTask<bool> IsActiveAsync(CancellationToken token);
}

public interface IDiscoveryResultSink
{
    Task<EnterpriseDiscoveryResultCheckpoint> BeginAsync(EnterpriseDiscoverySchemaValidator schema, int attempt, CancellationToken token = default);
    Task<EnterpriseDiscoveryResultTransition> AppendAsync(EnterpriseDiscoverySchemaValidator schema, EnterpriseDiscoveryResultBatch batch, CancellationToken token = default);
    Task<EnterpriseDiscoveryResultTransition> SealAsync(EnterpriseDiscoverySchemaValidator schema, EnterpriseDiscoveryResultSeal seal, CancellationToken token = default);
}
