namespace Talletix.Scripting;

/// <summary>Turns a saved PostgreSQL connection's name into its connection string from the secret store.</summary>
public static class PostgresConnectionResolver
{
    public static string ResolveConnectionString(ScriptContext ctx, string connectionName) =>
        (ctx.Secrets ?? throw new InvalidOperationException("g.postgres requires the secret store for its connections."))
            .GetPostgresConnectionString(connectionName)
        ?? throw new InvalidOperationException($"No PostgreSQL connection named '{connectionName}' is saved.");
}

/// <summary>Turns a saved MongoDB connection's name into its connection string from the secret store.</summary>
public static class MongodbConnectionResolver
{
    public static string ResolveConnectionString(ScriptContext ctx, string connectionName) =>
        (ctx.Secrets ?? throw new InvalidOperationException("g.mongodb requires the secret store for its connections."))
            .GetMongoConnectionString(connectionName)
        ?? throw new InvalidOperationException($"No MongoDB connection named '{connectionName}' is saved.");
}

/// <summary>What scripts started through MCP may reach.</summary>
public static class McpScriptAccessPolicy
{
    /// <summary>MCP-origin scripts reach MongoDB only when the app setting McpAllowMongodb is true.</summary>
    public static bool IsMongodbAllowed(ScriptContext ctx) =>
        ctx.Origin != ScriptTaskOrigin.Mcp || ctx.AppSettings?.Get("McpAllowMongodb", false) == true;
}
