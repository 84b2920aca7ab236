using System.Net;
using System.Net.Http;

namespace Talletix.Workspace.Authoring.Http;

/// <summary>What to inspect: Mode is "browser" for a rendered page or "http" for a plain fetch.</summary>
public sealed record WorkspaceSourceInspectionRequest(string Mode);

/// <summary>One source page chosen for inspection within one workspace.</summary>
public sealed record WorkspaceSourceInspectionSelection(WorkspaceAuthoringScope Scope, WorkspaceSourceInspectionRequest Request, string Url)
{
    public void Validate(WorkspaceAuthoringScope scope, WorkspaceSourceInspectionRequest request)
    {
        scope.Validate();
        if (Scope != scope || Request != request || request.Mode is not ("browser" or "http") || !WorkspaceSourceEvidenceText.TryUrl(Url, out _))
            throw new WorkspaceSourceInspectionException("source-selection", "Choose one absolute web address for this workspace.");
    }
}

/// <summary>
/// Source inspection settings; a development origin lets one workspace inspect that plain-HTTP
/// origin (e.g. a local test site), every other source must use HTTPS.
/// </summary>
public sealed record WorkspaceSourceInspectionOptions(IReadOnlyList<WorkspaceSourceInspectionDevelopmentOrigin> DevelopmentOrigins)
{
    public void Validate()
    {
        if (DevelopmentOrigins is null || DevelopmentOrigins.Count > 16 || DevelopmentOrigins.Any(origin => origin is null ||
                !WorkspaceSourceEvidenceText.TryUrl(origin.Origin, out var uri) || uri.AbsoluteUri != uri.GetLeftPart(UriPartial.Authority) + "/"))
            throw new ArgumentException("Source inspection development origins must be bare absolute origins.");
        foreach (var origin in DevelopmentOrigins) new WorkspaceAuthoringScope(origin.TenantId, origin.WorkspaceId).Validate();
    }

    public bool AllowsPlainHttp(WorkspaceAuthoringScope scope, Uri target) => DevelopmentOrigins.Any(origin =>
        origin.TenantId == scope.TenantId && origin.WorkspaceId == scope.WorkspaceId &&
        new Uri(origin.Origin).GetLeftPart(UriPartial.Authority) == target.GetLeftPart(UriPartial.Authority));
}

/// <summary>A source inspection failure shown to the author; Code is stable ("source-origin", ...).</summary>
public sealed class WorkspaceSourceInspectionException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

public static class WorkspaceSourceEvidenceText
{
    /// <summary>An absolute http(s) address of at most 2048 characters without credentials or fragment.</summary>
    public static bool TryUrl(string? url, out Uri target)
    {
        target = null!;
        if (url is null || url.Length > 2048 || !Uri.TryCreate(url, UriKind.Absolute, out var parsed) ||
            parsed.Scheme is not ("http" or "https") || parsed.UserInfo.Length != 0 || parsed.Fragment.Length != 0)
            return false;
        target = parsed;
        return true;
    }
}

public static class WorkspaceSourceEvidenceHttpFetcher
{
    /// <summary>
    /// A client that follows no redirects and sends no cookies; plain HTTP only for a development
    /// origin of the selection's workspace.
    /// </summary>
    public static HttpClient CreateClient(WorkspaceSourceInspectionSelection selection, WorkspaceSourceInspectionOptions options)
    {
        if (!WorkspaceSourceEvidenceText.TryUrl(selection.Url, out var target) ||
            target.Scheme == Uri.UriSchemeHttp && !options.AllowsPlainHttp(selection.Scope, target))
            throw new WorkspaceSourceInspectionException("source-origin", "Inspect HTTPS sources, or a configured development origin.");
        return new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            AutomaticDecompression = DecompressionMethods.None,
            ConnectTimeout = TimeSpan.FromSeconds(10)
        }) { Timeout = TimeSpan.FromSeconds(30) };
    }
}
