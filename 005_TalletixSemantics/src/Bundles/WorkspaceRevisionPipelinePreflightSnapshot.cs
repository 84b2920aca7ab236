using System.Text.Json;

namespace Talletix.Semantics.Bundles;

/// <summary>The pinned preflight report of one pipeline document, as the revision publishes it.</summary>
public sealed record WorkspaceRevisionPipelinePreflightSnapshot(string PipelineId, JsonElement Report);
