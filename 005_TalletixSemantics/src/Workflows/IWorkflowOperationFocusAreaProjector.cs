namespace Talletix.Semantics.Workflows;

/// <summary>
/// Derives operation-level overview cards from faceted decoded catalog metadata. A grouping becomes
/// one card only when its non-blank normalized label exactly equals a declared manifest workflow. The
/// label may be a declared <see cref="WorkflowMapPipeline"/> group or, when no such group matches (but a
/// privileged design-wide proof may also confirm a declared <see cref="WorkflowMapModuleGroup"/> with
/// exact authored module/script-basename equality), a workflow it resolves. Aggregate cards never infer
/// that a split manifest group forms a larger system.
/// Ledger workflows, operations, metadata groups, descriptions, and actions do not admit equal group
/// labels. Aggregate references and activations are deterministic set unions. Each phase is a complete
/// subgraph, so separate stage workflows with one equal group name remain separate phases of that one
/// focus area. Distinct phases may share an ID; an identical phase, artifact, and stage tuple is one
/// canonical stage identity even when declared pattern facets differ. Actions use their exact operation
/// IDs only. Other IDs are tenant-local aliases and never bridge operations. Phases are validated, then
/// projected in a stable canonical order: first by explicit phase key when every phase has a distinct
/// non-blank unique
/// <see cref="WorkflowOperationPhaseProjection.PhaseKey"/> and its own carried
/// <see cref="WorkflowOperationPhaseProjection.CurrentAttemptKey"/> (where blank means "no current
/// attempt"), by workflow/operation/stage identity, browser-neutral title/detail, pattern tokens, and
/// stage vocabulary, then by input order only as a final, documented tie-breaker for genuinely identical
/// phases.
/// </summary>
public interface IWorkflowOperationFocusAreaProjector
{
    /// <summary>
    /// Phase order is canonical and stable, and input order decides only between identical phases.
    /// </summary>
    WorkflowOperationFocusAreaPlanProjection Project(WorkflowOperationFocusAreaProjectionInput input);
}
