/*
 * Each public method builds a relative path with escaped ids and query values. Url resolves it
 * against the setting, GetAsync or PostAsync send it and turn transport, timeout and JSON errors
 * into null, and PostOkAsync reduces a POST to a bool.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Talletix.Data;

namespace Talletix;

/// <summary>
/// Client of the jobs back end (companies and their careers portals, jobs to verify or archive,
/// HTML-to-text). The base URL is the "ApiBaseUrl" app setting, read on each call; without it every
/// call reports failure (null or false) instead of throwing, as the workflows expect.
/// </summary>
public class ApiClient
{
    /// <summary>
    /// Web defaults match property names case-insensitively, so camelCase JSON binds to the
    /// PascalCase Job and Company properties.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly IAppSettingsRepository _settings;
    private readonly HttpClient _http;

    /// <summary>
    /// A request past the 30-second timeout throws TaskCanceledException, which GetAsync and
    /// PostAsync catch.
    /// </summary>
    public ApiClient(IAppSettingsRepository settings) : this(settings, new HttpClient { Timeout = TimeSpan.FromSeconds(30) }) { }

    public ApiClient(IAppSettingsRepository settings, HttpClient http)
    {
        _settings = settings;
        _http = http;
    }

    private Uri? Url(string relative)
    {
        var baseUrl = _settings.Get("ApiBaseUrl");
        if (string.IsNullOrWhiteSpace(baseUrl) || !Uri.TryCreate(baseUrl.TrimEnd('/') + "/", UriKind.Absolute, out var root))
            return null;
        return new Uri(root, relative);
    }

    private async Task<T?> GetAsync<T>(string relative) where T : class
    {
        if (Url(relative) is not { } url) return null;
        try
        {
            using var response = await _http.GetAsync(url);
            // A non-success status returns null like a network failure, so callers cannot tell the
            // two apart.
            return response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<T>(Json) : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null;
        }
    }

    private async Task<HttpResponseMessage?> PostAsync(string relative, object body)
    {
        if (Url(relative) is not { } url) return null;
        try
        {
            // The caller owns the returned response and must dispose it; non-success statuses come
            // back here, not as null.
            return await _http.PostAsJsonAsync(url, body, Json);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return null;
        }
    }

    private async Task<bool> PostOkAsync(string relative, object body)
    {
        // A using on a null response is allowed; null then compares unequal to true and gives
        // false.
        using var response = await PostAsync(relative, body);
        return response?.IsSuccessStatusCode == true;
    }

    public Task<List<Company>?> FetchCompanies(bool hasLinks, bool notArchived, bool notMetadataOnly) =>
        GetAsync<List<Company>>($"companies?hasLinks={Flag(hasLinks)}&notArchived={Flag(notArchived)}&notMetadataOnly={Flag(notMetadataOnly)}");

    public Task<bool> UpdateCareersLastBrowsedAt(string companyId) =>
        PostOkAsync($"companies/{Uri.EscapeDataString(companyId)}/careers-browsed", new { browsedAt = DateTime.UtcNow });

    public Task<List<Job>?> FetchJobs(int limit, string sortField, string sortOrder) =>
        GetAsync<List<Job>>($"jobs?limit={limit}&sortField={Uri.EscapeDataString(sortField)}&sortOrder={Uri.EscapeDataString(sortOrder)}");

    public Task<bool> MarkJobVerified(string jobId) =>
        PostOkAsync($"jobs/{Uri.EscapeDataString(jobId)}/verify", new { verifiedAt = DateTime.UtcNow });

    public Task<bool> ArchiveJob(string jobId) =>
        PostOkAsync($"jobs/{Uri.EscapeDataString(jobId)}/archive", new { });

    /// <summary>The text of an HTML fragment, or an empty string when the API cannot be reached.</summary>
    public async Task<string> ConvertHtmlToText(string html)
    {
        using var response = await PostAsync("html-to-text", new { html });
        if (response?.IsSuccessStatusCode != true) return string.Empty;
        try
        {
            var result = await response.Content.ReadFromJsonAsync<HtmlToTextResult>(Json);
            return result?.Text ?? string.Empty;
        }
        catch (JsonException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Writes lowercase literals, where bool.ToString would give "True" or "False".
    /// </summary>
    private static string Flag(bool value) => value ? "true" : "false";

    private sealed record HtmlToTextResult(string? Text);
}
