using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Talletix.Workspace.Authoring.Http;

public static class WorkspaceSourceEvidenceProjection
{
    extension(WorkspaceSourceEvidenceHttpFetcher)
    {
        /// <summary>
        /// The visible text of a fetched or rendered body: scripts, styles and markup dropped,
        /// links followed by their absolute address, blank runs collapsed, cut at the evidence
        /// limit. Fingerprint is the SHA-256 of that text; Truncated also carries the caller's flag.
        /// </summary>
        public static (string Fingerprint, string VisibleText, bool Truncated) Project(string body, string contentType, Uri baseUri, bool truncated)
        {
            var text = body;
            if (contentType.Split(';')[0].Trim() is "text/html" or "application/xhtml+xml")
            {
                text = Regex.Replace(text, "<!--.*?-->|<(script|style|template|noscript)\\b.*?</\\1\\s*>", " ",
                    RegexOptions.Singleline | RegexOptions.IgnoreCase, TimeSpan.FromSeconds(2));
                // The address goes in as entities, so the tag stripping below leaves it and the
                // final decode gives back "<address>".
                text = Regex.Replace(text, "<a\\b[^>]*?\\bhref\\s*=\\s*\"([^\"]*)\"[^>]*>(.*?)</a\\s*>", match =>
                    Uri.TryCreate(baseUri, WebUtility.HtmlDecode(match.Groups[1].Value), out var link) && link.Scheme is "http" or "https"
                        ? match.Groups[2].Value + " &lt;" + WebUtility.HtmlEncode(link.AbsoluteUri) + "&gt;" : match.Groups[2].Value,
                    RegexOptions.Singleline | RegexOptions.IgnoreCase, TimeSpan.FromSeconds(2));
                text = Regex.Replace(text, "<(br|/p|/div|/li|/tr|/h[1-6]|/section|/article|/header|/footer)\\b[^>]*>", "\n",
                    RegexOptions.IgnoreCase, TimeSpan.FromSeconds(2));
                text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", " ", RegexOptions.None, TimeSpan.FromSeconds(2)));
            }
            var lines = text.Replace("\r\n", "\n").Split('\n')
                .Select(line => string.Join(' ', line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)))
                .Where(line => line.Length != 0);
            text = string.Join('\n', lines);
            if (text.Length > WorkspaceSourceEvidence.MaximumTextCharacters)
            {
                var cut = WorkspaceSourceEvidence.MaximumTextCharacters;
                text = text[..(char.IsHighSurrogate(text[cut - 1]) ? cut - 1 : cut)];
                truncated = true;
            }
            return (Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text))), text, truncated);
        }
    }
}
