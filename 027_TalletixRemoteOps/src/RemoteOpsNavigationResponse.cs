/*
 * Immutable record holding a navigation's status code, reason phrase, redirect target and headers.
 */
using System.Collections.Generic;

namespace Talletix.RemoteOps;

public sealed record RemoteOpsNavigationResponse(
    int StatusCode,
    string ReasonPhrase,
    string RedirectUrl,
    IReadOnlyDictionary<string, string> ResponseHeaders);
