namespace Talletix.Data;

/// <summary>
/// A pipeline execution request that cannot be carried out; Kind tells callers how to report it
/// and DataObject carries the structured details for the response.
/// </summary>
public sealed class PipelineExecutionException : Exception
{
    public PipelineExecutionException(PipelineExecutionErrorKind kind, string message, object? dataObject = null)
        : base(message)
    {
        Kind = kind;
        DataObject = dataObject;
    }

    public PipelineExecutionErrorKind Kind { get; }
    public object? DataObject { get; }
}
