/*
 * Immutable outcome of a workflow switch; Error is optional and defaults to null.
 */
using Talletix.Data;

namespace Talletix.Services;

public sealed record WorkflowSwitchResult(
  bool Success,
  Workspace Workspace,
  string WorkflowName,
  string WorkflowPath,
  string? Error = null);
