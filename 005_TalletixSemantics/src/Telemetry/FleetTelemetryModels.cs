/*
 * Schema version, batch and paging bounds for fleet telemetry, and the event-type names for node
 * execution capacity, in-use, available and state observations.
 */
namespace Talletix.Semantics.Telemetry;

public static class FleetTelemetryLimits
{
    public const int SchemaVersion = 1;
    public const int MaximumBatchEvents = 500;
    public const int DefaultTake = 100;
    public const int MaximumTake = 500;
    public const int MaximumIdLength = 256;
}

public static class NodeExecutionTelemetryEventTypes
{
    public const string Capacity = "node.execution.capacity";
    public const string InUse = "node.execution.in-use";
    public const string Available = "node.execution.available";
    public const string State = "node.execution.state";
}
