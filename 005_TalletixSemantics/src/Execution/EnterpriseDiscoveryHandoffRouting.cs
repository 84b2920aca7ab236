/*
 * Defines a discovery handoff route and the rules for it. The code validates the route's fields
 * and capture policy, writes it as canonical JSON under a size cap, and reads back only bytes that
 * equal their own rewrite. It hashes those bytes into an identity and a review confirmation.
 * Matches compares a route with a preparation's work binding and stage record, and Project uses
 * the route's URL field and capture routes to turn one accepted record into a routing digest. A
 * second class checks JSON HTTP requests: the URL against a domain list, then the method, body,
 * timeout and a filtered header set.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Talletix.Semantics.Pipelines;
using Talletix.Semantics.WorkspaceAuthoring;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.Execution;

/// <summary>Builds, stores and matches the exact discovery-to-extraction trust route.</summary>
public static class EnterpriseDiscoveryHandoffRouting
{
    /// <summary>Maximum canonical route bytes.</summary>
    public const int MaximumRouteBytes = 128 * 1024;
    /// <summary>Anonymous public HTTP capture profile.</summary>
    public const string HttpProfile = "http-document-capture-v1";
    /// <summary>Headed explicit trusted browser capture profile.</summary>
    public const string BrowserProfile = "headed-document-capture-v1";
    /// <summary>
    /// Web defaults map camelCase names. Unmapped members are disallowed, so any extra property
    /// fails deserialization in TryRead. MaxDepth of 16 is the same depth that TryRead passes to
    /// TryReadObject.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 16 };

    /// <summary>Validates a route.</summary>
    /// <remarks>Throws when route is null.</remarks>
    public static void Validate(EnterpriseDiscoveryHandoffRoute route)
    {
        // A null route throws the contract exception rather than a null dereference. Only schema
        // version 1 is accepted.
        if (route is null || route.SchemaVersion != 1 || route.Job is null) throw Invalid();
        // The capture policy is checked before the job, so a bad URL field or domain list fails
        // here first.
        ValidateCapturePolicy(route.UrlField, route.CaptureProfile, route.CaptureRoutes);
        route.Job.Validate();
        // Consumer and destination ids go through the private string check below, which caps them
        // at 256 and bans '*' and whitespace.
        Identity(route.ConsumerId); Identity(route.DestinationId);
        foreach (string digest in new[] { route.RevisionRootSha256, route.StagePlanSha256,
            route.StageArtifactSha256, route.SealSha256, route.EvaluationPolicySha256 })
            WorkspaceRevisionHash.RequireSha256(digest);
        // Document is optional. When it is present, its ids are checked too. Matches later
        // requires a document exactly when the stage has one document target.
        if (route.Document is not null)
        { Identity(route.Document.ExtractorId); WorkspaceRevisionHash.RequireSha256(route.Document.SourceClosureSha256); }
    }

    /// <summary>Validates a public-capture policy before it becomes executable.</summary>
    public static void ValidateCapturePolicy(
        string urlField,
        string profile,
        IReadOnlyList<EnterpriseDiscoveryCaptureRoute> routes)
    {
        // Allows 1 to 256 capture routes and one of the two profile constants. The URL field must
        // be 1 to 128 characters, start with an ASCII letter and then use only letters, digits or
        // '_'. For example, "source_url" passes, while "2url" and "url-x" fail.
        if (routes is null || routes.Count is < 1 or > 256 || profile is not (HttpProfile or BrowserProfile)
            || urlField is not { Length: > 0 and <= 128 } || !char.IsAsciiLetter(urlField[0])
            || urlField.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '_')) throw Invalid();
        // Target domains must already be in strictly ascending ordinal order with no repeats. For
        // example, ["a.example","b.example"] passes, but the reversed list or a repeated entry
        // throws. Null items project to null targets and are rejected in the loop.
        string[] targets = routes.Select(item => item?.TargetDomain).ToArray();
        if (!targets.SequenceEqual(targets.Order(StringComparer.Ordinal))
            || targets.Distinct(StringComparer.Ordinal).Count() != targets.Length) throw Invalid();
        foreach (var route in routes)
        {
            // Each allowed list holds 1 to 256 normalized domains in strictly ascending order and
            // must include its own target. Under the browser profile, a count of 1 plus that
            // containment means the list is exactly [target].
            if (route is null || !Domain(route.TargetDomain) || route.AllowedDomains is null
                || route.AllowedDomains.Count is < 1 or > 256
                || !route.AllowedDomains.SequenceEqual(route.AllowedDomains.Order(StringComparer.Ordinal))
                || route.AllowedDomains.Distinct(StringComparer.Ordinal).Count() != route.AllowedDomains.Count
                || route.AllowedDomains.Any(domain => !Domain(domain))
                || !route.AllowedDomains.Contains(route.TargetDomain, StringComparer.Ordinal)
                || (profile == BrowserProfile && route.AllowedDomains.Count != 1)) throw Invalid();
            // Each route's public query rules are validated by their own contract.
            EnterpriseDiscoveryPublicQuery.Validate(route.PublicQueryRules);
        }
    }

    /// <summary>Canonically writes a route.</summary>
    /// <returns>A byte array.</returns>
    /// <remarks>Throws when route is null.</remarks>
    public static byte[] Write(EnterpriseDiscoveryHandoffRoute route)
    {
        // Validation runs first, so an inconsistent route never produces bytes. Identity,
        // Confirmation and HeaderStorageBytes throw through here.
        Validate(route);
        // Canonical bytes make equal routes serialize identically, which is what lets Identity
        // hash them.
        byte[] bytes = EnterpriseDocumentJson.CanonicalBytes(JsonSerializer.SerializeToElement(route, Json));
        // The size cap is applied to the canonical form, the same form TryRead compares against.
        if (bytes.Length > MaximumRouteBytes) throw Invalid();
        return bytes;
    }

    /// <summary>Attempts to read.</summary>
    /// <returns>true if the operation succeeded; otherwise false.</returns>
    public static bool TryRead(ReadOnlyMemory<byte> bytes, out EnterpriseDiscoveryHandoffRoute? route)
    {
        // Every false return leaves route null.
        route = null;
        try
        {
            // Structural limits, including MaximumRouteBytes and depth 16, are enforced on the raw
            // JSON before any deserialization.
            if (!EnterpriseDocumentJson.TryReadObject(bytes, MaximumRouteBytes, 16,
                32 * 1024, 8 * 1024, 256, 256, out JsonElement element)) return false;
            EnterpriseDiscoveryHandoffRoute? value = JsonSerializer.Deserialize<EnterpriseDiscoveryHandoffRoute>(element, Json);
            // Round-trip check: Write revalidates and re-canonicalizes the value. Input that
            // differs by whitespace, key order or number form is rejected, and exceptions from
            // Write are caught below and turned into false.
            if (value is null || !bytes.Span.SequenceEqual(Write(value))) return false;
            route = value;
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or JsonException
            or InvalidOperationException or WorkspaceRevisionContractException) { return false; }
    }

    /// <summary>Computes the shared discovery-to-extraction trust-route identity.</summary>
    /// <remarks>Throws when route is null.</remarks>
    public static string Identity(EnterpriseDiscoveryHandoffRoute route) => WorkspaceRevisionHash.Sha256(Write(route));

    /// <summary>Computes the source-free review confirmation for the route.</summary>
    /// <remarks>Throws when route is null.</remarks>
    public static string Confirmation(EnterpriseDiscoveryHandoffRoute route) =>
        WorkspaceRevisionWorkInputDigest.Compute("discovery-handoff-route-review-v1",
            Identity(route), route.SealSha256);

    /// <summary>Checks a route against current durable preparation.</summary>
    /// <returns>true if the operation succeeded; otherwise false.</returns>
    /// <remarks>Throws when route is null.</remarks>
    public static bool Matches(
        EnterpriseDiscoveryHandoffRoute route,
        EnterpriseDiscoveryHandoffPreparation preparation)
    {
        // An inconsistent route throws here, while a valid route that disagrees with the
        // preparation returns false.
        Validate(route);
        EnterpriseDiscoveryWorkBinding work = preparation.Work;
        WorkspaceDiscoveryRevisionStageRecord stage = preparation.Stage;
        // The stage must carry a bound pipeline. The pipeline identity and work input digest are
        // recomputed from the preparation rather than taken from it, and every job, hash and
        // destination field must be equal.
        if (!EnterpriseDiscoveryWorkContract.MatchesStage(work, stage) || stage.Stage.Pipeline is not
            { } bound || route.Job.Revision != work.Revision || route.Job.CampaignId != work.CampaignId
            || route.Job.WorkUnitId != work.WorkUnitId
            || route.Job.WorkInputSha256 != EnterpriseDiscoveryWorkContract.ComputeWorkInputSha256(work)
            || route.Job.PipelineSha256 != DiscoveryPipelineProjector.Identity(bound.Plan)
            || route.RevisionRootSha256 != work.RevisionRootSha256
            || route.StagePlanSha256 != stage.Stage.PlanSha256
            || route.StageArtifactSha256 != stage.Entry.Sha256
            || route.DestinationId != bound.Plan.DestinationId) return false;

        // The number of document targets decides the case: zero, exactly one, or more than one.
        var documents = stage.Stage.Definition.DocumentTargets;
        // With no document targets, a route matches only if it carries no document.
        if (documents.Count == 0) return route.Document is null;
        // More than one target never matches, and neither does one target against a route without
        // a document.
        if (documents.Count != 1 || route.Document is null) return false;
        WorkspaceDiscoveryDocumentTarget target = documents[0];
        // Every allowed domain of every capture route must appear in the target's catalog domains.
        // For example, allowing ["a.example","cdn.a.example"] needs both names in the catalog.
        return target.ExtractorId == route.Document.ExtractorId
            && target.SourceClosureSha256 == route.Document.SourceClosureSha256
            && route.CaptureRoutes.SelectMany(item => item.AllowedDomains)
                .All(domain => target.Definition.CatalogEntry.TargetDomains.Contains(domain, StringComparer.Ordinal));
    }

    /// <summary>Projects one reopened discovery record into its non-secret routing identity.</summary>
    /// <remarks>Throws when route is null or payload is not the exact accepted record.</remarks>
    public static EnterpriseDiscoveryRoutedRecord Project(
        EnterpriseDiscoveryHandoffRoute route,
        long ordinal,
        ReadOnlyMemory<byte> payload)
    {
        // Computing the identity first also validates the route, through Write.
        string consumer = Identity(route);
        // The ordinal must be 0 or greater. The payload must read as a record and already be in
        // canonical form, and it must hold the route's URL field as a JSON string.
        if (ordinal < 0 || !EnterpriseDiscoveryResultContract.TryReadRecord(payload, out JsonElement root)
            || !payload.Span.SequenceEqual(EnterpriseDocumentJson.CanonicalBytes(root))
            || !root.TryGetProperty(route.UrlField, out JsonElement value)
            || value.ValueKind != JsonValueKind.String)
            throw Invalid();
        // The URL text must pass the public query routing check against the capture routes, or the
        // call throws.
        if (!EnterpriseDiscoveryPublicQuery.TryRoutingUrl(value.GetString(), route.CaptureRoutes, out Uri? url))
            throw Invalid();
        // Single throws InvalidOperationException when no capture route has the URL's IDN host as
        // its target. Because validation keeps targets distinct, at most one route can match.
        string target = route.CaptureRoutes.Single(item => item.TargetDomain == url!.IdnHost).TargetDomain;
        // The payload is hashed as given. The check above guarantees it equals its canonical
        // bytes.
        string digest = WorkspaceRevisionHash.Sha256(payload.Span);
        // Binds consumer identity, ordinal, payload digest and target into one digest. The ordinal
        // is written in invariant culture, so 42 is always "42".
        string routingInput = WorkspaceRevisionWorkInputDigest.Compute(
            "discovery-routed-record-v1", consumer, ordinal.ToString(CultureInfo.InvariantCulture), digest, target);
        // The result carries the digest and target domain but not the URL text.
        return new(ordinal, digest, target, routingInput);
    }

    /// <summary>Returns the durable header storage represented by one route.</summary>
    /// <remarks>Throws when route is null.</remarks>
    public static long HeaderStorageBytes(EnterpriseDiscoveryHandoffRoute route) =>
        EnterpriseDiscoveryHandoffLimits.RecordStorageBytes(route.Job, Write(route).Length) + 8192;

    /// <summary>Returns the durable route-record storage for one job.</summary>
    public static long RecordStorageBytes(EnterpriseDiscoveryHandoffJob job) =>
        EnterpriseDiscoveryHandoffLimits.RecordStorageBytes(job, 1024);

    /// <summary>
    /// A domain is accepted only if it is already in its normalized form. A value that
    /// normalization would change is rejected.
    /// </summary>
    private static bool Domain(string value) =>
        CampaignTargetDomain.TryNormalize(value, out string? normal) && value == normal;

    private static void Identity(string value)
    {
        WorkspaceRevisionText.RequireIdentity(value, 256);
        // Adds to the shared identity rule a ban on '*' and on any whitespace character.
        if (value.Contains('*') || value.Any(char.IsWhiteSpace)) throw Invalid();
    }

    /// <summary>
    /// Every failure maps to this one error code and message, so callers cannot tell which check
    /// failed.
    /// </summary>
    private static WorkspaceRevisionContractException Invalid() =>
        new("discovery-handoff-route-invalid", "The exact discovery handoff route is inconsistent.", null);
}

/// <summary>A source-free route preparation status.</summary>
public sealed record EnterpriseDiscoveryHandoffRoutePreparation(
    string Status, string RouteSha256)
{
    /// <inheritdoc />
    public override string ToString() => "Discovery route preparation (identity omitted)";
}

/// <summary>A matched job and its immutable route identity.</summary>
public sealed record EnterpriseDiscoveryHandoffRouteJob(
    EnterpriseDiscoveryHandoffJob Job, string RouteSha256)
{
    /// <inheritdoc />
    public override string ToString() => "Discovery route job (identity omitted)";
}

/// <summary>One exact checked HTTP request.</summary>
/// <param name="Url">Absolute HTTP(S) URL.</param>
/// <param name="Method">Uppercase safe method.</param>
/// <param name="Headers">A read-only sorted header collection.</param>
/// <param name="Body">Nullable POST body.</param>
/// <param name="TimeoutMilliseconds">Bounded request timeout.</param>
public sealed record EnterpriseDiscoveryHttpRequest(
    string Url,
    string Method,
    IReadOnlyDictionary<string, string> Headers,
    string? Body,
    int TimeoutMilliseconds)
{
    /// <inheritdoc />
    public override string ToString() => "Discovery HTTP request (content omitted)";
}

/// <summary>Pure headed-HTTP request contracts.</summary>
public static class EnterpriseDiscoveryHttpContract
{
    /// <summary>Maximum request capability bytes.</summary>
    public const int MaximumRequestBytes = 256 * 1024;
    /// <summary>Maximum UTF-8 body bytes.</summary>
    public const int MaximumBodyBytes = 192 * 1024;
    /// <summary>Maximum custom headers.</summary>
    public const int MaximumHeaderCount = 32;
    /// <summary>Maximum UTF-8 bytes in one header value.</summary>
    public const int MaximumHeaderValueBytes = 4096;
    /// <summary>Maximum explicit timeout.</summary>
    public const int MaximumTimeoutMilliseconds = 60_000;

    /// <summary>Validates one lease-only JSON request.</summary>
    /// <returns>true if accepted.</returns>
    public static bool TryRead(ReadOnlyMemory<byte> bytes,
        IReadOnlyList<string> domains, out EnterpriseDiscoveryHttpRequest? request)
    {
        // Every false return leaves request null.
        request = null;
        // Only the six listed top-level names are allowed. "url" is required, must be a string and
        // must pass TryUrl.
        if (!EnterpriseDocumentJson.TryReadObject(bytes, MaximumRequestBytes, 8, 1024,
            MaximumBodyBytes, 64, MaximumHeaderCount, out JsonElement root)
            || root.EnumerateObject().Any(property => property.Name is not
                ("url" or "method" or "headers" or "body" or "timeout" or "contentType"))
            || !root.TryGetProperty("url", out JsonElement urlValue)
            || urlValue.ValueKind != JsonValueKind.String
            || !TryUrl(urlValue.GetString(), domains, out Uri? uri)) return false;
        // An absent method defaults to GET.
        string method = "GET";
        if (root.TryGetProperty("method", out JsonElement methodValue))
        {
            if (methodValue.ValueKind != JsonValueKind.String) return false;
            // The method is uppercased, so "post" becomes "POST". A method that is not a string is
            // rejected.
            method = methodValue.GetString()!.ToUpperInvariant();
        }
        // Any method other than GET, HEAD or POST is rejected.
        if (method is not ("GET" or "HEAD" or "POST")) return false;
        string? body = null;
        // An absent body and a JSON null body are treated the same. A real body is allowed only
        // with POST and only as a string.
        if (root.TryGetProperty("body", out JsonElement bodyValue) && bodyValue.ValueKind != JsonValueKind.Null)
        {
            if (method != "POST" || bodyValue.ValueKind != JsonValueKind.String) return false;
            body = bodyValue.GetString()!;
            // The cap counts UTF-8 bytes, not characters, so multi-byte text reaches it sooner.
            if (Encoding.UTF8.GetByteCount(body) > MaximumBodyBytes) return false;
        }
        // The default timeout is 30000 ms. A present timeout must be an Int32 from 1 to 60000, so
        // 0, 60001 and 1.5 all return false.
        int timeout = 30_000;
        if (root.TryGetProperty("timeout", out JsonElement timeoutValue) && (timeoutValue.ValueKind != JsonValueKind.Number
            || !timeoutValue.TryGetInt32(out timeout) || timeout is < 1 or > MaximumTimeoutMilliseconds)) return false;
        // Header names compare case-insensitively, so "Accept" next to "accept" makes TryAdd fail
        // and rejects the request.
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (root.TryGetProperty("headers", out JsonElement headerValue))
        {
            // "headers" must be an object with at most MaximumHeaderCount properties.
            if (headerValue.ValueKind != JsonValueKind.Object
                || headerValue.GetPropertyCount() > MaximumHeaderCount) return false;
            foreach (JsonProperty header in headerValue.EnumerateObject())
                if (!Header(header.Name, header.Value, out string? text) || !headers.TryAdd(header.Name, text!))
                    return false;
        }
        // contentType goes through the same header check as the others. It is rejected if a
        // content-type header, in any letter case, is already present.
        if (root.TryGetProperty("contentType", out JsonElement contentValue)
            && (!Header("Content-Type", contentValue, out string? contentType)
                || !headers.TryAdd("Content-Type", contentType!))) return false;
        // Stores the original URL string, not the parsed Uri's rendering.
        request = new(urlValue.GetString()!, method, headers, body, timeout);
        return true;
    }

    /// <summary>Returns whether an exact HTTP(S) URL is domain-bound and capability-free.</summary>
    public static bool TryUrl(string? value, IReadOnlyList<string> domains, out Uri? uri)
    {
        uri = null;
        // Each query parameter name, the part before '=', is unescaped and tested by
        // LooksSecretBearing. One flagged name rejects the whole URL.
        if (!TryParseUrl(value, domains, out Uri? parsed)
            || parsed!.Query.TrimStart('?').Split('&', StringSplitOptions.None)
                .Any(part => EnterpriseWorkInput.LooksSecretBearing(Uri.UnescapeDataString(part.Split('=', StringSplitOptions.None)[0]))))
            return false;
        uri = parsed;
        return true;
    }

    internal static bool TryParseUrl(string? value, IReadOnlyList<string> domains, out Uri? uri)
    {
        uri = null;
        if (value is not { Length: > 0 and <= 8192 } || value.Any(char.IsControl)
            || !Uri.TryCreate(value, UriKind.Absolute, out Uri? parsed)
            || parsed.Scheme is not ("http" or "https") || parsed.UserInfo.Length != 0
            || parsed.Fragment.Length != 0 || !domains.Contains(parsed.IdnHost, StringComparer.Ordinal)) return false;
        uri = parsed;
        return true;
    }

    private static bool Header(string name, JsonElement value, out string? text)
    {
        text = null;
        // Header names are 1 to 128 ASCII letters, digits or '-'. The value must be a JSON string.
        if (name is not { Length: >= 1 and <= 128 } || name.Any(character =>
            !char.IsAsciiLetterOrDigit(character) && character != '-') ||
            value.ValueKind != JsonValueKind.String) return false;
        string lower = name.ToLowerInvariant();
        // Rejects connection-level, cookie, authorization and length headers, any "sec-" name, and
        // names that LooksSecretBearing flags.
        if (lower is "host" or "cookie" or "expect" or "cookie2" or "upgrade" or "trailer"
            or "authorization" or "proxy-authorization" or "proxy-connection" or "connection" or "transfer-encoding"
            or "content-length" or "te" || lower.StartsWith("sec-", StringComparison.Ordinal)
            || EnterpriseWorkInput.LooksSecretBearing(name)) return false;
        text = value.GetString()!;
        // The value must be non-empty, at most 4096 characters and 4096 UTF-8 bytes, and free of
        // control characters such as CR and LF.
        return text.Length is > 0 and <= MaximumHeaderValueBytes && Encoding.UTF8.GetByteCount(text) <= MaximumHeaderValueBytes
            && !text.Any(char.IsControl);
    }
}
