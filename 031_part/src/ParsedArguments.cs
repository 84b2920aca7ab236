/// <summary>
/// Splits command-line tokens, starting at a given index, into positional values and "--name value"
/// options, where each option name gathers every value given for it in order. The accessor methods
/// then check counts and formats and throw ArgumentException on bad input. RequireOnly rejects
/// unknown names and repeated options, with "classify" as the only name allowed to repeat.
/// </summary>
internal sealed class ParsedArguments
{
    private readonly IReadOnlyList<string> positional;
    private readonly IReadOnlyDictionary<string, IReadOnlyList<string>> values;

    public ParsedArguments(IReadOnlyList<string> positional, IReadOnlyDictionary<string, IReadOnlyList<string>> values)
    {
        this.positional = positional;
        this.values = values;
    }

    public static ParsedArguments Parse(string[] args, int start)
    {
        var positional = new List<string>();
        var valuesByName = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        for (var index = start; index < args.Length; index++)
        {
            var argument = args[index];
            if (!argument.StartsWith("--", StringComparison.Ordinal))
            {
                positional.Add(argument);
                continue;
            }
            var name = argument[2..];
            // Every option needs exactly one value: a bare "--", an option as the last token, or
            // one followed by another "--" token all throw.
            if (string.IsNullOrEmpty(name) || index + 1 >= args.Length || args[index + 1].StartsWith("--", StringComparison.Ordinal))
                throw new ArgumentException($"Option {argument} requires one value.");
            if (!valuesByName.TryGetValue(name, out var list)) valuesByName.Add(name, list = []);
            // The pre-increment consumes the value token so the loop skips it. For example, "--out
            // a --out b" gives out → [a, b].
            list.Add(args[++index]);
        }
        return new ParsedArguments(positional, valuesByName.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<string>)pair.Value, StringComparer.Ordinal));
    }

    public string SinglePositional(string description)
    {
        if (positional.Count != 1) throw new ArgumentException($"The command requires exactly one {description}.");
        return positional[0];
    }

    public string Required(string name)
    {
        // Also fails when the option was repeated or its value is only whitespace.
        if (!values.TryGetValue(name, out var list) || list.Count != 1 || string.IsNullOrWhiteSpace(list[0]))
            throw new ArgumentException($"--{name} is required exactly once.");
        return list[0];
    }

    public Uri RequiredUri(string name)
    {
        if (!Uri.TryCreate(Required(name), UriKind.Absolute, out var uri))
            throw new ArgumentException($"--{name} must be one absolute URI.");
        return uri;
    }

    /// <summary>
    /// An option that is present but repeated or blank throws through Required rather than yielding
    /// null.
    /// </summary>
    public string? Optional(string name) => values.ContainsKey(name) ? Required(name) : null;

    public int OptionalInt(string name, int defaultValue, int minimum, int maximum)
    {
        if (!values.TryGetValue(name, out var list))
            return defaultValue;
        // Both bounds are inclusive, so with minimum 1 and maximum 10, "10" passes and "0" or "11"
        // throws.
        if (list.Count != 1 || !int.TryParse(list[0], out var value) || value < minimum || value > maximum)
            throw new ArgumentException($"--{name} must be between {minimum} and {maximum}.");
        return value;
    }

    public IReadOnlyDictionary<string, string>? ClassificationOverrides()
    {
        if (!values.TryGetValue("classify", out var list))
            return null;
        var overrides = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var entry in list)
        {
            // Splitting at the last '=' lets the path contain '=': "a=b=c" maps "a=b" to "c". An
            // empty path, an empty kind or a repeated path throws.
            var separator = entry.LastIndexOf('=');
            if (separator <= 0 || separator == entry.Length - 1 || !overrides.TryAdd(entry[..separator], entry[(separator + 1)..]))
                throw new ArgumentException("Each --classify value must be one unique canonical path=deployable-kind mapping.");
        }
        return overrides;
    }

    public void RequireOnly(params string[] allowed)
    {
        var permitted = allowed.ToHashSet(StringComparer.Ordinal);
        var unknown = values.Keys.FirstOrDefault(key => !permitted.Contains(key));
        if (unknown is not null) throw new ArgumentException($"Unknown option --{unknown}.");
        foreach (var pair in values)
            if (pair.Key != "classify" && pair.Value.Count != 1)
                throw new ArgumentException($"Option --{pair.Key} may be supplied only once.");
    }
}
