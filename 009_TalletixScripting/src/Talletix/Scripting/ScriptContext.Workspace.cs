/*
 * Adds workflow ledger and extractor services to the script context, settable only during
 * initialization.
 */
using Talletix.Data;

namespace Talletix.Scripting;

public sealed partial class ScriptContext
{
    public IWorkflowLedgerRepository? WorkflowLedger { get; init; }
    public IExtractorDescriptorService? Extractors { get; init; }
    public IExtractorCertificationHealthService? ExtractorHealth { get; init; }
}
