/*
 * Immutable record tying a stage id to a list of fields and a description.
 */
using System.Collections.Generic;

namespace Talletix.Data;

public sealed record PipelineExecutionPlanProvenanceRequirement(
    string StageId,
    IReadOnlyList<string> Fields,
    string Description);
