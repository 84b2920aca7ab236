namespace Talletix.Scripting.Contracts;

/// <summary>
/// Request objects of the synchronous MongoDB script API (Janet). Documents travel as JSON text;
/// the database is the one the connection string names.
/// </summary>
public class MongodbConnectionRequest
{
    public string? ConnectionName { get; init; }
    public string? HostOrConnectionString { get; init; }
}

public class MongodbCollectionRequest : MongodbConnectionRequest
{
    public string CollectionName { get; init; } = "";
}

public sealed class MongodbQueryRequest : MongodbCollectionRequest
{
    public string? FilterJson { get; init; }
    public string? SortJson { get; init; }
    public string? ProjectJson { get; init; }
    public int? Skip { get; init; }
    public int? Limit { get; init; }
    /// <summary>
    /// FindOne only: a miss throws instead of returning null.
    /// </summary>
    public bool ThrowWhenNotFound { get; init; }
}

public sealed class MongodbDocumentWriteRequest : MongodbCollectionRequest
{
    public string DocumentJson { get; init; } = "{}";
}

public sealed class MongodbArrayWriteRequest : MongodbCollectionRequest
{
    public string DocumentsJson { get; init; } = "[]";
}

public sealed class MongodbUpdateRequest : MongodbCollectionRequest
{
    public string FilterJson { get; init; } = "{}";
    public string UpdateJson { get; init; } = "{}";
    public bool Upsert { get; init; }
    /// <summary>
    /// UpdateMany with an empty filter runs only when this is set.
    /// </summary>
    public bool AllowUpdateAll { get; init; }
}

public sealed class MongodbReplaceRequest : MongodbCollectionRequest
{
    public string FilterJson { get; init; } = "{}";
    public string ReplacementJson { get; init; } = "{}";
    public bool Upsert { get; init; }
}

public sealed class MongodbDeleteRequest : MongodbCollectionRequest
{
    public string FilterJson { get; init; } = "{}";
    /// <summary>
    /// DeleteMany with an empty filter runs only when this is set.
    /// </summary>
    public bool AllowAll { get; init; }
}

public sealed class MongodbCountRequest : MongodbCollectionRequest
{
    public string? FilterJson { get; init; }
}

public sealed class MongodbAggregateRequest : MongodbCollectionRequest
{
    public string Pipeline { get; init; } = "[]";
}

public sealed class MongodbCreateIndexRequest : MongodbCollectionRequest
{
    public string KeysJson { get; init; } = "{}";
    public string? IndexName { get; init; }
    public bool Unique { get; init; }
    public int? ExpireAfterSeconds { get; init; }
}

public sealed class MongodbDropCollectionRequest : MongodbCollectionRequest
{
    /// <summary>
    /// The drop runs only when this is set.
    /// </summary>
    public bool AllowDrop { get; init; }
}

public sealed class MongodbDistinctRequest : MongodbCollectionRequest
{
    public string Field { get; init; } = "";
    public string? FilterJson { get; init; }
}

public sealed class MongodbBulkWriteRequest : MongodbCollectionRequest
{
    public string RequestsJson { get; init; } = "[]";
}
