using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Talletix.Scripting;

/// <summary>
/// Converts between database values and script values (numbers as double, dates as ISO text),
/// and builds the quoted names and COPY text the PostgreSQL service uses.
/// </summary>
public static class PostgresScriptValueConverter
{
    public static object? MapValue(object value) => value switch
    {
        null or DBNull => null,
        string or bool or double => value,
        byte or sbyte or short or ushort or int or uint or long or ulong or float or decimal => Convert.ToDouble(value, CultureInfo.InvariantCulture),
        DateTime dt => dt.ToString("o", CultureInfo.InvariantCulture),
        DateTimeOffset dto => dto.ToString("o", CultureInfo.InvariantCulture),
        DateOnly d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        byte[] bytes => Convert.ToBase64String(bytes),
        Array array => array.Cast<object?>().Select(item => item is null ? null : MapValue(item)).ToList(),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString()
    };

    /// <summary>
    /// Null or blank means the public schema.
    /// </summary>
    public static string ResolveSchema(string? schema) => string.IsNullOrWhiteSpace(schema) ? "public" : schema;

    /// <summary>
    /// Quotes the table, and the schema when one is given; without a schema, "s.t" is read as
    /// schema s, table t.
    /// </summary>
    public static string BuildQualifiedTable(string table, string? schema)
    {
        if (string.IsNullOrWhiteSpace(schema))
        {
            var dot = table.IndexOf('.');
            return dot > 0 ? $"{Quote(table[..dot])}.{Quote(table[(dot + 1)..])}" : Quote(table);
        }
        return $"{Quote(schema)}.{Quote(table)}";
    }

    private static string Quote(string name) => $"\"{name.Replace("\"", "\"\"")}\"";

    /// <summary>
    /// The columns of "CREATE INDEX ... USING btree (a, lower(b))": the top-level items inside the
    /// parentheses after USING, unquoted.
    /// </summary>
    public static string[] ExtractColumnsFromIndexDef(string definition)
    {
        var usingAt = definition.IndexOf(" USING ", StringComparison.OrdinalIgnoreCase);
        var start = definition.IndexOf('(', usingAt < 0 ? 0 : usingAt);
        if (start < 0)
            return Array.Empty<string>();
        var columns = new List<string>();
        var current = new StringBuilder();
        var depth = 0;
        for (var i = start + 1; i < definition.Length; i++)
        {
            var c = definition[i];
            if (c == ')' && depth == 0)
                break;
            if (c == ',' && depth == 0)
            {
                columns.Add(current.ToString());
                current.Clear();
                continue;
            }
            depth += c == '(' ? 1 : c == ')' ? -1 : 0;
            current.Append(c);
        }
        columns.Add(current.ToString());
        return columns.Select(c => c.Trim().Trim('"')).Where(c => c.Length > 0).ToArray();
    }

    /// <summary>
    /// One value in COPY text format: \N for null, t/f for booleans, invariant numbers, and
    /// backslash, tab, newline and carriage return escaped.
    /// </summary>
    public static string ToCopyText(object? value) => value switch
    {
        null or DBNull => "\\N",
        bool b => b ? "t" : "f",
        JsonElement json => ToCopyText(FromJson(json)),
        DateTime dt => dt.ToString("o", CultureInfo.InvariantCulture),
        DateTimeOffset dto => dto.ToString("o", CultureInfo.InvariantCulture),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString()!.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r")
    };

    /// <summary>
    /// Splits one COPY text line into values: \N becomes null, escapes are undone, every other
    /// value stays text.
    /// </summary>
    public static object?[] ParseCopyLine(string line) => line.Split('\t')
        .Select(field => field == "\\N" ? null : (object)Unescape(field))
        .ToArray();

    private static string Unescape(string field)
    {
        if (!field.Contains('\\'))
            return field;
        var sb = new StringBuilder(field.Length);
        for (var i = 0; i < field.Length; i++)
        {
            if (field[i] != '\\' || i + 1 == field.Length)
            {
                sb.Append(field[i]);
                continue;
            }
            var next = field[++i];
            sb.Append(next switch { 't' => '\t', 'n' => '\n', 'r' => '\r', 'b' => '\b', 'f' => '\f', 'v' => '\v', _ => next });
        }
        return sb.ToString();
    }

    /// <summary>
    /// Null binds as SQL NULL; JSON values become their plain CLR value.
    /// </summary>
    public static object NormalizeParameterValue(object? value) => value switch
    {
        null => DBNull.Value,
        JsonElement json => FromJson(json) ?? DBNull.Value,
        _ => value
    };

    /// <summary>
    /// JSON scalars become string, double or bool; objects and arrays stay JSON text.
    /// </summary>
    public static object? FromJson(JsonElement json) => json.ValueKind switch
    {
        JsonValueKind.String => json.GetString(),
        JsonValueKind.Number => json.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Null or JsonValueKind.Undefined => null,
        _ => json.GetRawText()
    };
}
