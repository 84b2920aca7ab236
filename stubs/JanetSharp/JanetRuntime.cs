// Stand-in for the JanetSharp package: the runtime, with a reader and a tree-walking evaluator for
// the Janet that Talletix scripts use (literals and collections, def/var/set/fn/defn/let/do, if/
// when/unless/cond/case/and/or, while/for/each/eachk/eachp, try, -> and ->>, and the core
// functions in Core) and host functions registered by name.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace JanetSharp;

public sealed class JanetRuntime : IDisposable
{
    private readonly Env _globals = new(null);

    public JanetRuntime() => Core.Install(_globals);

    /// <summary>Evaluates every top-level form in the global scope and returns the last value.</summary>
    public Janet Eval(string source)
    {
        var result = Janet.Nil;
        foreach (var form in new Reader(source).ReadAll()) result = Evaluator.Eval(form, _globals);
        return result;
    }

    /// <summary>Binds a host function to a global symbol such as g.store.put.</summary>
    public void Register(string name, JanetCallback.CallbackFunc callback) => _globals.Define(name, new Janet(JanetType.CFunction, callback));

    public void Dispose() { }
}

internal abstract record Form;
internal sealed record Lit(Janet Value) : Form;
internal sealed record Sym(string Name) : Form;
/// <summary>Open is '(' for a call, '[' a tuple, '{' a struct, 'T' a table (@{), 'A' an array (@[ or @().</summary>
internal sealed record Seq(char Open, List<Form> Items) : Form;
internal sealed record Closure(Seq Params, List<Form> Body, Env Env);

internal sealed class Env(Env? parent)
{
    private readonly Env? _parent = parent;
    private readonly Dictionary<string, Janet> _vars = new();

    public void Define(string name, Janet value) => _vars[name] = value;

    public Janet Get(string name) => _vars.TryGetValue(name, out var v) ? v
        : _parent != null ? _parent.Get(name) : throw new JanetException($"unknown symbol {name}");

    public void Set(string name, Janet value)
    {
        for (var e = this; e != null; e = e._parent)
            if (e._vars.ContainsKey(name)) { e._vars[name] = value; return; }
        throw new JanetException($"unknown symbol {name}");
    }
}

internal sealed class Reader(string src)
{
    private int _pos;

    public List<Form> ReadAll()
    {
        var forms = new List<Form>();
        while (SkipSpace()) forms.Add(Read());
        return forms;
    }

    private bool SkipSpace()
    {
        while (_pos < src.Length)
        {
            var c = src[_pos];
            if (c == '#') while (_pos < src.Length && src[_pos] != '\n') _pos++;
            else if (char.IsWhiteSpace(c) || c == ',') _pos++;
            else return true;
        }
        return false;
    }

    private char Peek(int ahead) => _pos + ahead < src.Length ? src[_pos + ahead] : '\0';

    private Form Read()
    {
        var c = src[_pos];
        switch (c)
        {
            case '(' or '[' or '{': _pos++; return new Seq(c, ReadUntil(c == '(' ? ')' : c == '[' ? ']' : '}'));
            case '@' when Peek(1) is '(' or '[': _pos += 2; return new Seq('A', ReadUntil(src[_pos - 1] == '(' ? ')' : ']'));
            case '@' when Peek(1) == '{': _pos += 2; return new Seq('T', ReadUntil('}'));
            // An @-prefixed string is read here as a plain string literal. Janet reads @"..." and
            // @`...` as a mutable buffer instead.
            case '@' when Peek(1) is '"' or '`': _pos++; return Read();
            case '"': return new Lit(Janet.From(ReadString()));
            case '`': return new Lit(Janet.From(ReadLongString()));
            case '\'': _pos++; return new Seq('(', [new Sym("quote"), Read()]);
            case ')' or ']' or '}': throw new JanetException($"unexpected closing delimiter {c}");
        }
        var start = _pos;
        while (_pos < src.Length && !char.IsWhiteSpace(src[_pos]) && "()[]{}\"'`,".IndexOf(src[_pos]) < 0) _pos++;
        var token = src[start.._pos];
        if (token is "nil") return new Lit(Janet.Nil);
        if (token is "true" or "false") return new Lit(Janet.From(token == "true"));
        if (token[0] == ':') return new Lit(JanetKeyword.Create(token[1..]));
        // Only decimal forms that double.TryParse accepts become numbers here, so 0xFF or 16rFF
        // falls through and becomes a symbol. Janet's reader parses hexadecimal and radix literals
        // as numbers.
        if ((char.IsDigit(token[0]) || token.Length > 1 && "+-.".Contains(token[0]) && char.IsDigit(token[^1]))
            && double.TryParse(token.Replace("_", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            return new Lit(Janet.From(number));
        return new Sym(token);
    }

    private List<Form> ReadUntil(char close)
    {
        var items = new List<Form>();
        while (true)
        {
            if (!SkipSpace()) throw new JanetException($"unexpected end of source, expected {close}");
            if (src[_pos] == close) { _pos++; return items; }
            items.Add(Read());
        }
    }

    private string ReadString()
    {
        var sb = new StringBuilder();
        for (_pos++; ; _pos++)
        {
            if (_pos >= src.Length) throw new JanetException("unterminated string");
            var c = src[_pos];
            if (c == '"') { _pos++; return sb.ToString(); }
            if (c != '\\') { sb.Append(c); continue; }
            var e = src[++_pos];
            switch (e)
            {
                case 'n': sb.Append('\n'); break;
                case 't': sb.Append('\t'); break;
                case 'r': sb.Append('\r'); break;
                case '0': sb.Append('\0'); break;
                case 'e': sb.Append('\x1b'); break;
                case 'x': sb.Append((char)Convert.ToInt32(src.Substring(_pos + 1, 2), 16)); _pos += 2; break;
                case 'u': sb.Append((char)Convert.ToInt32(src.Substring(_pos + 1, 4), 16)); _pos += 4; break;
                // Any other escape letter is copied as-is here. Janet's parser reports an invalid
                // escape sequence instead.
                default: sb.Append(e); break;
            }
        }
    }

    /// <summary>A `...` string: no escapes, closed by as many backquotes as opened it.</summary>
    private string ReadLongString()
    {
        var start = _pos;
        while (_pos < src.Length && src[_pos] == '`') _pos++;
        var fence = src[start.._pos];
        var end = src.IndexOf(fence, _pos, StringComparison.Ordinal);
        if (end < 0) throw new JanetException("unterminated long string");
        var text = src[_pos..end];
        _pos = end + fence.Length;
        return text;
    }
}

internal static class Evaluator
{
    public static Janet Eval(Form form, Env env) => form switch
    {
        Lit l => l.Value,
        Sym s => env.Get(s.Name),
        Seq { Open: '(' } call => EvalCall(call.Items, env),
        Seq { Open: '[' } t => new JanetTuple(EvalAll(t.Items, env)),
        Seq { Open: 'A' } a => new JanetArray(EvalAll(a.Items, env)),
        Seq d => Core.Dict(d.Open == 'T', EvalAll(d.Items, env)),
        _ => throw new JanetException("cannot evaluate form")
    };

    private static List<Janet> EvalAll(List<Form> forms, Env env) => forms.Select(f => Eval(f, env)).ToList();

    private static Janet EvalCall(List<Form> items, Env env)
    {
        if (items.Count == 0) return new JanetTuple([]);
        if (items[0] is Sym { Name: var name } && Special(name, items, env) is { } result) return result;
        var f = Eval(items[0], env);
        return Apply(f, items.Skip(1).Select(a => Eval(a, env)).ToArray());
    }

    private static Janet Do(List<Form> forms, int start, Env env)
    {
        var result = Janet.Nil;
        for (var i = start; i < forms.Count; i++) result = Eval(forms[i], env);
        return result;
    }

    private static Janet? Special(string name, List<Form> items, Env env)
    {
        switch (name)
        {
            case "quote": return Quote(items[1]);
            // def and var behave identically in this stub, so a later (set x ...) on a def'd name
            // succeeds. Janet treats def bindings as constants and rejects set on them.
            case "def" or "var": { var value = Eval(items[^1], env); Bind(items[1], value, env); return value; }
            case "set": return SetPlace(items[1], Eval(items[2], env), env);
            case "fn": return MakeFn(items, 1, env);
            case "defn": { var f = MakeFn(items, 2, env); env.Define(((Sym)items[1]).Name, f); return f; }
            case "let":
            {
                var scope = new Env(env);
                var bindings = ((Seq)items[1]).Items;
                for (var i = 0; i + 1 < bindings.Count; i += 2) Bind(bindings[i], Eval(bindings[i + 1], scope), scope);
                return Do(items, 2, scope);
            }
            case "do": return Do(items, 1, new Env(env));
            case "if": return Eval(items[1], env).IsTruthy ? Eval(items[2], env) : items.Count > 3 ? Eval(items[3], env) : Janet.Nil;
            case "when": return Eval(items[1], env).IsTruthy ? Do(items, 2, new Env(env)) : Janet.Nil;
            case "unless": return Eval(items[1], env).IsTruthy ? Janet.Nil : Do(items, 2, new Env(env));
            case "cond":
                for (var i = 1; i < items.Count; i += 2)
                {
                    if (i + 1 == items.Count) return Eval(items[i], env);
                    if (Eval(items[i], env).IsTruthy) return Eval(items[i + 1], env);
                }
                return Janet.Nil;
            case "case":
            {
                var value = Eval(items[1], env);
                for (var i = 2; i < items.Count; i += 2)
                {
                    if (i + 1 == items.Count) return Eval(items[i], env);
                    if (Eval(items[i], env).Equals(value)) return Eval(items[i + 1], env);
                }
                return Janet.Nil;
            }
            case "and":
            {
                var result = Janet.True;
                for (var i = 1; i < items.Count && result.IsTruthy; i++) result = Eval(items[i], env);
                return result;
            }
            case "or":
            {
                var result = Janet.Nil;
                for (var i = 1; i < items.Count && !result.IsTruthy; i++) result = Eval(items[i], env);
                return result;
            }
            case "while":
                while (Eval(items[1], env).IsTruthy) Do(items, 2, new Env(env));
                return Janet.Nil;
            case "for":
            {
                var end = Eval(items[3], env).AsNumber();
                for (var i = Eval(items[2], env).AsNumber(); i < end; i++)
                {
                    var scope = new Env(env);
                    Bind(items[1], Janet.From(i), scope);
                    Do(items, 4, scope);
                }
                return Janet.Nil;
            }
            case "each" or "eachk" or "eachp":
                foreach (var value in Core.Iterate(Eval(items[2], env), name))
                {
                    var scope = new Env(env);
                    Bind(items[1], value, scope);
                    Do(items, 3, scope);
                }
                return Janet.Nil;
            case "try":
                try { return Eval(items[1], env); }
                catch (JanetException ex)
                {
                    var handler = ((Seq)items[2]).Items;
                    var scope = new Env(env);
                    if (handler[0] is Seq { Items.Count: > 0 } binding) Bind(binding.Items[0], ex.ErrorValue, scope);
                    return Do(handler, 1, scope);
                }
            case "->" or "->>":
            {
                var acc = items[1];
                foreach (var step in items.Skip(2))
                {
                    var call = step is Seq { Open: '(' } s ? new List<Form>(s.Items) : [step];
                    call.Insert(name == "->" ? 1 : call.Count, acc);
                    acc = new Seq('(', call);
                }
                return Eval(acc, env);
            }
            default: return null;
        }
    }

    /// <summary>
    /// Every bracketed form, whatever its delimiter, quotes to a tuple here. In Janet a quoted
    /// {...} stays a struct, @[...] an array and @{...} a table.
    /// </summary>
    private static Janet Quote(Form form) => form switch
    {
        Lit l => l.Value,
        Sym s => new Janet(JanetType.Symbol, s.Name),
        Seq s => new JanetTuple(s.Items.Select(Quote).ToList()),
        _ => Janet.Nil
    };

    private static Janet SetPlace(Form place, Janet value, Env env)
    {
        if (place is Sym s) env.Set(s.Name, value);
        else if (place is Seq { Open: '(', Items.Count: 2 } p) Core.Put(Eval(p.Items[0], env), Eval(p.Items[1], env), value);
        else throw new JanetException("cannot set this place");
        return value;
    }

    private static Janet MakeFn(List<Form> items, int start, Env env)
    {
        while (items[start] is not Seq { Open: '[' }) start++; // skips a fn name or a defn docstring
        return new Janet(JanetType.Function, new Closure((Seq)items[start], items.Skip(start + 1).ToList(), env));
    }

    /// <summary>Binds a symbol, or destructures a tuple pattern [a b] or a struct pattern {:k v}.</summary>
    private static void Bind(Form pattern, Janet value, Env env)
    {
        switch (pattern)
        {
            case Sym s: env.Define(s.Name, value); break;
            case Seq { Open: '[' } t:
                for (var i = 0; i < t.Items.Count; i++) Bind(t.Items[i], value[Janet.From(i)], env);
                break;
            case Seq { Open: '{' } d:
                for (var i = 0; i + 1 < d.Items.Count; i += 2) Bind(d.Items[i + 1], value[Eval(d.Items[i], env)], env);
                break;
            default: throw new JanetException("cannot bind to this pattern");
        }
    }

    /// <summary>Calls a function; tables, structs, arrays and tuples look up their argument, keywords look themselves up in it.</summary>
    public static Janet Apply(Janet f, Janet[] args)
    {
        switch (f.Value)
        {
            case JanetCallback.CallbackFunc callback:
                // A host exception becomes a Janet error, so (try ...) can catch it.
                try { return callback(args); }
                catch (Exception ex) when (ex is not JanetException and not OperationCanceledException) { throw new JanetException(ex.Message); }
            case Closure c:
            {
                var scope = new Env(c.Env);
                var ps = c.Params.Items;
                int next = 0;
                var optional = false;
                for (var i = 0; i < ps.Count; i++)
                {
                    // Only & and &opt are recognised as parameter markers here. Janet's &keys and
                    // &named would be bound as ordinary parameter names.
                    if (ps[i] is Sym { Name: "&" }) { Bind(ps[i + 1], new JanetTuple(args.Skip(next).ToList()), scope); next = args.Length; break; }
                    if (ps[i] is Sym { Name: "&opt" }) { optional = true; continue; }
                    if (next >= args.Length && !optional) throw new JanetException($"arity mismatch, expected more than {args.Length} arguments");
                    Bind(ps[i], next < args.Length ? args[next++] : Janet.Nil, scope);
                }
                if (next < args.Length) throw new JanetException($"arity mismatch, {args.Length} arguments is too many");
                return Do(c.Body, 0, scope);
            }
        }
        if (f.Type is JanetType.Table or JanetType.Struct or JanetType.Array or JanetType.Tuple && args.Length > 0)
            return f[args[0]] is { Type: not JanetType.Nil } found ? found : args.Length > 1 ? args[1] : Janet.Nil;
        if (f.Type == JanetType.Keyword && args.Length > 0) return args[0][f];
        throw new JanetException($"{f.Describe()} is not callable");
    }
}

/// <summary>The core functions available to every script.</summary>
internal static class Core
{
    public static void Install(Env env)
    {
        void Def(string name, Func<Janet[], Janet> f) =>
            env.Define(name, new Janet(JanetType.CFunction, (JanetCallback.CallbackFunc)(a => f(a.ToArray()))));
        static Janet Num(double d) => Janet.From(d);

        Def("+", a => Num(a.Sum(x => x.AsNumber())));
        Def("-", a => Num(a.Length == 1 ? -a[0].AsNumber() : a.Skip(1).Aggregate(a[0].AsNumber(), (s, x) => s - x.AsNumber())));
        Def("*", a => Num(a.Aggregate(1.0, (s, x) => s * x.AsNumber())));
        Def("/", a => Num(a.Length == 1 ? 1 / a[0].AsNumber() : a.Skip(1).Aggregate(a[0].AsNumber(), (s, x) => s / x.AsNumber())));
        Def("%", a => Num(a[0].AsNumber() % a[1].AsNumber()));
        Def("inc", a => Num(a[0].AsNumber() + 1));
        Def("dec", a => Num(a[0].AsNumber() - 1));
        Def("=", a => Janet.From(a.All(x => x.Equals(a[0]))));
        Def("not=", a => Janet.From(!a.All(x => x.Equals(a[0]))));
        Def("<", a => Ordered(a, c => c < 0));
        Def(">", a => Ordered(a, c => c > 0));
        Def("<=", a => Ordered(a, c => c <= 0));
        Def(">=", a => Ordered(a, c => c >= 0));
        Def("not", a => Janet.From(!a[0].IsTruthy));
        Def("nil?", a => Janet.From(a[0].Type == JanetType.Nil));
        Def("type", a => JanetKeyword.Create(a[0].Type.ToString().ToLowerInvariant()));
        Def("length", a => Num(Length(a[0])));
        Def("empty?", a => Janet.From(Length(a[0]) == 0));
        Def("get", Get);
        Def("in", Get);
        Def("put", a => Put(a[0], a[1], a[2]));
        Def("array", a => new JanetArray(a.ToList()));
        Def("tuple", a => new JanetTuple(a.ToList()));
        Def("table", a => Dict(true, a.ToList()));
        Def("struct", a => Dict(false, a.ToList()));
        Def("array/push", a => { var array = a[0].AsArray(); foreach (var x in a.Skip(1)) array.Add(x); return array; });
        Def("keys", a => new JanetArray(Iterate(a[0], "eachk").ToList()));
        Def("values", a => new JanetArray(Iterate(a[0], "each").ToList()));
        Def("pairs", a => new JanetArray(Iterate(a[0], "eachp").ToList()));
        Def("string", a => Janet.From(string.Concat(a.Select(x => x.ToString()))));
        Def("string/join", a => Janet.From(string.Join(a.Length > 1 ? a[1].AsString()! : "", Iterate(a[0], "each").Select(x => x.AsString()!))));
        Def("string/split", a => new JanetArray(a[1].AsString()!.Split(a[0].AsString()!).Select(s => Janet.From(s)).ToList()));
        Def("string/format", a => Janet.From(Format(a)));
        Def("print", a => { Console.WriteLine(string.Concat(a.Select(x => x.ToString()))); return Janet.Nil; });
        Def("error", a => throw new JanetException(a.Length > 0 ? a[0] : Janet.Nil));
        // This map walks exactly one collection. Janet's map accepts several collections and
        // passes one element of each to the function.
        Def("map", a => new JanetArray(Iterate(a[1], "each").Select(x => Evaluator.Apply(a[0], [x])).ToList()));
        Def("filter", a => new JanetArray(Iterate(a[1], "each").Where(x => Evaluator.Apply(a[0], [x]).IsTruthy).ToList()));
        Def("reduce", a => Iterate(a[2], "each").Aggregate(a[1], (acc, x) => Evaluator.Apply(a[0], [acc, x])));
    }

    public static Janet Dict(bool table, List<Janet> kvs)
    {
        if (kvs.Count % 2 != 0) throw new JanetException("expected an even number of keys and values");
        var entries = new Dictionary<Janet, Janet>();
        for (var i = 0; i < kvs.Count; i += 2)
            if (kvs[i + 1].Type != JanetType.Nil) entries[kvs[i]] = kvs[i + 1];
        return table ? new JanetTable(entries) : new JanetStruct(entries);
    }

    /// <summary>Values (each), keys or indices (eachk), or [key value] tuples (eachp) of a collection.</summary>
    public static IEnumerable<Janet> Iterate(Janet ds, string mode) => ds.Value switch
    {
        JanetSequence s => s.Select((v, i) => mode == "each" ? v : mode == "eachk" ? Janet.From(i) : new JanetTuple([Janet.From(i), v])),
        JanetDictionary d => d.Select(p => mode == "each" ? p.Value : mode == "eachk" ? p.Key : new JanetTuple([p.Key, p.Value])),
        _ => throw new JanetException($"cannot iterate {ds.Describe()}")
    };

    public static Janet Put(Janet ds, Janet key, Janet value)
    {
        if (ds.Value is JanetTable table) table[key] = value;
        else if (ds.Value is JanetArray array)
        {
            var index = (int)key.AsNumber();
            while (array.Count <= index) array.Add(Janet.Nil);
            array.Items[index] = value;
        }
        else throw new JanetException($"cannot put into {ds.Describe()}");
        return ds;
    }

    private static Janet Get(Janet[] a) => a[0][a[1]] is { Type: not JanetType.Nil } found ? found : a.Length > 2 ? a[2] : Janet.Nil;

    /// <summary>
    /// A string's length here counts UTF-16 chars. Janet strings are byte sequences, so length
    /// there counts UTF-8 bytes, and the two differ for non-ASCII text.
    /// </summary>
    private static int Length(Janet x) => x.Value switch
    {
        string s => s.Length,
        JanetSequence s => s.Count,
        JanetDictionary d => d.Count,
        _ => throw new JanetException($"cannot get the length of {x.Describe()}")
    };

    private static Janet Ordered(Janet[] a, Func<int, bool> holds)
    {
        for (var i = 0; i + 1 < a.Length; i++)
        {
            var c = a[i].Type == JanetType.Number && a[i + 1].Type == JanetType.Number
                ? a[i].AsNumber().CompareTo(a[i + 1].AsNumber())
                : string.CompareOrdinal(a[i].AsString()!, a[i + 1].AsString()!);
            if (!holds(c)) return Janet.False;
        }
        return Janet.True;
    }

    /// <summary>string/format with %s %d %f %g %x %v %q %p and %%, honouring a precision such as %.2f.</summary>
    private static string Format(Janet[] a)
    {
        var next = 1;
        // Only an optional precision is understood, not flags or width. A spec such as %5d does
        // not match the pattern and stays literal in the output, where Janet's string/format would
        // pad it.
        return Regex.Replace(a[0].AsString()!, @"%(?:\.(\d+))?([sdifgxvqp%])", m =>
        {
            if (m.Groups[2].Value == "%") return "%";
            var v = a[next++];
            var precision = m.Groups[1].Success ? m.Groups[1].Value : "6";
            return m.Groups[2].Value switch
            {
                "d" or "i" => ((long)v.AsNumber()).ToString(CultureInfo.InvariantCulture),
                "f" => v.AsNumber().ToString("F" + precision, CultureInfo.InvariantCulture),
                "g" => Janet.FormatNumber(v.AsNumber()),
                "x" => ((long)v.AsNumber()).ToString("x"),
                "s" => v.ToString(),
                _ => v.Describe()
            };
        });
    }
}
