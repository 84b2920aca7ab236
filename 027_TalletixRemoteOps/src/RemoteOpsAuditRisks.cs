/*
 * Defines three lowercase risk-level strings: low, medium and high.
 */
namespace Talletix.RemoteOps;

internal static class RemoteOpsAuditRisks
{
    public const string Low = "low";
    public const string Medium = "medium";
    public const string High = "high";
}
