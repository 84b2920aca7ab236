/*
 * Builds, checks, serializes and reads back a plan for capturing one record from a discovery
 * transfer page that a receipt has accepted. Create matches the page against its receipt and picks
 * the record by ordinal. It then sends the plan through Write and deserializes the result, so any
 * plan it returns has already passed Validate. Validate recomputes the transfer and receipt
 * hashes, the ordinal window and the record's projection, and checks the requested URL. Write and
 * TryRead work on canonical JSON bytes, and Identity hashes those same bytes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talletix.Semantics.Execution;

public sealed record EnterpriseDiscoveryCaptureInput(
    EnterpriseDiscoveryHandoffRoute Route,
    string TransferSha256,
    string GrantSha256,
    string InputPageSha256,
    string InputReceiptSha256,
    string FirstOrdinal,
    string NextOrdinal,
    string RecordCount,
    EnterpriseDiscoveryTransferRecord Record)
{
    /// <summary>
    /// Replaces the default record ToString so that formatting an input never prints its hashes,
    /// ordinals or record.
    /// </summary>
    public override string ToString()
        => "Discovery capture input (source omitted)";
}

public sealed record EnterpriseDiscoveryCapturePlan(
    int SchemaVersion,
    EnterpriseDiscoveryCaptureInput Input,
    int MaximumResponseBytes,
    int TimeoutMilliseconds,
    int MaximumRedirects)
{
    public override string ToString()
        => "Discovery capture plan (source omitted)";
}

public static class EnterpriseDiscoveryCaptureContract
{
    public const int MaximumPlanBytes = 262_144;
    public const int MaximumBodyBytes = 4_194_304;
    public const int MaximumTimeoutMilliseconds = 60_000;
    public const int MaximumRedirectCount = 5;
    /// <summary>
    /// Uses web naming with case-sensitive property names, rejects unknown members and allows
    /// nesting depth 24, so extra or miscased properties make deserialization fail.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 24
    };

    public static EnterpriseDiscoveryCapturePlan Create(
        EnterpriseDiscoveryTransferPage page,
        EnterpriseDiscoveryTransferReceipt receipt,
        string ordinal,
        int maximumResponseBytes = MaximumBodyBytes,
        int timeoutMilliseconds = 30_000,
        int maximumRedirects = MaximumRedirectCount)
    {
        // The page must hash to its own PageSha256. The receipt must be accepted or replayed, must
        // match the page's transfer hash, page hash and ordinals, and must carry the receipt hash
        // recomputed from them. OwnershipComplete must be true exactly when NextOrdinal equals
        // RecordCount as strings.
        if (page is null || receipt is null ||
            page.PageSha256 != EnterpriseDiscoveryTransferContract.PageIdentity(page) ||
            receipt.Status is not ("accepted" or "replayed") ||
            receipt.TransferSha256 != page.TransferSha256 ||
            receipt.PageSha256 != page.PageSha256 ||
            receipt.FirstOrdinal != page.FirstOrdinal ||
            receipt.NextOrdinal != page.NextOrdinal ||
            receipt.ReceiptSha256 !=
                EnterpriseDiscoveryTransferContract.ReceiptIdentity(
                    page.TransferSha256,
                    page.PageSha256) ||
            receipt.OwnershipComplete !=
                (page.NextOrdinal == page.RecordCount))
            throw Invalid();

        // The index is the ordinal's distance from the page's first ordinal: a first position of
        // 40 and an ordinal at 43 give index 3, the fourth record.
        long index = EnterpriseDiscoveryTransferContract.Position(ordinal) -
            EnterpriseDiscoveryTransferContract.Position(page.FirstOrdinal);
        if (index < 0 || index >= page.Records.Count)
            throw Invalid();
        // An invalid base64 route makes Convert throw FormatException rather than reach the check
        // below.
        if (!EnterpriseDiscoveryHandoffRouting.TryRead(
            Convert.FromBase64String(page.RouteBase64),
            out var route))
            throw Invalid();
        // Write validates the new plan and canonicalizes it. Deserializing those bytes returns a
        // fresh plan built only from accepted output; any failed check surfaces as an exception
        // here.
        return JsonSerializer.Deserialize<EnterpriseDiscoveryCapturePlan>(
            Write(new EnterpriseDiscoveryCapturePlan(
                1,
                new EnterpriseDiscoveryCaptureInput(
                    route,
                    page.TransferSha256,
                    page.GrantSha256,
                    page.PageSha256,
                    receipt.ReceiptSha256,
                    page.FirstOrdinal,
                    page.NextOrdinal,
                    page.RecordCount,
                    page.Records[checked((int)index)]),
                maximumResponseBytes,
                timeoutMilliseconds,
                maximumRedirects)),
            Json)!;
    }

    public static void Validate(EnterpriseDiscoveryCapturePlan plan)
    {
        // Allowed ranges are 1 to 4,194,304 response bytes, 1 to 60,000 milliseconds and 0 to 5
        // redirects. Create's defaults fall inside all three.
        if (plan is null || plan.SchemaVersion != 1 ||
            plan.Input?.Route is null || plan.Input.Record is null ||
            plan.MaximumResponseBytes < 1 ||
            plan.MaximumResponseBytes > MaximumBodyBytes ||
            plan.TimeoutMilliseconds < 1 ||
            plan.TimeoutMilliseconds > MaximumTimeoutMilliseconds ||
            plan.MaximumRedirects < 0 ||
            plan.MaximumRedirects > MaximumRedirectCount)
            throw Invalid();
        var input = plan.Input;
        EnterpriseDiscoveryHandoffRouting.Validate(input.Route);
        // All four hashes must be well-formed SHA-256 text before they are compared below.
        foreach (string hash in new[] { input.TransferSha256,
            input.GrantSha256, input.InputPageSha256,
            input.InputReceiptSha256 })
            Talletix.Semantics.WorkspaceRevisions.WorkspaceRevisionHash.RequireSha256(
                hash);
        // The transfer hash must be recomputable from the route and the grant, and the receipt
        // hash from the transfer and page hashes, so none of them can be swapped independently.
        if (input.TransferSha256 != EnterpriseDiscoveryTransferContract.Identity(
                input.Route,
                input.GrantSha256) ||
            input.InputReceiptSha256 !=
                EnterpriseDiscoveryTransferContract.ReceiptIdentity(
                    input.TransferSha256,
                    input.InputPageSha256))
            throw Invalid();
        long first = EnterpriseDiscoveryTransferContract.Position(
            input.FirstOrdinal);
        long next = EnterpriseDiscoveryTransferContract.Position(
            input.NextOrdinal);
        long count = EnterpriseDiscoveryTransferContract.Position(
            input.RecordCount);
        long ordinal = EnterpriseDiscoveryTransferContract.Position(
            input.Record.Ordinal);
        // The page covers 1 to 128 ordinals, ends at or before the record count, and must contain
        // the record: first 0, next 128 and count 200 accept ordinals 0 through 127.
        if (next <= first || next - first > 128 ||
            next > count || ordinal < first || ordinal >= next)
            throw Invalid();
        // The decoded payload is projected again through the route at this ordinal. The result
        // must reproduce the payload hash, plan hash and target domain that the record claims.
        byte[] payload = Payload(input.Record);
        var record = EnterpriseDiscoveryHandoffRouting.Project(
            input.Route,
            ordinal,
            payload);
        if (record.PayloadSha256 != input.Record.PayloadSha256 ||
            record.PlanSha256 != input.Record.PlanSha256 ||
            record.TargetDomain != input.Record.TargetDomain)
            throw Invalid();

        // The URL stored in the payload must itself pass the URL rules, so every valid plan names
        // an acceptable request.
        string requested = RequestedUrlUnchecked(input);
        if (!TryUrlUnchecked(input, requested, out _))
            throw Invalid();
    }

    /// <summary>
    /// Runs full validation on every call before reading the URL.
    /// </summary>
    public static string RequestedUrl(EnterpriseDiscoveryCapturePlan plan)
    {
        Validate(plan);
        return RequestedUrlUnchecked(plan.Input);
    }

    public static bool TryUrl(
        EnterpriseDiscoveryCapturePlan plan,
        string value,
        out Uri uri)
    {
        Validate(plan);
        return TryUrlUnchecked(plan.Input, value, out uri);
    }

    static bool TryUrlUnchecked(
        EnterpriseDiscoveryCaptureInput input,
        string value,
        out Uri uri)
    {
        uri = null!;
        // Single throws InvalidOperationException unless exactly one capture route has the
        // record's target domain.
        var route = input.Route.CaptureRoutes.Single(
            row => row.TargetDomain == input.Record.TargetDomain);
        // Rejects empty values and values over 2048 characters, whitespace, control characters,
        // fragments, relative URLs, non-HTTPS schemes, explicit non-default ports and user info.
        // The IDN host must also appear in the route's allowed domains under ordinal comparison.
        if (value is not { Length: > 0 and <= 2048 } ||
            value.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)) ||
            value.Contains('#') ||
            !Uri.TryCreate(value, UriKind.Absolute, out var typed) ||
            typed.Scheme != Uri.UriSchemeHttps ||
            !typed.IsDefaultPort || typed.UserInfo.Length != 0 ||
            !route.AllowedDomains.Contains(
                typed.IdnHost,
                StringComparer.Ordinal))
            return false;
        // The target domain itself goes through the public-query routing check for this route.
        // Other allowed domains go through the HTTP contract check against the allowed list.
        return typed.IdnHost == route.TargetDomain
            ? EnterpriseDiscoveryPublicQuery.TryRoutingUrl(
                value,
                new EnterpriseDiscoveryAiContract.Query<
                    EnterpriseDiscoveryCaptureRoute>(route),
                out uri)
            : EnterpriseDiscoveryHttpContract.TryUrl(
                value,
                route.AllowedDomains,
                out uri);
    }

    public static byte[] Write(EnterpriseDiscoveryCapturePlan plan)
    {
        Validate(plan);
        // Output larger than 262,144 bytes throws after canonicalization.
        var bytes = EnterpriseDocumentJson.CanonicalBytes(
            JsonSerializer.SerializeToElement(plan, Json));
        if (bytes.Length > MaximumPlanBytes)
            throw Invalid();
        return bytes;
    }

    /// <summary>
    /// Because the bytes are canonical, plans that serialize equally always share one identity.
    /// </summary>
    public static string Identity(EnterpriseDiscoveryCapturePlan plan)
        => Talletix.Semantics.WorkspaceRevisions.WorkspaceRevisionHash.Sha256(
            Write(plan));

    public static bool TryRead(
        ReadOnlyMemory<byte> bytes,
        out EnterpriseDiscoveryCapturePlan plan)
    {
        plan = null!;
        // Only the exception types listed below become false; any other exception propagates.
        try
        {
            // Parses with the plan byte cap and depth 24 as the first limits; the remaining limits
            // are passed by position.
            if (!EnterpriseDocumentJson.TryReadObject(
                    bytes,
                    MaximumPlanBytes,
                    24,
                    32_768,
                    MaximumPlanBytes,
                    256,
                    256,
                    out var root))
                return false;
            var decoded = JsonSerializer.Deserialize<EnterpriseDiscoveryCapturePlan>(
                root,
                Json);
            // The input must equal Write's output for the decoded plan byte for byte. This rejects
            // other spacing or key order, and a plan that fails validation throws inside Write and
            // is caught.
            if (decoded is null ||
                !bytes.Span.SequenceEqual(Write(decoded)))
                return false;
            plan = decoded;
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or
            JsonException or InvalidOperationException or FormatException or
            Talletix.Semantics.WorkspaceRevisions.WorkspaceRevisionContractException)
        {
            return false;
        }
    }

    static byte[] Payload(EnterpriseDiscoveryTransferRecord row)
    {
        // The length cap applies before decoding, so oversized text is never decoded.
        if (row.PayloadBase64 is null ||
            row.PayloadBase64.Length > 87_384)
            throw Invalid();
        byte[] bytes = Convert.FromBase64String(row.PayloadBase64);
        // Re-encoding must reproduce the text exactly, which accepts only the standard base64 form
        // of those bytes.
        if (Convert.ToBase64String(bytes) != row.PayloadBase64)
            throw Invalid();
        return bytes;
    }

    static string RequestedUrlUnchecked(
        EnterpriseDiscoveryCaptureInput input)
    {
        // The payload must be a JSON object whose property named by the route's UrlField holds the
        // URL string.
        using var document = JsonDocument.Parse(Payload(input.Record));
        return document.RootElement
            .GetProperty(input.Route.UrlField)
            .GetString()!;
    }

    /// <summary>
    /// Every failed check raises the same message, so callers cannot tell which check failed.
    /// </summary>
    static ArgumentException Invalid()
        => new("The exact retained discovery capture plan is invalid.");
}
