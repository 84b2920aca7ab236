/*
 * Holds string tokens for monitoring: the basis an observation had, a target's due state, and a
 * finding's review state.
 */
namespace Talletix.Data
{
    public static class MonitoringObservationBases
    {
        public const string None = "none";
        public const string Monitoring = "monitoring";
        public const string Certification = "certification";
    }

    public static class MonitoringDueStates
    {
        public const string Due = "due";
        public const string Deferred = "deferred";
        public const string Backoff = "backoff";
        public const string Disabled = "disabled";
        public const string Retired = "retired";
        public const string Invalid = "invalid";
    }

    /// <summary>
    /// Open, Acknowledged and Dismissed are the only finding states declared, so any other state
    /// string falls outside this set.
    /// </summary>
    public static class MonitoringFindingStates
    {
        public const string Open = "open";
        public const string Acknowledged = "acknowledged";
        public const string Dismissed = "dismissed";
    }
}
