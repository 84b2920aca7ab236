/*
 * Supplies per-workflow transition schemas and the validator that item creation and transitions
 * are checked against; the status tokens label schema and transition states.
 */
namespace Talletix.Data;

public static class WorkflowTransitionSchemaStatus
{
    public const string Unknown = "unknown";
    public const string NoWorkflowSelected = "no_workflow_selected";
    public const string NoSchema = "no_schema";
    public const string InvalidSchema = "invalid_schema";
    public const string ActiveSchema = "active_schema";
    public const string Observed = "observed";
    public const string Allowed = "allowed";
    public const string Unexpected = "unexpected";
    public const string SchemaOnly = "schema_only";
}

public interface IWorkflowLedgerSchemaProvider
{
    /// <summary>
    /// The two Try lookups together line up with the NoSchema, InvalidSchema and ActiveSchema
    /// statuses above.
    /// </summary>
    bool TryGetSchema(string workflowName, out WorkflowLedgerSchemaDefinition schema);

    bool TryGetInvalidSchemaError(string workflowName, out string error);
}

public interface IWorkflowLedgerTransitionValidator
{
    void ValidateCreation(string workflowName, string itemKey, string stage, string state);

    void ValidateTransition(
        WorkflowItem current,
        string toStage,
        string toState,
        string operation);
}
