/*
 * Pulls typed values out of an optional JSON-RPC params element and turns bad input into an
 * invalid-params exception. Each getter first passes the raw element through GetParamsObject,
 * which treats a missing element as no parameters and rejects anything but a JSON object. An
 * absent property then yields the caller's default, null or an empty list. A present value must be
 * the exact JSON kind asked for, and integers must fit in an int and lie within the stated range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Talletix.RemoteOps;

internal static class RemoteOpsParameterReader
{
    public static bool GetBoolParam(JsonElement? parameters, string name, bool defaultValue = false)
    {
        var paramsObject = GetParamsObject(parameters);

        // No params object or no such property falls back to the default; a present property is
        // never defaulted, so a wrong type throws below.
        if (paramsObject is not { } obj || !obj.TryGetProperty(name, out var value))
        {
            return defaultValue;
        }

        // Only JSON true or false are accepted; strings and numbers are rejected.
        if (value.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            return value.GetBoolean();
        }

        throw InvalidParams($"Parameter '{name}' must be a boolean.", new { name });
    }

    public static int GetTakeParam(JsonElement? parameters, int defaultValue, int maxValue)
    {
        var paramsObject = GetParamsObject(parameters);

        if (paramsObject is not { } obj || !obj.TryGetProperty("take", out var value))
        {
            return defaultValue;
        }

        // TryGetInt32 fails for fractions and for numbers beyond int range, so 2.5 or 3000000000
        // is reported as not an integer rather than clamped.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var take))
        {
            throw InvalidParams("Parameter 'take' must be an integer.", new { name = "take" });
        }

        // The lower bound is fixed at 1: with maxValue 100, a take of 0 or 101 throws while 100 is
        // returned.
        if (take < 1 || take > maxValue)
        {
            throw InvalidParams($"Parameter 'take' must be between 1 and {maxValue}.", new { name = "take", minimum = 1, maximum = maxValue });
        }

        return take;
    }

    public static int GetIntParam(JsonElement? parameters, string name, int defaultValue, int minValue, int maxValue)
    {
        var paramsObject = GetParamsObject(parameters);

        if (paramsObject is not { } obj || !obj.TryGetProperty(name, out var value))
        {
            return defaultValue;
        }

        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var actual))
        {
            throw InvalidParams($"Parameter '{name}' must be an integer.", new { name });
        }

        // Both bounds are inclusive: with minValue 0 and maxValue 10, both 0 and 10 pass.
        if (actual < minValue || actual > maxValue)
        {
            throw InvalidParams($"Parameter '{name}' must be between {minValue} and {maxValue}.", new { name, minimum = minValue, maximum = maxValue });
        }

        return actual;
    }

    public static int? GetNullableIntParam(JsonElement? parameters, string name, int minValue, int maxValue)
    {
        var paramsObject = GetParamsObject(parameters);

        if (paramsObject is not { } obj || !obj.TryGetProperty(name, out var value))
        {
            return null;
        }

        // An explicit JSON null is treated like an absent property, so callers cannot tell the two
        // apart.
        if (value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var actual))
        {
            throw InvalidParams($"Parameter '{name}' must be an integer.", new { name });
        }

        if (actual < minValue || actual > maxValue)
        {
            throw InvalidParams($"Parameter '{name}' must be between {minValue} and {maxValue}.", new { name, minimum = minValue, maximum = maxValue });
        }

        return actual;
    }

    public static string? GetStringParam(JsonElement? parameters, string name)
    {
        var paramsObject = GetParamsObject(parameters);

        if (paramsObject is not { } obj || !obj.TryGetProperty(name, out var value))
        {
            return null;
        }

        if (value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        if (value.ValueKind != JsonValueKind.String)
        {
            throw InvalidParams($"Parameter '{name}' must be a string.", new { name });
        }

        var text = value.GetString();
        // Empty and whitespace-only strings collapse to null, and other text is trimmed, so "  abc
        // " becomes "abc".
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    public static string GetRequiredStringParam(JsonElement? parameters, string name)
    {
        // Because of that normalisation, absent, null, empty and whitespace-only values all count
        // as missing here.
        var value = GetStringParam(parameters, name);
        if (value is null)
        {
            throw InvalidParams($"Parameter '{name}' is required.", new { name });
        }

        return value;
    }

    public static IReadOnlyList<string> GetStringArrayParam(JsonElement? parameters, string name)
    {
        var paramsObject = GetParamsObject(parameters);

        // Absent and explicit null both give an empty list, never null.
        if (paramsObject is not { } obj || !obj.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return Array.Empty<string>();
        }

        if (value.ValueKind != JsonValueKind.Array)
        {
            throw InvalidParams($"Parameter '{name}' must be an array of strings.", new { name });
        }

        var items = new List<string>();
        foreach (var item in value.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String)
            {
                throw InvalidParams($"Parameter '{name}' must be an array of strings.", new { name });
            }

            var text = item.GetString();
            // Blank entries are dropped rather than rejected.
            if (!string.IsNullOrWhiteSpace(text))
            {
                items.Add(text.Trim());
            }
        }

        // Duplicates are removed and the result is sorted by ordinal, case-sensitive comparison,
        // so ["b","a","b","A"] gives ["A","a","b"].
        return items.Distinct(StringComparer.Ordinal).OrderBy(text => text, StringComparer.Ordinal).ToArray();
    }

    public static IReadOnlyList<int> GetIntArrayParam(JsonElement? parameters, string name)
    {
        var paramsObject = GetParamsObject(parameters);

        if (paramsObject is not { } obj || !obj.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return Array.Empty<int>();
        }

        if (value.ValueKind != JsonValueKind.Array)
        {
            throw InvalidParams($"Parameter '{name}' must be an array of integers.", new { name });
        }

        var items = new List<int>();
        foreach (var item in value.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Number || !item.TryGetInt32(out var number))
            {
                throw InvalidParams($"Parameter '{name}' must be an array of integers.", new { name });
            }

            items.Add(number);
        }

        // Duplicates are dropped and values sorted ascending, so [3,1,3] returns [1,3]; item
        // values get no range check.
        return items.Distinct().OrderBy(number => number).ToArray();
    }

    /// <summary>
    /// Returns quietly when no params object was supplied; otherwise the first property whose name
    /// is not in allowed throws, with that name in the error data.
    /// </summary>
    public static void RejectUnknownParams(JsonElement? parameters, params IReadOnlyCollection<string> allowed)
    {
        var paramsObject = GetParamsObject(parameters);

        if (paramsObject is not { } obj)
        {
            return;
        }

        foreach (var property in obj.EnumerateObject())
        {
            if (!allowed.Contains(property.Name))
            {
                throw InvalidParams($"Parameter '{property.Name}' is not accepted by this method.", new { name = property.Name });
            }
        }
    }

    public static JsonElement? GetParamsObject(JsonElement? parameters)
    {
        // A missing element and a default, Undefined JsonElement both mean no parameters were
        // sent.
        if (parameters is null || parameters.Value.ValueKind == JsonValueKind.Undefined)
        {
            return null;
        }

        // Arrays and scalars are rejected here, so positional params never reach the per-name
        // lookups.
        if (parameters.Value.ValueKind != JsonValueKind.Object)
        {
            throw InvalidParams("JSON-RPC params must be an object when supplied.");
        }

        return parameters;
    }

    /// <summary>
    /// Builds the exception without throwing it; callers write throw InvalidParams(...).
    /// </summary>
    public static RemoteOpsRpcException InvalidParams(string message, object? data = null)
        => new(RemoteOpsErrorCodes.InvalidParams, message, data);
}
