/*
 * Immutable record describing a plan mapper: its mode, total, supported and unsupported rule
 * counts, and required fields.
 */
using System.Collections.Generic;

namespace Talletix.Data;

public sealed record PipelineExecutionPlanMapper(
    string MapperId,
    string Mode,
    int RuleCount,
    int SupportedRuleCount,
    int UnsupportedRuleCount,
    IReadOnlyList<string> RequiredFields);
