namespace Talletix.Semantics.Execution;

/// <summary>What a signed revision says about one extractor: whether it may run, how, and on which target domains.</summary>
public sealed record ExtractorRevisionExecutionFacts(
    string ExtractorId,
    bool Enabled,
    bool Certifiable,
    bool ImplementationAvailable,
    string ExecutionFamily,
    IReadOnlyList<string> TargetDomains,
    bool HasLinkedCertification);

/// <summary>The leased work to qualify, and the revision's facts about its extractor (null when the revision lacks it).</summary>
public sealed record ExtractorRevisionWorkQualificationInput(
    string ExtractorId,
    string ExecutionFamily,
    string? TargetDomain,
    IReadOnlyList<string> RequiredCapabilities,
    bool HasOutputBinding,
    ExtractorRevisionExecutionFacts? Facts);

public sealed record ExtractorRevisionWorkQualification(bool Accepted, string? FailureCode);

/// <summary>Decides whether leased work may run against the extractor a revision describes; the first failing rule names the refusal.</summary>
public static class ExtractorRevisionWorkQualificationProjector
{
    public static ExtractorRevisionWorkQualification Project(ExtractorRevisionWorkQualificationInput input)
    {
        var capabilities = input.RequiredCapabilities?.ToHashSet(StringComparer.Ordinal) ?? [];
        var facts = input.Facts;
        string? failure =
            !EnterpriseExtractorCertificationCapabilities.TryResolveMode(capabilities, out _) ? ExtractorRevisionWorkQualificationFailureCodes.WorkCapabilityContractMissing
            : facts is null ? ExtractorRevisionWorkQualificationFailureCodes.ExtractorNotFound
            : !string.Equals(facts.ExtractorId, input.ExtractorId, StringComparison.Ordinal) || !facts.Enabled ? ExtractorRevisionWorkQualificationFailureCodes.ExtractorRevisionInvalid
            : !facts.Certifiable ? ExtractorRevisionWorkQualificationFailureCodes.ExtractorNotCertifiable
            : !facts.ImplementationAvailable ? ExtractorRevisionWorkQualificationFailureCodes.ImplementationUnavailable
            : !string.Equals(facts.ExecutionFamily, input.ExecutionFamily, StringComparison.Ordinal) ? ExtractorRevisionWorkQualificationFailureCodes.ExecutionFamilyMismatch
            // An extractor declaring no domains runs nowhere; the leased domain must be one of them.
            : !CampaignTargetDomain.TryNormalize(input.TargetDomain, out string? domain) || !facts.TargetDomains.Contains(domain, StringComparer.Ordinal)
                ? ExtractorRevisionWorkQualificationFailureCodes.TargetDomainMismatch
            : facts.HasLinkedCertification != capabilities.Contains("linked-certification-v1") ? ExtractorRevisionWorkQualificationFailureCodes.LinkedCapabilityMismatch
            : facts.HasLinkedCertification && input.HasOutputBinding ? ExtractorRevisionWorkQualificationFailureCodes.LinkedDataProductNotEnabled
            : null;
        return new(failure is null, failure);
    }
}
