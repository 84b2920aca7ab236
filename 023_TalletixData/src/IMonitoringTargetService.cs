/*
 * Declares target kinds, an explicitly numbered diagnostic severity, and a target read whose query
 * may be omitted and then is null.
 */
namespace Talletix.Data
{
    public static class MonitoringTargetKinds
    {
        public const string Extractor = "extractor";
        public const string Source = "source";
    }

    public enum MonitoringTargetDiagnosticSeverity
    {
        Info = 0,
        Warning = 1,
        Error = 2
    }

    public interface IMonitoringTargetService
    {
        MonitoringTargetReadResult ReadCurrentWorkspace(MonitoringTargetQuery query = null);
    }
}
