/*
 * Serves read-only text to MCP clients as resources at fixed URIs: three scripting API documents
 * built by generator classes, and three JSON schemas read from files next to the application. Each
 * public static method is picked up through its attributes, and its returned string becomes the
 * resource content with the declared MIME type. The methods share no state and need no call order;
 * each read repeats the generation or file read.
 */
using System;
using System.ComponentModel;
using System.IO;
using Talletix.Scripting;
using ModelContextProtocol.Server;

namespace Talletix.Mcp.Resources;

/// <summary>
/// Resources exposing API documentation and schemas to MCP clients.
/// </summary>
[McpServerResourceType]
public class ApiResources
{
    /// <summary>
    /// The template has no placeholders, so this resource has exactly one URI and the method takes
    /// no arguments.
    /// </summary>
    [McpServerResource(
        UriTemplate = "btbrowser://api/scripting-api",
        Name = "Scripting API Definitions",
        MimeType = "text/plain")]
    [Description("Complete g.* API TypeScript definitions for writing automation scripts")]
    public static string ScriptingApi()
    {
        return TypeScriptGenerator.GenerateWithFullDocs();
    }

    [McpServerResource(
        UriTemplate = "btbrowser://api/scripting-api-lua",
        Name = "Lua Scripting API Guide",
        MimeType = "text/plain")]
    [Description("LLM-friendly g.* API guide for writing Lua automation scripts")]
    public static string ScriptingApiLua()
    {
        return ApiGuideGenerator.GenerateLuaGuide();
    }

    /// <summary>
    /// Same shape as the Lua resource; only the URI and the generator call differ.
    /// </summary>
    [McpServerResource(
        UriTemplate = "btbrowser://api/scripting-api-janet",
        Name = "Janet Scripting API Guide",
        MimeType = "text/plain")]
    [Description("LLM-friendly g.* API guide for writing Janet automation scripts")]
    public static string ScriptingApiJanet()
    {
        return ApiGuideGenerator.GenerateJanetGuide();
    }

    [McpServerResource(
        UriTemplate = "btbrowser://schema/events",
        Name = "Events Schema",
        MimeType = "application/json")]
    [Description("JSON schema for workspace events.json configuration")]
    public static string EventsSchema()
    {
        // Resolving from AppContext.BaseDirectory rather than the working directory means the
        // schema must be deployed under Scripting in the build output. If it is absent,
        // File.ReadAllText throws and no content is returned.
        var schemaPath = Path.Combine(AppContext.BaseDirectory, "Scripting", "events.schema.json");
        return File.ReadAllText(schemaPath);
    }

    [McpServerResource(
        UriTemplate = "btbrowser://schema/queue-view",
        Name = "Queue View Schema",
        MimeType = "application/json")]
    [Description("JSON schema for queue view configuration files")]
    public static string QueueViewSchema()
    {
        var schemaPath = Path.Combine(AppContext.BaseDirectory, "Scripting", "queue-view.schema.json");
        return File.ReadAllText(schemaPath);
    }

    /// <summary>
    /// Follows the same file-backed pattern as the events and queue view schemas.
    /// </summary>
    [McpServerResource(
        UriTemplate = "btbrowser://schema/queues",
        Name = "Queues Schema",
        MimeType = "application/json")]
    [Description("JSON schema for workspace queues.json worker pool definitions")]
    public static string QueuesSchema()
    {
        var schemaPath = Path.Combine(AppContext.BaseDirectory, "Scripting", "queues.schema.json");
        return File.ReadAllText(schemaPath);
    }
}
