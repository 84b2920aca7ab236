/*
 * Imports a reviewed document fixture into an Enterprise workspace with three POSTs in a fixed
 * order: an admission preview, an admission that carries the preview's confirmation hash, and then
 * fixture registration. Each server reply is compared with values derived locally from the
 * submission and fixture, and any mismatch raises the unavailable exception instead of returning.
 * PostAsync adds a fresh bearer credential to each attempt, gives each attempt 30 seconds, retries
 * rate-limited replies a bounded number of times and caps reply bodies at 16 KiB.
 */
namespace Talletix.Workspace.Authoring.Http;

using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Talletix.Semantics.Execution;
using Talletix.Semantics.WorkspaceAuthoring;

public sealed class EnterpriseWorkspaceDocumentFixtureClient
{
    /// <summary>
    /// Web defaults give camelCase names, while case-sensitive matching and a depth of 16 limit the
    /// shapes a reply may take.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web)
        {
            MaxDepth = 16,
            PropertyNameCaseInsensitive = false
        };
    private readonly HttpClient _http;
    private readonly Uri _baseUri;
    private readonly IWorkspaceOperatorCredentialProvider _credentials;

    public EnterpriseWorkspaceDocumentFixtureClient(
        HttpClient http,
        Uri baseUri,
        IWorkspaceOperatorCredentialProvider credentials)
    {
        if (!baseUri.IsAbsoluteUri || baseUri.UserInfo.Length != 0 || baseUri.Query.Length != 0 ||
            baseUri.Fragment.Length != 0 || (baseUri.Scheme != Uri.UriSchemeHttps && (baseUri.Scheme !=
            Uri.UriSchemeHttp || !IPAddress.TryParse(baseUri.Host, out var address) || !IPAddress.IsLoopback(address))))
            throw new ArgumentException("The Enterprise endpoint requires HTTPS outside literal loopback development.");
        _http = http;
        _baseUri = new(baseUri.AbsoluteUri.TrimEnd('/') + "/");
        _credentials = credentials;
    }

    public async ValueTask<WorkspaceDocumentFixtureSummary> ImportAsync(
        WorkspaceAuthoringScope scope, EnterpriseDocumentInputSubmission submission,
        WorkspaceDocumentFixture fixture, CancellationToken token = default)
    {
        scope.Validate();
        fixture.Validate();
        var input = submission?.CreateInput();
        // A null submission, an input that does not match the fixture, or a tenant or workspace id
        // that differs from the scope fails here before any request is sent.
        if (input is null || !fixture.MatchesInput(input) || input.Preview.Selection.TenantId != scope.TenantId ||
            input.Preview.Selection.WorkspaceId != scope.WorkspaceId)
            throw new WorkspaceAuthoringConflictException(
                "The reviewed fixture does not match the exact input and workspace scope.");

        var root = $"api/enterprise/tenants/{Uri.EscapeDataString(scope.TenantId)}/workspaces/" +
            $"{Uri.EscapeDataString(scope.WorkspaceId)}/";
        var preview = await PostAsync<EnterpriseDocumentCapturePreview>(
            root + "document-inputs/admission-preview", submission, token);
        // The server's preview must equal the preview the submission produced locally, or no
        // admission is attempted.
        if (preview != input.Preview) throw Unavailable();
        var admission = await PostAsync<EnterpriseDocumentCaptureOutcome>(
            root + "document-inputs/admit",
            new EnterpriseDocumentInputAdmission(
                submission, preview.ConfirmationHash, "fixture_" + fixture.ComputeId()), token);
        // The receipt must be accepted, name the previewed input and extractor, have a capture
        // time, and be retained for at least seven days after capture.
        if (!admission.Accepted || admission.Receipt.Input != preview.Input ||
            admission.Receipt.DetailExtractorId != preview.DetailExtractorId ||
            admission.Receipt.CapturedAt == default || admission.Receipt.RetainUntil <
            admission.Receipt.CapturedAt.AddDays(7)) throw Unavailable();
        var result = await PostAsync<WorkspaceDocumentFixtureSummary>(
            root + "authoring/source/document-fixtures", fixture, token);
        result.Validate();
        // The server may supply only RegisteredAt, and every other part of the summary must match
        // one rebuilt locally from the fixture.
        if (result != WorkspaceDocumentFixtureSummary.Create(fixture, result.RegisteredAt)) throw Unavailable();
        return result;
    }

    private async Task<T> PostAsync<T>(string route, object body, CancellationToken token)
    {
        // The body is serialized once, so every retry resends the same bytes.
        var wire = JsonSerializer.SerializeToUtf8Bytes(body, JsonOptions);
        var elapsed = TimeSpan.Zero;
        try
        {
            for (var attempt = 0;; attempt++)
            {
                // A credential is fetched on every attempt and rejected if it is empty, longer
                // than 32,768 characters or contains whitespace.
                var credential = await _credentials.GetAccessTokenAsync(token);
                if (string.IsNullOrEmpty(credential) || credential.Length > 32_768 ||
                    credential.Any(char.IsWhiteSpace)) throw Unavailable();
                TimeSpan wait;
                using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    linked.CancelAfter(TimeSpan.FromSeconds(30));
                    using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUri, route));
                    request.Headers.Authorization = new("Bearer", credential);
                    request.Content = new ByteArrayContent(wire);
                    request.Content.Headers.ContentType = new("application/json");
                    using var response = await _http.SendAsync(
                        request, HttpCompletionOption.ResponseHeadersRead, linked.Token);
                    // A reply tied to a different request URI than the one sent, for example after
                    // a redirect, is rejected.
                    if (response.RequestMessage?.RequestUri != request.RequestUri) throw Unavailable();
                    if (response.StatusCode == HttpStatusCode.TooManyRequests)
                    {
                        var retry = response.Headers.RetryAfter;
                        // A Retry-After delta is used first. A date gives the time remaining until
                        // then, and a past date gives a negative value that is raised to 100 ms
                        // below.
                        var delay = retry?.Delta ?? (retry?.Date is { } date
                            ? date - DateTimeOffset.UtcNow : (TimeSpan?)null);
                        // Attempts 0 to 2 may wait and retry, so a fourth 429 fails. A 429 without
                        // a usable Retry-After fails at once.
                        if (attempt >= 3 || !delay.HasValue)
                            throw Unavailable();
                        wait = delay.Value < TimeSpan.FromMilliseconds(100)
                            ? TimeSpan.FromMilliseconds(100) : delay.Value;
                        // Total waiting is capped at two minutes. For example, after waits of 60 s
                        // and 50 s, a 15 s wait exceeds the remaining 10 s and fails.
                        if (wait > TimeSpan.FromMinutes(2) - elapsed) throw Unavailable();
                    }
                    else
                    {
                        if (response.StatusCode == HttpStatusCode.Conflict) throw new WorkspaceAuthoringConflictException(
                            "Fixture admission needs review. Reconcile the same reviewed bytes; do not create a replacement operation after an ambiguous response.");
                        if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > 16_384) throw Unavailable();
                        await using var stream = await response.Content.ReadAsStreamAsync(linked.Token);
                        using var buffer = new MemoryStream();
                        var chunk = new byte[4096];
                        while (true)
                        {
                            var count = await stream.ReadAsync(chunk, linked.Token);
                            if (count == 0) break;
                            // Actual bytes are counted here as well as the declared Content-Length
                            // checked above, because that header may be absent.
                            if (buffer.Length + count > 16_384) throw Unavailable();
                            buffer.Write(chunk, 0, count);
                        }
                        return JsonSerializer.Deserialize<T>(buffer.ToArray(), JsonOptions) ?? throw Unavailable();
                    }
                }
                // This is reached only after a 429, so elapsed sums the retry waits but not the
                // time spent on requests.
                elapsed += wait;
                await Task.Delay(wait, token);
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException ||
            exception is OperationCanceledException && !token.IsCancellationRequested)
        {
            throw Unavailable();
        }
    }

    private static WorkspaceAuthoringUnavailableException Unavailable() =>
        new("Fixture admission could not be verified. Retry the same reviewed input and expectation to reconcile the operation.");
}
