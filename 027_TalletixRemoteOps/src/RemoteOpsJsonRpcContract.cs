/*
 * Immutable record holding a version, four schema strings, two byte limits and a default timeout.
 */
namespace Talletix.RemoteOps;

public sealed record RemoteOpsJsonRpcContract(
    string Version,
    string RequestSchema,
    string SuccessSchema,
    string FailureSchema,
    string ErrorSchema,
    int MaxRequestBytes,
    int MaxResponseBytes,
    int DefaultTimeoutMs);
