// Stand-in for the JanetSharp package: Janet values and their collection wrappers.
using System.Collections;
using System.Globalization;

namespace JanetSharp;

public enum JanetType { Nil, Boolean, Number, String, Symbol, Keyword, Array, Tuple, Table, Struct, Function, CFunction }

/// <summary>One Janet value. Strings, symbols and keywords hold their text; collections hold their wrapper.</summary>
public readonly struct Janet : IEquatable<Janet>
{
    internal Janet(JanetType type, object? value) { Type = type; Value = value; }

    public JanetType Type { get; }
    internal object? Value { get; }

    public static Janet Nil => default;
    public static Janet True => new(JanetType.Boolean, true);
    public static Janet False => new(JanetType.Boolean, false);
    public static Janet From(bool value) => new(JanetType.Boolean, value);
    public static Janet From(double value) => new(JanetType.Number, value);
    public static Janet From(string? value) => value == null ? Nil : new(JanetType.String, value);

    public static implicit operator Janet(string value) => From(value);
    public static implicit operator Janet(bool value) => From(value);
    public static implicit operator Janet(JanetArray value) => new(JanetType.Array, value);
    public static implicit operator Janet(JanetTuple value) => new(JanetType.Tuple, value);
    public static implicit operator Janet(JanetTable value) => new(JanetType.Table, value);
    public static implicit operator Janet(JanetStruct value) => new(JanetType.Struct, value);

    internal bool IsTruthy => Type != JanetType.Nil && !(Type == JanetType.Boolean && !(bool)Value!);

    /// <summary>The text of a string, symbol or keyword; null for nil.</summary>
    public string? AsString() => Type is JanetType.String or JanetType.Symbol or JanetType.Keyword or JanetType.Nil
        ? (string?)Value : throw new JanetException($"expected string, got {Describe()}");
    public double AsNumber() => Type == JanetType.Number ? (double)Value! : throw new JanetException($"expected number, got {Describe()}");
    public bool AsBoolean() => Type == JanetType.Boolean ? (bool)Value! : throw new JanetException($"expected boolean, got {Describe()}");
    public JanetArray AsArray() => Value as JanetArray ?? throw new JanetException($"expected array, got {Describe()}");
    public JanetTuple AsTuple() => Value as JanetTuple ?? throw new JanetException($"expected tuple, got {Describe()}");
    public JanetTable AsTable() => Value as JanetTable ?? throw new JanetException($"expected table, got {Describe()}");
    public JanetStruct AsStruct() => Value as JanetStruct ?? throw new JanetException($"expected struct, got {Describe()}");

    /// <summary>Looks a key up in a table or struct, or an index in an array or tuple; nil when absent.</summary>
    public Janet this[Janet key] => Value switch
    {
        JanetDictionary d => d[key],
        JanetSequence s when key.Type == JanetType.Number => (int)key.AsNumber() is var i && i >= 0 && i < s.Count ? s[i] : Nil,
        _ => Nil
    };

    public bool ContainsKey(Janet key) => Value is JanetDictionary d && d.ContainsKey(key);

    /// <summary>
    /// Arrays, tuples, tables and structs are equal only when they are the same instance, whereas
    /// Janet compares tuples and structs by their contents, so two tuples with equal items are
    /// different table keys in this stub.
    /// </summary>
    public bool Equals(Janet other) => Type == other.Type && (Value is null || Value is string or double or bool
        ? Equals(Value, other.Value) : ReferenceEquals(Value, other.Value));
    public override bool Equals(object? obj) => obj is Janet j && Equals(j);
    public override int GetHashCode() => HashCode.Combine(Type, Value is string or double or bool ? Value : Value is null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Value));

    /// <summary>Strings as their text; everything else as Janet prints it.</summary>
    public override string ToString() => Type == JanetType.String ? (string)Value! : Describe();

    internal string Describe() => Type switch
    {
        JanetType.Nil => "nil",
        JanetType.Boolean => (bool)Value! ? "true" : "false",
        JanetType.Number => FormatNumber((double)Value!),
        JanetType.String => "\"" + ((string)Value!).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"",
        JanetType.Keyword => ":" + Value,
        JanetType.Symbol => (string)Value!,
        JanetType.Array => "@[" + string.Join(" ", ((JanetArray)Value!).Select(v => v.Describe())) + "]",
        JanetType.Tuple => "(" + string.Join(" ", ((JanetTuple)Value!).Select(v => v.Describe())) + ")",
        JanetType.Table or JanetType.Struct => (Type == JanetType.Table ? "@{" : "{")
            + string.Join(" ", ((JanetDictionary)Value!).Select(p => p.Key.Describe() + " " + p.Value.Describe())) + "}",
        _ => "<function>"
    };

    internal static string FormatNumber(double d) => d == Math.Floor(d) && Math.Abs(d) < 1e15
        ? ((long)d).ToString(CultureInfo.InvariantCulture) : d.ToString("R", CultureInfo.InvariantCulture);
}

public static class JanetKeyword
{
    public static Janet Create(string name) => new(JanetType.Keyword, name);
}

/// <summary>An array or tuple.</summary>
public abstract class JanetSequence(List<Janet> items) : IEnumerable<Janet>, IDisposable
{
    internal List<Janet> Items { get; } = items;
    public int Count => Items.Count;
    public Janet this[int index] => Items[index];
    public IEnumerator<Janet> GetEnumerator() => Items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    public void Dispose() { }
}

public sealed class JanetArray(List<Janet> items) : JanetSequence(items)
{
    public static JanetArray Create(int capacity) => new(new List<Janet>(capacity));
    public void Add(Janet value) => Items.Add(value);
}

public sealed class JanetTuple(List<Janet> items) : JanetSequence(items);

/// <summary>A table or struct; a nil value means the key is absent.</summary>
public abstract class JanetDictionary(Dictionary<Janet, Janet> entries) : IEnumerable<KeyValuePair<Janet, Janet>>, IDisposable
{
    internal Dictionary<Janet, Janet> Entries { get; } = entries;
    public int Count => Entries.Count;
    public bool ContainsKey(Janet key) => Entries.ContainsKey(key);
    public Janet this[Janet key] => Entries.TryGetValue(key, out var v) ? v : Janet.Nil;
    public IEnumerator<KeyValuePair<Janet, Janet>> GetEnumerator() => Entries.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    public void Dispose() { }
}

public sealed class JanetTable(Dictionary<Janet, Janet> entries) : JanetDictionary(entries)
{
    public static JanetTable Create(int capacity) => new(new Dictionary<Janet, Janet>(capacity));

    public new Janet this[Janet key]
    {
        get => base[key];
        set { if (value.Type == JanetType.Nil) Entries.Remove(key); else Entries[key] = value; }
    }
}

public sealed class JanetStruct(Dictionary<Janet, Janet> entries) : JanetDictionary(entries);

public static class JanetCallback
{
    /// <summary>A host function callable from Janet.</summary>
    public delegate Janet CallbackFunc(ReadOnlySpan<Janet> args);
}

/// <summary>A Janet error; ErrorValue is the value passed to (error ...), or the message.</summary>
public class JanetException : Exception
{
    public JanetException(string message) : base(message) => ErrorValue = Janet.From(message);
    public JanetException(Janet errorValue) : base(errorValue.ToString()) => ErrorValue = errorValue;
    public Janet ErrorValue { get; }
}
