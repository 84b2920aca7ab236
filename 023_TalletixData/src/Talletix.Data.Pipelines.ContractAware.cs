/*
 * Two immutable result records carry preflight findings: one for a single pipeline stage and one
 * for the link between two stages. Neither record contains logic. Each constructor stores its
 * arguments in init-only properties, and each Deconstruct hands them back in the same order.
 * Because both are records, `with` expressions copy them, and equality compares every property.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Talletix.Data;


/// <summary>
/// Holds one stage's preflight outcome: its identity, status flags, optional contract summaries,
/// its requirement lists and its diagnostics.
/// </summary>
public sealed record PipelinePreflightStageReport
{
    /// <summary>
    /// Every argument is stored as passed, with no validation and no copying. The list properties
    /// therefore keep the caller's instances, and a null passed for a non-nullable parameter is
    /// stored as null.
    /// </summary>
    public PipelinePreflightStageReport(string StageId, string Kind, string Label, string? ExtractorId, string? DestinationId, string Status, bool ContractBacked, bool PipelineReady, DestinationContractSummary? Destination, PipelineValidationGateSummary? ValidationGate, PipelineMapperSummary? Mapper, ExtractorContractEndpointSummary? InputEndpoint, ExtractorContractEndpointSummary? OutputEndpoint, PipelineExpectedMutation? ExpectedMutation, IReadOnlyList<PipelineRequirement> RequiredCapabilities, IReadOnlyList<PipelineRequirement> RequiredPolicyCategories, IReadOnlyList<PipelineSecretRequirement> RequiredSecrets, IReadOnlyList<PipelineDiagnostic> Diagnostics)
    {
        this.StageId = StageId;
        this.Kind = Kind;
        this.Label = Label;
        this.ExtractorId = ExtractorId;
        this.DestinationId = DestinationId;
        this.Status = Status;
        this.ContractBacked = ContractBacked;
        this.PipelineReady = PipelineReady;
        this.Destination = Destination;
        this.ValidationGate = ValidationGate;
        this.Mapper = Mapper;
        this.InputEndpoint = InputEndpoint;
        this.OutputEndpoint = OutputEndpoint;
        this.ExpectedMutation = ExpectedMutation;
        this.RequiredCapabilities = RequiredCapabilities;
        this.RequiredPolicyCategories = RequiredPolicyCategories;
        this.RequiredSecrets = RequiredSecrets;
        this.Diagnostics = Diagnostics;
    }

    public string StageId { get; init; }
    /// <summary>
    /// Kind and Status are free strings, so this record accepts any value and leaves meaning to the
    /// code that reads it.
    /// </summary>
    public string Kind { get; init; }
    public string Label { get; init; }
    public string? ExtractorId { get; init; }
    public string? DestinationId { get; init; }
    public string Status { get; init; }
    /// <summary>
    /// ContractBacked and PipelineReady are set independently by the caller. Nothing here derives
    /// one from the other or from Diagnostics.
    /// </summary>
    public bool ContractBacked { get; init; }
    public bool PipelineReady { get; init; }
    /// <summary>
    /// Each of these summaries may be null. A reader must check them before use, even when
    /// ContractBacked is true.
    /// </summary>
    public DestinationContractSummary? Destination { get; init; }
    public PipelineValidationGateSummary? ValidationGate { get; init; }
    public PipelineMapperSummary? Mapper { get; init; }
    public ExtractorContractEndpointSummary? InputEndpoint { get; init; }
    public ExtractorContractEndpointSummary? OutputEndpoint { get; init; }
    public PipelineExpectedMutation? ExpectedMutation { get; init; }
    /// <summary>
    /// Record equality compares these lists by reference, not by contents. Two reports with
    /// equal-looking lists in different instances are therefore unequal.
    /// </summary>
    public IReadOnlyList<PipelineRequirement> RequiredCapabilities { get; init; }
    public IReadOnlyList<PipelineRequirement> RequiredPolicyCategories { get; init; }
    public IReadOnlyList<PipelineSecretRequirement> RequiredSecrets { get; init; }
    public IReadOnlyList<PipelineDiagnostic> Diagnostics { get; init; }

    /// <summary>
    /// The out parameters follow the constructor order, so `var (id, kind, label, ...) = report`
    /// lines up with construction. Adding a property means updating the constructor, the property
    /// list and this method together.
    /// </summary>
    public void Deconstruct(out string StageId, out string Kind, out string Label, out string? ExtractorId, out string? DestinationId, out string Status, out bool ContractBacked, out bool PipelineReady, out DestinationContractSummary? Destination, out PipelineValidationGateSummary? ValidationGate, out PipelineMapperSummary? Mapper, out ExtractorContractEndpointSummary? InputEndpoint, out ExtractorContractEndpointSummary? OutputEndpoint, out PipelineExpectedMutation? ExpectedMutation, out IReadOnlyList<PipelineRequirement> RequiredCapabilities, out IReadOnlyList<PipelineRequirement> RequiredPolicyCategories, out IReadOnlyList<PipelineSecretRequirement> RequiredSecrets, out IReadOnlyList<PipelineDiagnostic> Diagnostics)
    {
        StageId = this.StageId;
        Kind = this.Kind;
        Label = this.Label;
        ExtractorId = this.ExtractorId;
        DestinationId = this.DestinationId;
        Status = this.Status;
        ContractBacked = this.ContractBacked;
        PipelineReady = this.PipelineReady;
        Destination = this.Destination;
        ValidationGate = this.ValidationGate;
        Mapper = this.Mapper;
        InputEndpoint = this.InputEndpoint;
        OutputEndpoint = this.OutputEndpoint;
        ExpectedMutation = this.ExpectedMutation;
        RequiredCapabilities = this.RequiredCapabilities;
        RequiredPolicyCategories = this.RequiredPolicyCategories;
        RequiredSecrets = this.RequiredSecrets;
        Diagnostics = this.Diagnostics;
    }
}

/// <summary>
/// Holds the preflight result for one directed link, going from the stage named by SourceStageId to
/// the stage named by TargetStageId.
/// </summary>
public sealed record PipelinePreflightEdgeReport
{
    /// <summary>
    /// Arguments are stored unchanged. Nothing checks that the two stage ids differ or that they
    /// match any stage report.
    /// </summary>
    public PipelinePreflightEdgeReport(string SourceStageId, string TargetStageId, string Compatibility, string Confidence, bool Compatible, bool Checked, IReadOnlyList<string> Reasons, ExtractorContractEndpointSummary? SourceEndpoint, ExtractorContractEndpointSummary? TargetEndpoint, IReadOnlyList<PipelineDiagnostic> Diagnostics)
    {
        this.SourceStageId = SourceStageId;
        this.TargetStageId = TargetStageId;
        this.Compatibility = Compatibility;
        this.Confidence = Confidence;
        this.Compatible = Compatible;
        this.Checked = Checked;
        this.Reasons = Reasons;
        this.SourceEndpoint = SourceEndpoint;
        this.TargetEndpoint = TargetEndpoint;
        this.Diagnostics = Diagnostics;
    }

    public string SourceStageId { get; init; }
    public string TargetStageId { get; init; }
    /// <summary>
    /// Compatibility and Confidence are plain strings with no constraint applied here.
    /// </summary>
    public string Compatibility { get; init; }
    public string Confidence { get; init; }
    /// <summary>
    /// Compatible and Checked are independent flags. The constructor accepts Compatible true with
    /// Checked false, so readers should consult both.
    /// </summary>
    public bool Compatible { get; init; }
    public bool Checked { get; init; }
    /// <summary>
    /// Reasons and Diagnostics keep the caller's list instances. As with the stage record, equality
    /// compares them by reference.
    /// </summary>
    public IReadOnlyList<string> Reasons { get; init; }
    /// <summary>
    /// Either endpoint may be null, for example when a stage exposes no contract endpoint.
    /// </summary>
    public ExtractorContractEndpointSummary? SourceEndpoint { get; init; }
    public ExtractorContractEndpointSummary? TargetEndpoint { get; init; }
    public IReadOnlyList<PipelineDiagnostic> Diagnostics { get; init; }

    /// <summary>
    /// The out order matches the constructor, so positional deconstruction mirrors construction.
    /// </summary>
    public void Deconstruct(out string SourceStageId, out string TargetStageId, out string Compatibility, out string Confidence, out bool Compatible, out bool Checked, out IReadOnlyList<string> Reasons, out ExtractorContractEndpointSummary? SourceEndpoint, out ExtractorContractEndpointSummary? TargetEndpoint, out IReadOnlyList<PipelineDiagnostic> Diagnostics)
    {
        SourceStageId = this.SourceStageId;
        TargetStageId = this.TargetStageId;
        Compatibility = this.Compatibility;
        Confidence = this.Confidence;
        Compatible = this.Compatible;
        Checked = this.Checked;
        Reasons = this.Reasons;
        SourceEndpoint = this.SourceEndpoint;
        TargetEndpoint = this.TargetEndpoint;
        Diagnostics = this.Diagnostics;
    }
}
