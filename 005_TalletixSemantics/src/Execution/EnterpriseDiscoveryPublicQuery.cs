/*
 * Checks and compares per-route public query policies, and accepts a discovery URL that the plain
 * HTTP contract rejects only when its path and query fit one such policy exactly. Validate
 * enforces bounds, path shape, strict ordinal order of rule paths and parameter names, and the
 * rules for each parameter kind. Freeze validates and then copies the lists into arrays, and Same
 * compares two policies in order. TryRoutingUrl first tries
 * EnterpriseDiscoveryHttpContract.TryUrl, then parses the URL, finds the route by host, matches a
 * rule by path and checks each query pair against it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talletix.Semantics.WorkspaceRevisions;

namespace Talletix.Semantics.Execution;

/// <summary>Validates one exact source-internal public HTTP identifier policy.</summary>
public static class EnterpriseDiscoveryPublicQuery {
    public const int MaximumRules = 8;
    public const int MaximumParameters = 16;
    public const string Literal = "literal";
    public const string DecimalIdentifier = "decimal-identifier";

    public static void Validate(
        IReadOnlyList<EnterpriseDiscoveryPublicQueryRule>? rules) {
        // A null list means no policy and is accepted, while an empty list fails the count check
        // below, so "no policy" and "empty policy" stay distinct.
        if (rules == null) {
            return;
        }
        if (rules.Count is < 1 or > MaximumRules) {
            throw Invalid();
        }
        string? previousRuleOrdinal = null;
        foreach (EnterpriseDiscoveryPublicQueryRule rule in rules) {
            // The strict ordinal comparison forces ascending paths and also rejects duplicates:
            // "/a" followed by "/a" compares as 0 and throws.
            if (rule == null || rule.Path == null || rule.Path.Length is < 2 or > 1024 ||
                rule.Path[0] != '/' || rule.Path.Contains("//", StringComparison.Ordinal) ||
                rule.Path.Split('/').Any(part => part is "." or "..") ||
                rule.Path.Any(c => c != '/' && !Unreserved(c)) ||
                previousRuleOrdinal != null &&
                StringComparer.Ordinal.Compare(previousRuleOrdinal, rule.Path) >= 0 ||
                rule.Parameters == null || rule.Parameters.Count is < 1 or >
                MaximumParameters) {
                throw Invalid();
            }
            previousRuleOrdinal = rule.Path;
            string? lastName = null;
            // The set ignores case while the ordering check is ordinal, so "ID" then "id" passes
            // the ordering (uppercase sorts first) but is rejected here.
            HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
            foreach (EnterpriseDiscoveryPublicQueryParameter parameter in
                rule.Parameters) {
                if (parameter == null || parameter.Name == null ||
                    parameter.Name.Length is < 1 or > 64 ||
                    !char.IsAsciiLetter(parameter.Name[0]) ||
                    parameter.Name.Any(c => !Unreserved(c)) ||
                    !names.Add(parameter.Name) ||
                    lastName != null &&
                    StringComparer.Ordinal.Compare(lastName, parameter.Name) >= 0) {
                    throw Invalid();
                }
                lastName = parameter.Name;
                // A literal needs a name that LooksSecretBearing does not flag and a value of 1 to
                // 128 unreserved characters. A decimal-identifier must carry no value, and any
                // other kind throws.
                if (parameter.Kind == Literal) {
                    if (EnterpriseWorkInput.LooksSecretBearing(parameter.Name) ||
                        parameter.Value is not { Length: >= 1 and <= 128 } ||
                        parameter.Value.Any(c => !Unreserved(c))) {
                        throw Invalid();
                    }
                } else if (parameter.Kind != DecimalIdentifier ||
                    parameter.Value != null) {
                    throw Invalid();
                }
            }
        }
    }

    public static IReadOnlyList<EnterpriseDiscoveryPublicQueryRule>? Freeze(
        IReadOnlyList<EnterpriseDiscoveryPublicQueryRule>? rules) {
        Validate(rules);
        // A null policy stays null. Each rule is rebuilt around a new parameter array, so later
        // edits to the caller's lists do not reach the frozen copy.
        return rules?.Select(rule => new EnterpriseDiscoveryPublicQueryRule(
            rule.Path, rule.Parameters.ToArray())).ToArray();
    }

    public static bool Same(
        IReadOnlyList<EnterpriseDiscoveryPublicQueryRule>? first,
        IReadOnlyList<EnterpriseDiscoveryPublicQueryRule>? second) {
        if (first == null || second == null) {
            return first == null && second == null;
        }
        // Rules and parameters are compared position by position, so the same content in a
        // different order counts as different.
        return first.Count == second.Count && first.Zip(second).All(pair =>
            pair.First.Path == pair.Second.Path && pair.First.Parameters.SequenceEqual(
                pair.Second.Parameters));
    }

    public static bool TryRoutingUrl(string? value,
        IReadOnlyList<EnterpriseDiscoveryCaptureRoute> routes,
        out System.Uri? uri) {
        if (EnterpriseDiscoveryHttpContract.TryUrl(value,
            routes.Select(route => route.TargetDomain).ToArray(), out uri)) {
            return true;
        }
        EnterpriseDiscoveryCaptureRoute route;
        IReadOnlyList<EnterpriseDiscoveryPublicQueryRule>? policy;
        // The fallback needs https, the default port, and an input string equal to AbsoluteUri, so
        // any text that Uri would normalize is refused.
        if (!EnterpriseDiscoveryHttpContract.TryParseUrl(value,
            routes.Select(item => item.TargetDomain).ToArray(), out System.Uri? parsed) ||
            parsed.Scheme != "https" || !parsed.IsDefaultPort ||
            value != parsed.AbsoluteUri) {
            return false;
        }
        route = routes.Single(item => item.TargetDomain == parsed.IdnHost);
        policy = route.PublicQueryRules;
        EnterpriseDiscoveryPublicQueryRule? matched = policy?.SingleOrDefault(item =>
            item.Path == parsed.AbsolutePath);
        if (matched == null) {
            return false;
        }
        // An invalid stored policy throws here instead of making the method return false.
        Validate(route.PublicQueryRules);
        // An empty query splits into one empty pair, which then fails the name=value check.
        string[] pairs = parsed.Query.TrimStart('?').Split('&');
        if (pairs.Length != matched.Parameters.Count) {
            return false;
        }
        Dictionary<string, string> actual = new(StringComparer.Ordinal);
        foreach (string pair in pairs) {
            string[] part = pair.Split('=');
            // Because the pair count equals the rule's parameter count and duplicate names are
            // refused, every supplied name must belong to the rule.
            if (part.Length != 2 || !actual.TryAdd(part[0], part[1])) {
                return false;
            }
        }
        foreach (EnterpriseDiscoveryPublicQueryParameter parameter in
            matched.Parameters) {
            if (!actual.TryGetValue(parameter.Name, out string? supplied)) {
                return false;
            }
            if (parameter.Kind == Literal) {
                if (supplied != parameter.Value) {
                    return false;
                }
            } else if (supplied is not { Length: >= 1 and <= 20 } || supplied[0] == '0' ||
                supplied.Any(c => !char.IsAsciiDigit(c))) {
                return false;
            }
        }
        uri = parsed;
        return true;
    }

    private static bool Unreserved(char c) =>
        char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' or '~';
    private static WorkspaceRevisionContractException Invalid() => new(
        "discovery-public-query-invalid",
        "The explicit public identifier policy is invalid.");
}
