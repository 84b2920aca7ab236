/*
 * Defines the string tokens and the read contract for extractor certification health: where
 * evidence came from, how it was run, what each certification ended as, and the health state
 * rolled up from it. The constants are compile-time consts, so their values are copied into every
 * assembly that uses them, and a change needs those assemblies rebuilt. The service reads
 * current-workspace health, with options that may be left null, and queries run history and result
 * history, each through its own query and result type.
 */
namespace Talletix.Data
{
    public static class ExtractorCertificationOrigins
    {
        public const string Extractor = "extractor";
        public const string Pipeline = "pipeline";
    }

    public static class ExtractorCertificationExecutionFamilies
    {
        public const string Browser = "browser";
        public const string Api = "api";
    }

    public static class ExtractorCertificationLimits
    {
        public const int AbsoluteMaxItems = 5000;
    }

    /// <summary>
    /// Same three names as ExtractorCertificationResultRecordKinds below; the enum pins Result,
    /// Latest and All to 0, 1 and 2, while the string class holds their lowercase string form.
    /// </summary>
    public enum ExtractorCertificationResultRecordKind
    {
        Result = 0,
        Latest = 1,
        All = 2
    }

    public static class ExtractorCertificationResultRecordKinds
    {
        public const string Result = "result";
        public const string Latest = "latest";
        public const string All = "all";
    }

    public static class ExtractorCertificationStoreCollections
    {
        public const string Runs = "extractor-certification-runs";
        public const string Results = "extractor-certification-results";
        public const string Latest = "extractor-certification-latest";
    }

    /// <summary>
    /// Thirteen snake_case outcome tokens. Inconclusive and NotCertifiable carry the same strings
    /// as the health states below, so a bare string alone does not say which of the two sets it
    /// came from.
    /// </summary>
    public static class ExtractorCertificationStatuses
    {
        public const string Qualified = "qualified";
        public const string QualifiedEmpty = "qualified_empty";
        public const string SourceDataBad = "source_data_bad";
        public const string SiteChanged = "site_changed";
        public const string Blocked = "blocked";
        public const string NavigationFailed = "navigation_failed";
        public const string ScriptBug = "script_bug";
        public const string Timeout = "timeout";
        public const string Cancelled = "cancelled";
        public const string Inconclusive = "inconclusive";
        public const string NotObserved = "not_observed";
        public const string NotExtracted = "not_extracted";
        public const string NotCertifiable = "not_certifiable";
    }

    public static class ExtractorCertificationHealthStates
    {
        public const string NeverCertified = "never_certified";
        public const string Healthy = "healthy";
        public const string Stale = "stale";
        public const string Broken = "broken";
        public const string Inconclusive = "inconclusive";
        public const string NotCertifiable = "not_certifiable";
        public const string Deprecated = "deprecated";
        public const string Unknown = "unknown";
    }

    public static class ExtractorCertificationSourceKinds
    {
        public const string StandaloneCertification = "standaloneCertification";
        public const string PipelineExecution = "pipelineExecution";
    }

    /// <summary>
    /// The two reason strings pair with the source kinds above and read as one rule: standalone
    /// certification updates the extractor's latest record, while pipeline execution evidence is
    /// kept out of it.
    /// </summary>
    public static class ExtractorCertificationLatestRollupReasons
    {
        public const string StandaloneCertification = "standalone_certification_updates_extractor_latest";
        public const string PipelineExecutionExcluded = "pipeline_execution_evidence_excluded_from_standalone_extractor_latest";
    }

    public interface IExtractorCertificationHealthService
    {
        ExtractorCertificationHealthReadResult ReadCurrentWorkspace(ExtractorCertificationHealthReadOptions options = null);
        ExtractorCertificationRunHistoryQueryResult QueryRuns(ExtractorCertificationRunHistoryQuery query);
        ExtractorCertificationResultHistoryQueryResult QueryResults(ExtractorCertificationResultHistoryQuery query);
    }
}
