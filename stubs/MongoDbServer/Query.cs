/*
 * Evaluates filters, sorts, projections, updates and $group stages on in-memory documents;
 * matching, sorting and $min/$max all resolve dotted paths with Get and order values with Compare.
 */
using System.Text.RegularExpressions;
using MongoDB.Bson;

namespace Talletix.Stubs.MongoDb;

/// <summary>
/// The query language subset: filters, sort, projection, update operators and $group.
/// </summary>
public static class Query
{
    public static BsonValue? Get(BsonDocument doc, string path)
    {
        BsonValue? current = doc;
        foreach (var part in path.Split('.'))
            current = current is BsonDocument d && d.TryGetValue(part, out var next) ? next : null;
        return current;
    }

    /// <summary>
    /// Numbers compare by value whatever their BSON type; other values by BSON ordering.
    /// </summary>
    public static int Compare(BsonValue? a, BsonValue? b)
    {
        if (a is { IsNumeric: true } && b is { IsNumeric: true })
            return a.ToDouble().CompareTo(b.ToDouble());
        // Mixed types order by BSON type here, so $gt or $lt can match a value of another type,
        // which MongoDB's type bracketing excludes.
        return (a ?? BsonNull.Value).CompareTo(b ?? BsonNull.Value);
    }

    private static bool Equal(BsonValue? value, BsonValue expected)
        => Compare(value ?? BsonNull.Value, expected) == 0 || value is BsonArray array && array.Any(item => Compare(item, expected) == 0);

    public static bool Matches(BsonDocument doc, BsonDocument filter) => filter.All(element => element.Name switch
    {
        "$and" => element.Value.AsBsonArray.All(f => Matches(doc, f.AsBsonDocument)),
        "$or" => element.Value.AsBsonArray.Any(f => Matches(doc, f.AsBsonDocument)),
        "$nor" => !element.Value.AsBsonArray.Any(f => Matches(doc, f.AsBsonDocument)),
        _ => MatchesField(Get(doc, element.Name), element.Value)
    });

    private static bool MatchesField(BsonValue? value, BsonValue condition)
    {
        if (condition is not BsonDocument ops || ops.ElementCount == 0 || !ops.GetElement(0).Name.StartsWith('$'))
            return Equal(value, condition);
        // Range operators compare an array field as a whole, whereas MongoDB matches when any
        // element satisfies them.
        return ops.All(op => op.Name switch
        {
            "$eq" => Equal(value, op.Value),
            "$ne" => !Equal(value, op.Value),
            "$gt" => value is not null && Compare(value, op.Value) > 0,
            "$gte" => value is not null && Compare(value, op.Value) >= 0,
            "$lt" => value is not null && Compare(value, op.Value) < 0,
            "$lte" => value is not null && Compare(value, op.Value) <= 0,
            "$in" => op.Value.AsBsonArray.Any(v => Equal(value, v)),
            "$nin" => !op.Value.AsBsonArray.Any(v => Equal(value, v)),
            "$exists" => (value is not null) == op.Value.ToBoolean(),
            "$regex" => value is BsonString s && Regex.IsMatch(s.Value, op.Value.ToString()!, ops.GetValue("$options", "").AsString.Contains('i') ? RegexOptions.IgnoreCase : RegexOptions.None),
            "$options" => true,
            "$not" => !MatchesField(value, op.Value),
            _ => throw new NotSupportedException($"Unsupported query operator {op.Name}")
        });
    }

    public static IEnumerable<BsonDocument> Sort(IEnumerable<BsonDocument> docs, BsonDocument sort)
    {
        var list = docs.ToList();
        list.Sort((x, y) =>
        {
            foreach (var key in sort)
            {
                var c = Compare(Get(x, key.Name), Get(y, key.Name)) * (key.Value.ToInt32() < 0 ? -1 : 1);
                if (c != 0) return c;
            }
            return 0;
        });
        return list;
    }

    /// <summary>
    /// Inclusion ({a: 1}, _id kept unless excluded) or exclusion ({a: 0}).
    /// </summary>
    public static BsonDocument Project(BsonDocument doc, BsonDocument projection)
    {
        var inclusive = projection.Any(p => p.Name != "_id" && p.Value.ToBoolean());
        if (!inclusive)
            return new BsonDocument(doc.Where(e => !projection.Contains(e.Name)));
        return new BsonDocument(doc.Where(e => e.Name == "_id" ? projection.GetValue("_id", 1).ToBoolean() : projection.Contains(e.Name) && projection[e.Name].ToBoolean()));
    }

    /// <summary>
    /// Applies $set, $unset, $inc and $push, or replaces the document (keeping _id) when the
    /// update has no operators. The input document is not changed.
    /// </summary>
    public static BsonDocument Apply(BsonDocument doc, BsonDocument update)
    {
        var result = doc.DeepClone().AsBsonDocument;
        if (update.ElementCount == 0 || !update.GetElement(0).Name.StartsWith('$'))
        {
            var replaced = new BsonDocument(update.Where(e => e.Name != "_id"));
            if (result.TryGetValue("_id", out var id))
                replaced.InsertAt(0, new BsonElement("_id", id));
            return replaced;
        }
        foreach (var op in update)
        {
            foreach (var field in op.Value.AsBsonDocument)
            {
                switch (op.Name)
                {
                    // A dotted name sets or removes a top-level field of that literal name,
                    // whereas MongoDB treats it as a path into nested documents.
                    case "$set": result[field.Name] = field.Value; break;
                    case "$unset": result.Remove(field.Name); break;
                    case "$inc":
                        var current = result.GetValue(field.Name, 0);
                        // An Int64 operand yields a double here, whereas MongoDB keeps a 64-bit
                        // integer.
                        result[field.Name] = current.IsInt32 && field.Value.IsInt32 ? current.AsInt32 + field.Value.AsInt32 : (BsonValue)(current.ToDouble() + field.Value.ToDouble());
                        break;
                    case "$push":
                        if (!result.TryGetValue(field.Name, out var array)) result[field.Name] = array = new BsonArray();
                        array.AsBsonArray.Add(field.Value);
                        break;
                    default: throw new NotSupportedException($"Unsupported update operator {op.Name}");
                }
            }
        }
        return result;
    }

    private static BsonValue Evaluate(BsonDocument doc, BsonValue expression) => expression switch
    {
        BsonString s when s.Value.StartsWith('$') => Get(doc, s.Value[1..]) ?? BsonNull.Value,
        BsonDocument d => new BsonDocument(d.Select(e => new BsonElement(e.Name, Evaluate(doc, e.Value)))),
        _ => expression
    };

    /// <summary>
    /// $group with an _id expression and $sum, $avg, $min, $max, $first, $last, $push, $count.
    /// </summary>
    public static IEnumerable<BsonDocument> Group(IEnumerable<BsonDocument> docs, BsonDocument group)
    {
        var groups = new List<(BsonValue Key, List<BsonDocument> Docs)>();
        foreach (var doc in docs)
        {
            var key = Evaluate(doc, group.GetValue("_id", BsonNull.Value));
            var existing = groups.FindIndex(g => g.Key.Equals(key));
            if (existing < 0) groups.Add((key, new List<BsonDocument> { doc }));
            else groups[existing].Docs.Add(doc);
        }
        foreach (var (key, members) in groups)
        {
            var result = new BsonDocument("_id", key);
            foreach (var field in group.Where(e => e.Name != "_id"))
            {
                var acc = field.Value.AsBsonDocument.GetElement(0);
                var values = members.Select(d => Evaluate(d, acc.Value)).ToList();
                var numbers = values.Where(v => v.IsNumeric).ToList();
                result[field.Name] = acc.Name switch
                {
                    "$sum" => numbers.All(v => v.IsInt32) ? numbers.Sum(v => v.AsInt32) : (BsonValue)numbers.Sum(v => v.ToDouble()),
                    "$avg" => numbers.Count == 0 ? BsonNull.Value : numbers.Average(v => v.ToDouble()),
                    "$min" => values.Where(v => !v.IsBsonNull).OrderBy(v => v, Comparer<BsonValue>.Create(Compare)).FirstOrDefault() ?? BsonNull.Value,
                    "$max" => values.Where(v => !v.IsBsonNull).OrderBy(v => v, Comparer<BsonValue>.Create(Compare)).LastOrDefault() ?? BsonNull.Value,
                    "$first" => values.FirstOrDefault() ?? BsonNull.Value,
                    "$last" => values.LastOrDefault() ?? BsonNull.Value,
                    "$push" => new BsonArray(values),
                    "$count" => members.Count,
                    _ => throw new NotSupportedException($"Unsupported accumulator {acc.Name}")
                };
            }
            yield return result;
        }
    }
}
