namespace Talletix.Semantics.Execution;

/// <summary>Identity of the document extractor and its source closure for a discovery route.</summary>
public sealed record EnterpriseDiscoveryDocumentRoute(string ExtractorId, string SourceClosureSha256)
{
    /// <summary>
    /// Keeps the extractor and source closure digest out of logs and string formatting.
    /// </summary>
    public override string ToString() => "Discovery document route (identity omitted)";
}

/// <summary>Versioned discovery handoff route with its chain bindings and capture routes.</summary>
public sealed record EnterpriseDiscoveryHandoffRoute(
    int SchemaVersion,
    EnterpriseDiscoveryHandoffJob Job,
    string RevisionRootSha256,
    string StagePlanSha256,
    string StageArtifactSha256,
    string SealSha256,
    string ConsumerId,
    string EvaluationPolicySha256,
    string DestinationId,
    string UrlField,
    string CaptureProfile,
    IReadOnlyList<EnterpriseDiscoveryCaptureRoute> CaptureRoutes,
    EnterpriseDiscoveryDocumentRoute Document)
{
    /// <summary>
    /// Replaces the record's generated text form, which would print every digest, identifier and
    /// capture route. Equality is still generated, and it compares CaptureRoutes by list reference,
    /// so two routes with equal capture routes in different list instances are not equal.
    /// </summary>
    public override string ToString() => "Discovery handoff route (bindings omitted)";
}

/// <summary>One discovered record bound to its payload, target domain and plan.</summary>
public sealed record EnterpriseDiscoveryRoutedRecord(long Ordinal, string PayloadSha256, string TargetDomain, string PlanSha256)
{
    /// <summary>
    /// Keeps the payload digest, target domain and plan digest out of any text form.
    /// </summary>
    public override string ToString() => "Discovery routed record (bindings omitted)";
}
