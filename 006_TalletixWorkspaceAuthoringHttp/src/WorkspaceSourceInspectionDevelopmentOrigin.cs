/*
 * Pairs a tenant identifier and workspace identifier with an origin string.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Talletix.Workspace.Authoring.Http;

public sealed record WorkspaceSourceInspectionDevelopmentOrigin(string TenantId, string WorkspaceId, string Origin);
