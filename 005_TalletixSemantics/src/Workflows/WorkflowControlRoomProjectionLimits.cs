/*
 * Count and length ceilings for the workflow control-room projection: up to 100 operations, queues
 * and workers, with identifier, title and detail lengths of 128, 240 and 600.
 */
namespace Talletix.Semantics.Workflows;

public static class WorkflowControlRoomProjectionLimits
{
    public const int MaximumOperations = 100;
    public const int MaximumQueues = 100;
    public const int MaximumWorkers = 100;
    public const int MaximumAttentionGroupsPerOperation = 100;
    public const int MaximumStageStateCounts = 200;
    public const int MaximumQueueCounts = 25;
    public const int MaximumHints = 25;
    public const int MaximumIdentifierLength = 128;
    public const int MaximumTitleLength = 240;
    public const int MaximumDetailLength = 600;
}
