/*
 * Immutable record holding a recovery mode, lists of units and actions, and a description.
 */
using System.Collections.Generic;

namespace Talletix.Data;

public sealed record PipelineExecutionPlanRecoveryModel(
    string Mode,
    IReadOnlyList<string> Units,
    IReadOnlyList<string> Actions,
    string Description);
