/*
 * Lets the user replay or compose an HTTP request and view the response. LoadRequest copies the
 * method, URL, headers and body of a captured traffic entry into the form. Send_Click reads the
 * form back, sends the request through one shared HttpClient, and writes the status line, headers
 * and body into the response box. It then puts the exchange at the front of an in-memory history
 * whose order matches the history combo, so choosing an entry there restores the form and its
 * stored response.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Talletix.Data;
using Talletix.Services;

namespace Talletix.Panels;

public partial class HttpClientPane : UserControl
{
    public IConsoleLogger? Logger { get; set; }
    /// <summary>
    /// One client is reused for every send, and a request running past 60 seconds ends up in
    /// Send_Click's catch block as an exception.
    /// </summary>
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// Newest entry is at index 0, and RefreshHistoryCombo rebuilds the combo in this order, so
    /// combo indexes can be used directly as list indexes.
    /// </summary>
    private readonly List<HttpClientHistoryItem> _history = [];

    public HttpClientPane()
    {
        InitializeComponent();
        // Start with an empty List<HeaderItem> so the `as List<HeaderItem>` casts in the send and
        // add/remove handlers find the real list.
        HeadersListView.ItemsSource = new List<HeaderItem>();
    }

    public void LoadRequest(NetworkTrafficEntry entry)
    {
        EmptyStateHint.Visibility = Visibility.Collapsed;

        // Set method
        for (int i = 0; i < MethodCombo.Items.Count; i++)
        {
            // The match is on the item's text, ignoring case, and if nothing matches the previous
            // selection stays.
            if (MethodCombo.Items[i] is ComboBoxItem item &&
                string.Equals(item.Content?.ToString(), entry.Method, StringComparison.OrdinalIgnoreCase))
            {
                MethodCombo.SelectedIndex = i;
                break;
            }
        }

        // Set URL
        UrlTextBox.Text = entry.Url;

        // Set headers
        var headers = new List<HeaderItem>();
        if (entry.RequestHeaders != null)
        {
            foreach (var h in entry.RequestHeaders)
            {
                headers.Add(new HeaderItem { Name = h.Key, Value = h.Value });
            }
        }
        HeadersListView.ItemsSource = headers;

        // Set body
        if (entry.RequestBody != null && entry.RequestBody.Length > 0)
        {
            // Text-like content types are decoded as UTF-8 (JSON is indented), and anything else
            // shows as a byte-count placeholder.
            RequestBodyText.Text = FormatBody(entry.RequestBody, entry.ContentType);
        }
        else
        {
            RequestBodyText.Text = string.Empty;
        }

        // Clear response
        ResponseText.Text = string.Empty;
        ResponseStatusText.Text = string.Empty;
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        var url = UrlTextBox.Text?.Trim();
        if (string.IsNullOrEmpty(url))
        {
            ResponseStatusText.Text = "Error: URL is required";
            return;
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != "http" && uri.Scheme != "https"))
        {
            ResponseStatusText.Text = "Error: Invalid URL (must be http/https)";
            return;
        }

        // Falls back to GET when no method item is selected.
        var method = (MethodCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "GET";

        // Disabling the button while the await is pending blocks overlapping sends, and the
        // finally block always turns it back on.
        SendButton.IsEnabled = false;
        ResponseStatusText.Text = "Sending...";
        ResponseText.Text = string.Empty;

        var sw = Stopwatch.StartNew();
        try
        {
            var request = new HttpRequestMessage(new HttpMethod(method), uri);

            // Add headers
            var headers = HeadersListView.ItemsSource as List<HeaderItem> ?? [];
            string? contentType = null;

            foreach (var header in headers)
            {
                if (string.IsNullOrWhiteSpace(header.Name)) continue;
                // Content-Type is held back because it belongs on the content object, not on the
                // request header collection.
                if (header.Name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    contentType = header.Value;
                }
                else
                {
                    // Headers the request collection refuses, such as Content-Length, make
                    // TryAddWithoutValidation return false, and that result is ignored, so they
                    // are dropped without notice.
                    try { request.Headers.TryAddWithoutValidation(header.Name, header.Value); }
                    catch { }
                }
            }

            // Add body
            var bodyText = RequestBodyText.Text;
            if (!string.IsNullOrEmpty(bodyText))
            {
                // Parameters are stripped, so "application/json; charset=utf-8" becomes
                // "application/json", and StringContent adds its own UTF-8 charset. Content-Type
                // is only sent when there is a body, and defaults to application/json.
                request.Content = new StringContent(bodyText, Encoding.UTF8, (contentType ?? "application/json").Split(';')[0].Trim());
            }

            // ResponseContentRead buffers the whole body before returning, so the stopwatch covers
            // the download as well as the headers.
            var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead);
            sw.Stop();

            var statusCode = (int)response.StatusCode;
            var reasonPhrase = response.ReasonPhrase ?? "";
            // Error status codes do not throw here, so a 404 or 500 is rendered like any other
            // response.
            var responseBody = await response.Content.ReadAsByteArrayAsync();
            var responseContentType = response.Content.Headers.ContentType?.ToString();

            // Format response
            var sb = new StringBuilder();
            sb.AppendLine($"HTTP/{response.Version} {statusCode} {reasonPhrase}");
            sb.AppendLine();
            sb.AppendLine("--- Headers ---");
            // Response and content headers are separate collections, and Content-Type and
            // Content-Length appear only in the second loop.
            foreach (var h in response.Headers)
            {
                sb.AppendLine($"{h.Key}: {string.Join(", ", h.Value)}");
            }
            foreach (var h in response.Content.Headers)
            {
                sb.AppendLine($"{h.Key}: {string.Join(", ", h.Value)}");
            }
            if (responseBody.Length > 0)
            {
                sb.AppendLine();
                sb.AppendLine("--- Body ---");
                sb.AppendLine(FormatBody(responseBody, responseContentType));
            }

            ResponseText.Text = sb.ToString();
            var sizeText = FormatSize(responseBody.Length);
            // FormatSize returns an empty string for an empty body, which leaves extra spaces at
            // the end of the status text.
            ResponseStatusText.Text = $"{statusCode} {reasonPhrase}   {sw.ElapsedMilliseconds}ms   {sizeText}";

            // Add to history
            var history = new HttpClientHistoryItem
            {
                Method = method,
                Url = url,
                Headers = headers.Where(h => !string.IsNullOrWhiteSpace(h.Name)).Select(h => new HeaderItem { Name = h.Name, Value = h.Value }).ToList(),
                Body = bodyText ?? "",
                StatusCode = statusCode,
                StatusText = reasonPhrase,
                DurationMs = sw.ElapsedMilliseconds,
                ResponseText = sb.ToString()
            };
            // The stored headers are fresh copies without blank names, so later edits to the
            // header list do not change this history entry.
            _history.Insert(0, history);
            RefreshHistoryCombo();

            Logger?.Log("Info", $"HTTP Client: {method} {url} → {statusCode} ({sw.ElapsedMilliseconds}ms)");
        }
        catch (Exception ex)
        {
            sw.Stop();
            ResponseStatusText.Text = $"Error: {ex.Message}";
            // The full exception text, including the stack trace, goes into the response box,
            // while the status line shows only the message.
            ResponseText.Text = ex.ToString();
            Logger?.Log("Error", $"HTTP Client: {method} {url} → {ex.Message}");
        }
        finally
        {
            SendButton.IsEnabled = true;
        }
    }

    private void AddHeader_Click(object sender, RoutedEventArgs e)
    {
        var headers = HeadersListView.ItemsSource as List<HeaderItem> ?? [];
        headers.Add(new HeaderItem { Name = "", Value = "" });
        // A plain List raises no change events, so setting ItemsSource to null and back forces the
        // ListView to show the new row.
        HeadersListView.ItemsSource = null;
        HeadersListView.ItemsSource = headers;
    }

    private void RemoveHeader_Click(object sender, RoutedEventArgs e)
    {
        if (HeadersListView.SelectedItem is HeaderItem item)
        {
            var headers = HeadersListView.ItemsSource as List<HeaderItem> ?? [];
            headers.Remove(item);
            HeadersListView.ItemsSource = null;
            HeadersListView.ItemsSource = headers;
        }
    }

    private void HistoryCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Guards against -1, which occurs when RefreshHistoryCombo clears the items and the
        // selection is lost.
        if (HistoryCombo.SelectedIndex < 0 || HistoryCombo.SelectedIndex >= _history.Count) return;
        var item = _history[HistoryCombo.SelectedIndex];

        for (int i = 0; i < MethodCombo.Items.Count; i++)
        {
            if (MethodCombo.Items[i] is ComboBoxItem ci &&
                string.Equals(ci.Content?.ToString(), item.Method, StringComparison.OrdinalIgnoreCase))
            {
                MethodCombo.SelectedIndex = i;
                break;
            }
        }

        UrlTextBox.Text = item.Url;
        // Copies the headers so that editing the restored rows cannot change the stored history
        // entry.
        HeadersListView.ItemsSource = item.Headers.Select(h => new HeaderItem { Name = h.Name, Value = h.Value }).ToList();
        RequestBodyText.Text = item.Body;
        ResponseText.Text = item.ResponseText;
        // The response size is not stored, so a restored entry's status line shows only the code,
        // the reason phrase and the duration.
        ResponseStatusText.Text = item.StatusCode.HasValue ? $"{item.StatusCode} {item.StatusText}   {item.DurationMs}ms" : "";
    }

    private void RefreshHistoryCombo()
    {
        HistoryCombo.Items.Clear();
        foreach (var item in _history)
        {
            // URLs longer than 50 characters are cut to their first 47 plus "...", so each label's
            // URL is at most 50 characters.
            var urlShort = item.Url.Length > 50 ? item.Url[..47] + "..." : item.Url;
            var status = item.StatusCode?.ToString() ?? "—";
            HistoryCombo.Items.Add($"{item.Method} {urlShort} → {status} | {item.DurationText}");
        }
    }

    private static string FormatBody(byte[] body, string? contentType)
    {
        // The check is a case-sensitive substring test, so "application/problem+json" counts as
        // text while a null content type always gives the binary placeholder.
        if (contentType != null && (contentType.Contains("text") || contentType.Contains("json") ||
            contentType.Contains("xml") || contentType.Contains("html") || contentType.Contains("javascript") ||
            contentType.Contains("css")))
        {
            var text = Encoding.UTF8.GetString(body);
            // Try to pretty-print JSON
            if (contentType.Contains("json"))
            {
                try
                {
                    var doc = JsonDocument.Parse(text);
                    // Parsing and re-serializing with WriteIndented pretty-prints the JSON, and
                    // text that fails to parse is returned unchanged.
                    return JsonSerializer.Serialize(doc, new JsonSerializerOptions { WriteIndented = true });
                }
                catch { }
            }
            return text;
        }
        return $"[binary {body.Length} bytes]";
    }

    /// <summary>
    /// Uses 1024-based units with one decimal place, so 1536 gives "1.5 KB", 2097152 gives "2.0
    /// MB", and 0 gives "".
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes <= 0) return "";
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        return $"{bytes / (1024.0 * 1024.0):F1} MB";
    }
}

/// <summary>
/// Each setter raises PropertyChanged, so edits to a row's name or value reach the binding even
/// though the list holding the rows sends no notifications.
/// </summary>
public class HeaderItem : INotifyPropertyChanged
{
    private string _name = "";
    private string _value = "";
    public string Name { get => _name; set { _name = value; PropertyChanged?.Invoke(this, new(nameof(Name))); } }
    public string Value { get => _value; set { _value = value; PropertyChanged?.Invoke(this, new(nameof(Value))); } }
    public event PropertyChangedEventHandler? PropertyChanged;
}

public class HttpClientHistoryItem
{
    public string Method { get; set; } = "";
    public string Url { get; set; } = "";
    public List<HeaderItem> Headers { get; set; } = [];
    public string Body { get; set; } = "";
    /// <summary>
    /// Nullable so a history entry can have no status, which RefreshHistoryCombo shows as "—".
    /// </summary>
    public int? StatusCode { get; set; }
    public string StatusText { get; set; } = "";
    public long DurationMs { get; set; }
    public string ResponseText { get; set; } = "";
    /// <summary>
    /// Durations of a second or more are shown in seconds, so 1234 gives "1.2s" and 850 gives
    /// "850ms".
    /// </summary>
    public string DurationText => DurationMs >= 1000 ? $"{DurationMs / 1000.0:F1}s" : $"{DurationMs}ms";
}
