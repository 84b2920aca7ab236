namespace Talletix.Semantics.WorkspaceRevisions;

/// <summary>The public trust file a node or tool is given: a schema name and the trusted root-signing keys.</summary>
public sealed record WorkspaceRevisionTrustDocument(string Schema, IReadOnlyList<WorkspaceRevisionTrustKey> Keys)
{
    /// <summary>Problems keyed by member name; empty when the document can configure a trust store.</summary>
    public IReadOnlyDictionary<string, string[]> Validate()
    {
        Dictionary<string, string[]> problems = new(StringComparer.Ordinal);
        if (Schema != WorkspaceRevisionTrustContract.SchemaDiscriminator) problems[nameof(Schema)] = ["Schema is not supported."];
        if (Keys is null || Keys.Count is 0 or > WorkspaceRevisionTrustContract.MaximumKeys || Keys.Any(key => key is null || key.Validate().Count > 0)
            || Keys.Select(key => key.KeyId.Trim()).Distinct(StringComparer.Ordinal).Count() != Keys.Count)
            problems[nameof(Keys)] = [$"Between 1 and {WorkspaceRevisionTrustContract.MaximumKeys} valid keys with unique ids are required."];
        return problems;
    }
}
