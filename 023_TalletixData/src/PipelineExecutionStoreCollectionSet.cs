namespace Talletix.Data;

/// <summary>
/// Describes the LiteDB collection set used for one pipeline execution report destination.
/// </summary>
public sealed record PipelineExecutionStoreCollectionSet(
    string Runs,
    string Results,
    string Latest,
    string Destination);
