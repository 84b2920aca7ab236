/*
 * Declares immutable records for a discovery invocation's outcome, counts, timing and peak memory,
 * with an optional diagnostic of phases, HTTP request and response counts and child exit code.
 */
using Talletix.Semantics.Execution;
using System.Security.Cryptography;
using System.Text.Json;

namespace Talletix.Enterprise.DiscoveryProcessing;

public sealed record DiscoveryInvocationResult(bool Complete, string FailureCode, long ReturnedRecordCount, long ElapsedMilliseconds, long PeakWorkingSetBytes, DiscoveryInvocationDiagnostic? Diagnostic = null);
public sealed record DiscoveryInvocationDiagnostic(string Phase, string ChildPhase, int HttpRequests, int HttpResponses, int? LastHttpStatus, string HttpFailure, int ChildExitCode);
