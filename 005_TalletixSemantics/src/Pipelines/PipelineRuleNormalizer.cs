/*
 * Turns optional JSON settings for mapper and validator pipeline stages into typed definitions,
 * recording problems as diagnostics instead of throwing. Each public method returns null when the
 * element is missing or JSON null; for any other input it returns a definition, even an invalid
 * one, and adds the diagnostics to the caller's shared list. Private helpers read each property
 * under a list of alias names and trim strings to null. Enum-like strings are normalized by
 * turning underscores into hyphens and lowercasing. Each diagnostic carries the pipeline and stage
 * identifiers and a dotted field path such as mapper.rules[2].to, so a problem can be traced to
 * its place in the JSON.
 */
using System.Text.Json;

namespace Talletix.Semantics.Pipelines;

/// <summary>
/// Normalizes pipeline stage configuration that uses rule DSL features.
/// </summary>
public static class PipelineRuleNormalizer
{
    /// <summary>
    /// Normalizes a mapper stage definition.
    /// </summary>
    public static PipelineMapperDefinition? NormalizeMapper(JsonElement? element,
        string pipelineId, int pipelineIndex, string stageId, int stageIndex, List<PipelineDiagnostic> issues)
    {
        // A missing value, Undefined or JSON null all mean "no mapper" and produce no diagnostic,
        // so the caller can tell an absent mapper from a malformed one.
        if (element is null || element.Value.ValueKind == JsonValueKind.Undefined || element.Value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        // Issues are collected locally first so the returned definition holds only this mapper's
        // diagnostics; they are copied into the shared list before each return.
        var mapperIssues = new List<PipelineDiagnostic>();
        if (element.Value.ValueKind != JsonValueKind.Object)
        {
            mapperIssues.Add(Issue(PipelineDiagnosticSeverity.Error, "Mapper stage field 'mapper' must be an object when present.",
                pipelineId, pipelineIndex, stageId, stageIndex, "mapper"));
            issues.AddRange(mapperIssues);
            // A non-object still yields a definition with version 1, mode "object" and no rules,
            // so later code sees an invalid mapper rather than a missing one.
            return new PipelineMapperDefinition(1, "object", Array.Empty<PipelineMapperRule>(), mapperIssues);
        }

        // A missing or null version defaults to 1, and an invalid one is reported and also falls
        // back to 1. The check below therefore fires only for a valid positive integer other than
        // 1, such as 2.
        var version = GetPositiveInt(element.Value, "version", defaultValue: 1, pipelineId, pipelineIndex, stageId, stageIndex, mapperIssues);
        if (version != 1)
        {
            mapperIssues.Add(Issue(PipelineDiagnosticSeverity.Error,
                 $"Mapper version '{version}' is not supported. Supported version: 1.",
                pipelineId, pipelineIndex, stageId, stageIndex, "mapper.version"));
        }

        // Examples: " Items " becomes "items", and a missing or blank mode becomes "object".
        // "per_item" becomes "per-item" and is rejected below, but the rejected text is still
        // stored in the returned definition.
        var mode = TrimToNull(GetString(element.Value, "mode"))?.Replace('_', '-').ToLowerInvariant() ?? "object";
        if (mode != "object" && mode != "items")
        {
            mapperIssues.Add(Issue(PipelineDiagnosticSeverity.Error, "Mapper mode '" + mode + "' is not supported. Supported values: object, items.",
                pipelineId, pipelineIndex, stageId, stageIndex, "mapper.mode"));
        }

        var rules = NormalizeMapperRules(element.Value, pipelineId, pipelineIndex, stageId, stageIndex, mapperIssues);
        // A missing or non-array rules field reaches this point with an empty list, so it is
        // reported twice: once by NormalizeMapperRules and once here.
        if (rules.Count == 0)
        {
            mapperIssues.Add(Issue(PipelineDiagnosticSeverity.Error,
                "Mapper stage must declare at least one mapper rule.",
                pipelineId, pipelineIndex, stageId, stageIndex, "mapper.rules"));
        }

        issues.AddRange(mapperIssues);
        return new PipelineMapperDefinition(version, mode, rules, mapperIssues);
    }

    /// <summary>
    /// Returns one rule for each array element, invalid ones included, so the position of a rule in
    /// the result matches its array index in the diagnostics.
    /// </summary>
    private static IReadOnlyList<PipelineMapperRule> NormalizeMapperRules(JsonElement mapper,
        string pipelineId, int pipelineIndex, string stageId, int stageIndex, List<PipelineDiagnostic> issues)
    {
        if (!mapper.TryGetProperty("rules", out var rulesElement) || rulesElement.ValueKind == JsonValueKind.Null)
        {
            issues.Add(Issue(PipelineDiagnosticSeverity.Error, "Mapper stage field 'mapper.rules' is required and must be an array.",
                pipelineId, pipelineIndex, stageId, stageIndex, "mapper.rules"));
            return Array.Empty<PipelineMapperRule>();
        }

        if (rulesElement.ValueKind != JsonValueKind.Array)
        {
            issues.Add(Issue(PipelineDiagnosticSeverity.Error, "Mapper stage field 'mapper.rules' must be an array.",
                pipelineId, pipelineIndex, stageId, stageIndex, "mapper.rules"));
            return Array.Empty<PipelineMapperRule>();
        }

        var rules = new List<PipelineMapperRule>();
        var index = 0;
        foreach (var child in rulesElement.EnumerateArray())
        {
            var ruleIssues = new List<PipelineDiagnostic>();
            // A non-object entry becomes a placeholder rule with an empty target and type
            // "invalid", which keeps positions aligned with the array.
            if (child.ValueKind != JsonValueKind.Object)
            {
                ruleIssues.Add(Issue(PipelineDiagnosticSeverity.Error, "Mapper rules must be objects.",
                    pipelineId, pipelineIndex, stageId, stageIndex, $"mapper.rules[{index}]"));
                issues.AddRange(ruleIssues);
                rules.Add(new PipelineMapperRule(string.Empty, null, null, null, false, "invalid", ruleIssues));
                index++;
                continue;
            }

            // Aliases are tried in order (to, target, field). A blank string under the first alias
            // that is present ends the search with null, as GetString explains.
            var to = TrimToNull(GetString(child, "to", "target", "field"));
            if (to is null)
            {
                ruleIssues.Add(Issue(PipelineDiagnosticSeverity.Error, "Mapper rule must declare a 'to' field path.",
                    pipelineId, pipelineIndex, stageId, stageIndex, $"mapper.rules[{index}].to"));
                // The rule is still recorded with an empty target, because the missing path has
                // already been reported.
                to = string.Empty;
            }
            else
            {
                ValidateMapperPath(to, "to", pipelineId, pipelineIndex, stageId, stageIndex, $"mapper.rules[{index}].to", ruleIssues);
            }

            var from = TrimToNull(GetString(child, "from", "source", "path"));
            if (from is not null)
            {
                ValidateMapperPath(from, "from", pipelineId, pipelineIndex, stageId, stageIndex, $"mapper.rules[{index}].from", ruleIssues);
            }

            // TryGetProperty also succeeds for an explicit JSON null, so "constant": null counts
            // as a declared constant whose value is null.
            var hasConstant = child.TryGetProperty("constant", out var constantElement);
            var hasDefault = child.TryGetProperty("default", out var defaultElement);
            var explicitType = TrimToNull(GetString(child, "type", "ruleType"));
            // With no explicit type, the type is inferred in this order: constant, then copy, then
            // default. For example, a rule with both from and default becomes "copy". A rule with
            // none of the three becomes "invalid" and is reported just below.
            var type = explicitType?.Replace('_', '-').ToLowerInvariant() ?? (hasConstant ? "constant" : from is not null ? "copy" : hasDefault ? "default" : "invalid");
            if (type != "copy" && type != "constant" && type != "default")
            {
                ruleIssues.Add(Issue(PipelineDiagnosticSeverity.Error, "Mapper rule type '" + type + "' is not supported. Supported values: copy, constant, default.",
                    pipelineId, pipelineIndex, stageId, stageIndex, $"mapper.rules[{index}].type"));
            }

            // This is reached only by an explicit "copy" type, because an inferred copy always has
            // a from path.
            if (type == "copy" && from is null)
            {
                ruleIssues.Add(Issue(PipelineDiagnosticSeverity.Error, "Copy mapper rules must declare a 'from' field path.",
                    pipelineId, pipelineIndex, stageId, stageIndex, $"mapper.rules[{index}].from"));
            }

            if (type == "constant" && !hasConstant)
            {
                ruleIssues.Add(Issue(PipelineDiagnosticSeverity.Error, "Constant mapper rules must declare a 'constant' value.",
                    pipelineId, pipelineIndex, stageId, stageIndex, $"mapper.rules[{index}].constant"));
            }

            // IsAllowedMapperValue accepts every value kind except Undefined.
            if (hasConstant && !IsAllowedMapperValue(constantElement))
            {
                ruleIssues.Add(Issue(PipelineDiagnosticSeverity.Error, "Mapper constant value must be null, string, number, boolean, object, or array.",
                    pipelineId, pipelineIndex, stageId, stageIndex, $"mapper.rules[{index}].constant"));
            }

            if (hasDefault && !IsAllowedMapperValue(defaultElement))
            {
                ruleIssues.Add(Issue(PipelineDiagnosticSeverity.Error, "Mapper default value must be null, string, number, boolean, object, or array.",
                    pipelineId, pipelineIndex, stageId, stageIndex, $"mapper.rules[{index}].default"));
            }

            issues.AddRange(ruleIssues);
            // Clone detaches the constant and default values from the parsed document, so they
            // stay usable after that document is disposed. GetBool reads "required" and treats a
            // missing or unreadable value as false.
            rules.Add(new PipelineMapperRule(to, from,
                hasConstant ? constantElement.Clone() : null,
                hasDefault ? defaultElement.Clone() : null,
                GetBool(child, "required"), type, ruleIssues));
            index++;
        }

        return rules;
    }

    /// <summary>
    /// The optional "$input." prefix is matched case-insensitively and removed before the checks.
    /// Examples: "$input.order.id" passes; "items[0].id", "a..b", "a." and "$input." each fail.
    /// Each path gets at most one error.
    /// </summary>
    private static void ValidateMapperPath(string path, string role,
        string pipelineId, int pipelineIndex, string stageId, int stageIndex, string field, List<PipelineDiagnostic> issues)
    {
        var normalized = path.StartsWith("$input.", StringComparison.OrdinalIgnoreCase)
            ? path["$input.".Length..]
            : path;

        if (string.IsNullOrWhiteSpace(normalized)
            || normalized.Contains("..", StringComparison.Ordinal)
            || normalized.Contains('[', StringComparison.Ordinal)
            || normalized.Contains(']', StringComparison.Ordinal)
            || normalized.Split('.').Any(string.IsNullOrWhiteSpace))
        {
            issues.Add(Issue(PipelineDiagnosticSeverity.Error,
                $"Mapper {role} path '{path}' is not supported. Use simple dot-separated field paths.",
                pipelineId, pipelineIndex, stageId, stageIndex, field));
        }
    }

    /// <summary>
    /// Non-numbers, fractions, values too large for Int32, zero and negatives are all reported and
    /// fall back to defaultValue. The message is always built with the "mapper." prefix.
    /// </summary>
    private static int GetPositiveInt(JsonElement element, string name, int defaultValue,
        string pipelineId, int pipelineIndex, string stageId, int stageIndex, List<PipelineDiagnostic> issues)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return defaultValue;
        }

        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) && number > 0)
        {
            return number;
        }

        issues.Add(Issue(PipelineDiagnosticSeverity.Error, "Mapper field 'mapper." + name + "' must be a positive integer.",
            pipelineId, pipelineIndex, stageId, stageIndex, "mapper." + name));
        return defaultValue;
    }

    /// <summary>
    /// Normalizes a validation rule set.
    /// </summary>
    public static PipelineValidationRuleSet? NormalizeValidationRules(JsonElement? element,
        string pipelineId, int pipelineIndex, string stageId, int stageIndex, List<PipelineDiagnostic> issues)
    {
        // Same absence rule as for mappers: a missing or null validation block returns null with
        // no diagnostic.
        if (element is null || element.Value.ValueKind == JsonValueKind.Undefined || element.Value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        if (element.Value.ValueKind != JsonValueKind.Object)
        {
            issues.Add(Issue(PipelineDiagnosticSeverity.Error, "Validator stage field 'validation' must be an object when present.",
                pipelineId, pipelineIndex, stageId, stageIndex, "validation"));
            // Here the attached diagnostics are selected from the shared list by stage id and the
            // field "validation", rather than collected in a local list.
            return new PipelineValidationRuleSet(Array.Empty<string>(), null, EmptyItemRules(), Array.Empty<PipelineBusinessRuleDeclaration>(),
                issues.Where(issue => issue.StageId == stageId && issue.Field == "validation").ToArray());
        }

        // The other parts are read independently, so one bad field does not stop the rest from
        // being normalized.
        var validationIssues = new List<PipelineDiagnostic>();
        // Either "requiredFields" or its alias "requires" may hold a single string or an array.
        var requiredFields = GetStringArray(element.Value, "requiredFields", "requires");
        // A missing minItems gives null, while 0 is accepted as a real limit.
        var minItems = GetOptionalNonNegativeInt(element.Value, "minItems", pipelineId, pipelineIndex, stageId, stageIndex, validationIssues);
        var itemRules = NormalizeItemRules(element.Value, pipelineId, pipelineIndex, stageId, stageIndex, validationIssues);
        var businessRules = NormalizeBusinessRules(element.Value, pipelineId, pipelineIndex, stageId, stageIndex, validationIssues);

        issues.AddRange(validationIssues);
        return new PipelineValidationRuleSet(requiredFields, minItems, itemRules, businessRules, validationIssues);
    }

    private static PipelineValidationItemRules NormalizeItemRules(JsonElement validation,
        string pipelineId, int pipelineIndex, string stageId, int stageIndex, List<PipelineDiagnostic> issues)
    {
        // A missing or null itemRules block gives empty rules with no diagnostic.
        if (!validation.TryGetProperty("itemRules", out var itemRulesElement) || itemRulesElement.ValueKind == JsonValueKind.Null)
        {
            return EmptyItemRules();
        }

        if (itemRulesElement.ValueKind != JsonValueKind.Object)
        {
            issues.Add(Issue(PipelineDiagnosticSeverity.Error,
                "Validator stage field 'validation.itemRules' must be an object when present.",
                pipelineId, pipelineIndex, stageId, stageIndex, "validation.itemRules"));
            return EmptyItemRules();
        }

        var requiredFields = GetStringArray(itemRulesElement, "requiredFields", "requires");
        var urlFields = GetStringArray(itemRulesElement, "urlFields", "urls");
        // The dedupe key is a single value. A number or boolean given here is converted to its
        // text form by GetString.
        var dedupeKey = GetString(itemRulesElement, "dedupeKey", "key");
        var keyFields = GetStringArray(itemRulesElement, "keyFields", "dedupeFields");
        return new PipelineValidationItemRules(requiredFields, urlFields, dedupeKey, keyFields);
    }

    private static IReadOnlyList<PipelineBusinessRuleDeclaration> NormalizeBusinessRules(JsonElement validation,
        string pipelineId, int pipelineIndex, string stageId, int stageIndex, List<PipelineDiagnostic> issues)
    {
        if (!validation.TryGetProperty("businessRules", out var rulesElement) || rulesElement.ValueKind == JsonValueKind.Null)
        {
            return Array.Empty<PipelineBusinessRuleDeclaration>();
        }

        if (rulesElement.ValueKind != JsonValueKind.Array)
        {
            issues.Add(Issue(PipelineDiagnosticSeverity.Error,
                "Validator stage field 'validation.businessRules' must be an array when present.",
                pipelineId, pipelineIndex, stageId, stageIndex, "validation.businessRules"));
            return Array.Empty<PipelineBusinessRuleDeclaration>();
        }

        var rules = new List<PipelineBusinessRuleDeclaration>();
        // Ids are compared case-insensitively, so "Total" and "total" count as duplicates. A
        // duplicate gets a warning but is still added.
        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var index = 0;
        foreach (var child in rulesElement.EnumerateArray())
        {
            // Unlike mapper rules, invalid entries are left out of the result, so result positions
            // can differ from array indices. The index still advances so messages point at the
            // right element.
            if (child.ValueKind != JsonValueKind.Object)
            {
                issues.Add(Issue(PipelineDiagnosticSeverity.Error,
                    "Business rule declarations must be objects.",
                    pipelineId, pipelineIndex, stageId, stageIndex, $"validation.businessRules[{index}]"));
                index++;
                continue;
            }

            var id = TrimToNull(GetString(child, "id"));
            if (id is null)
            {
                issues.Add(Issue(PipelineDiagnosticSeverity.Error,
                    "Business rule declarations must include an 'id'.",
                    pipelineId, pipelineIndex, stageId, stageIndex, $"validation.businessRules[{index}].id"));
                index++;
                continue;
            }

            if (!seenIds.Add(id))
            {
                issues.Add(Issue(PipelineDiagnosticSeverity.Warning,
                    $"Duplicate business rule id '{id}' in validator stage '{stageId}'.",
                    pipelineId, pipelineIndex, stageId, stageIndex, $"validation.businessRules[{index}].id"));
            }

            // The label falls back to the id, and the status defaults to "declared". The status is
            // then normalized, so "In_Review" becomes "in-review".
            var label = TrimToNull(GetString(child, "label", "name")) ?? id;
            var status = TrimToNull(GetString(child, "status")) ?? "declared";
            rules.Add(new PipelineBusinessRuleDeclaration(id, label,
                TrimToNull(GetString(child, "description")),
                TrimToNull(GetString(child, "capability")),
                status.Replace('_', '-').ToLowerInvariant()));
            index++;
        }

        return rules;
    }

    /// <summary>
    /// Same rules as GetPositiveInt except that zero is allowed and a missing or invalid value
    /// gives null. The message uses the "validation." prefix.
    /// </summary>
    private static int? GetOptionalNonNegativeInt(JsonElement element, string name,
        string pipelineId, int pipelineIndex, string stageId, int stageIndex, List<PipelineDiagnostic> issues)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) && number >= 0)
        {
            return number;
        }

        issues.Add(Issue(PipelineDiagnosticSeverity.Error,
            "Validator stage field 'validation." + name + "' must be a non-negative integer.",
            pipelineId, pipelineIndex, stageId, stageIndex, "validation." + name));
        return null;
    }

    private static PipelineValidationItemRules EmptyItemRules()
        => new(Array.Empty<string>(), Array.Empty<string>(), null, Array.Empty<string>());

    /// <summary>
    /// Returns at the first alias that holds a string, number or boolean. A blank string returns
    /// null at once without trying later aliases, while an object or array under an alias is
    /// skipped and the next alias is tried.
    /// </summary>
    private static string? GetString(JsonElement element, params string[] names)
    {
        foreach (var name in names)
        {
            if (element.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null)
            {
                if (value.ValueKind == JsonValueKind.String)
                {
                    return TrimToNull(value.GetString());
                }
                if (value.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False)
                {
                    return value.ToString();
                }
            }
        }

        return null;
    }

    /// <summary>
    /// A single string becomes a one-element array. From an array, only string items are kept,
    /// trimmed, with blanks dropped and case-insensitive duplicates removed, keeping the first
    /// occurrence. For example, ["id", " ID ", 5, ""] gives ["id"].
    /// </summary>
    private static string[] GetStringArray(JsonElement element, params string[] names)
    {
        foreach (var name in names)
        {
            if (element.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null)
            {
                if (value.ValueKind == JsonValueKind.String)
                {
                    var text = TrimToNull(value.GetString());
                    return text is null ? Array.Empty<string>() : new[] { text };
                }

                if (value.ValueKind == JsonValueKind.Array)
                {
                    return value.EnumerateArray()
                        .Where(item => item.ValueKind == JsonValueKind.String)
                        .Select(item => TrimToNull(item.GetString()))
                        .Where(text => text is not null)
                        .Cast<string>()
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToArray();
                }
            }
        }

        return Array.Empty<string>();
    }

    /// <summary>
    /// A string is accepted through bool.TryParse, so "True" counts as true. Anything else
    /// unparseable, a number or a missing value gives false.
    /// </summary>
    private static bool GetBool(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return false;
        }

        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String when bool.TryParse(value.GetString(), out var parsed) => parsed,
            _ => false
        };
    }

    private static bool IsAllowedMapperValue(JsonElement value) => value.ValueKind is
        JsonValueKind.Null or JsonValueKind.String or JsonValueKind.Number or JsonValueKind.True
        or JsonValueKind.False or JsonValueKind.Object or JsonValueKind.Array;

    /// <summary>
    /// Callers in this class never pass schemaPath or sourcePath, so they stay null.
    /// </summary>
    private static PipelineDiagnostic Issue(
        PipelineDiagnosticSeverity severity,
        string message,
        string pipelineId,
        int? pipelineIndex,
        string stageId,
        int? stageIndex,
        string field,
        string? schemaPath = null,
        string? sourcePath = null)
        => new(severity, message, pipelineId, pipelineIndex, stageId, stageIndex, field, schemaPath, sourcePath);

    /// <summary>
    /// Whitespace-only text is treated like null, which is how blank settings end up counting as
    /// missing throughout this class.
    /// </summary>
    private static string? TrimToNull(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
