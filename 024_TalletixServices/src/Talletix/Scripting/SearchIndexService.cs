using Lucene.Net.Analysis.Standard;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Store;
using Lucene.Net.Util;

namespace Talletix.Scripting;

/// <summary>
/// Lucene.Net index kept in one workspace folder. Every change is committed at once, so readers
/// and a later process see it.
/// </summary>
public sealed class SearchIndexService : ISearchIndexService, IDisposable
{
    private const LuceneVersion Version = LuceneVersion.LUCENE_48;
    private const string KeyField = "_key";
    private const string CollectionField = "_collection";

    private readonly FSDirectory _directory;
    private readonly StandardAnalyzer _analyzer = new(Version);
    private readonly IndexWriter _writer;
    private readonly object _gate = new();

    public SearchIndexService(string indexPath)
    {
        System.IO.Directory.CreateDirectory(indexPath);
        _directory = FSDirectory.Open(indexPath);
        _writer = new IndexWriter(_directory, new IndexWriterConfig(Version, _analyzer) { OpenMode = OpenMode.CREATE_OR_APPEND });
        _writer.Commit();
    }

    public void IndexDocument(Dictionary<string, string> fields)
    {
        // A document without a key gets a fresh one, so it can never replace another.
        var key = fields.TryGetValue(KeyField, out var k) && !string.IsNullOrWhiteSpace(k) ? k : Guid.NewGuid().ToString("N");
        var doc = new Document { new StringField(KeyField, key, Field.Store.YES) };
        if (fields.TryGetValue(CollectionField, out var collection) && !string.IsNullOrWhiteSpace(collection))
            doc.Add(new StringField(CollectionField, collection, Field.Store.YES));
        foreach (var (name, value) in fields)
        {
            if (name is KeyField or CollectionField || value is null) continue;
            doc.Add(new TextField(name, value, Field.Store.YES));
        }
        lock (_gate)
        {
            _writer.UpdateDocument(new Term(KeyField, key), doc);
            _writer.Commit();
        }
    }

    public List<SearchResult> Search(string queryString, int limit = 20, int offset = 0, string? collection = null, string[]? fields = null)
    {
        if (limit <= 0) return [];
        offset = Math.Max(0, offset);
        lock (_gate)
        {
            using var reader = DirectoryReader.Open(_writer, true);
            var searchFields = fields is { Length: > 0 } ? fields : TextFieldNames(reader);
            if (searchFields.Length == 0) return [];
            var parsed = new MultiFieldQueryParser(Version, searchFields, _analyzer).Parse(queryString);
            var searcher = new IndexSearcher(reader);
            var top = searcher.Search(InCollection(parsed, collection), offset + limit);
            return top.ScoreDocs.Skip(offset).Select(hit => ToResult(searcher.Doc(hit.Doc), hit.Score)).ToList();
        }
    }

    public void DeleteDocument(string key) => Delete(new Term(KeyField, key));

    public void DeleteByCollection(string collection) => Delete(new Term(CollectionField, collection));

    public int Count(string? collection)
    {
        lock (_gate)
        {
            using var reader = DirectoryReader.Open(_writer, true);
            if (collection is null) return reader.NumDocs;
            return new IndexSearcher(reader).Search(new TermQuery(new Term(CollectionField, collection)), 1).TotalHits;
        }
    }

    public IEnumerable<string> GetCollections()
    {
        lock (_gate)
        {
            using var reader = DirectoryReader.Open(_writer, true);
            var names = new List<string>();
            var terms = MultiFields.GetTerms(reader, CollectionField);
            if (terms is null) return names;
            var liveDocs = MultiFields.GetLiveDocs(reader);
            var termsEnum = terms.GetEnumerator();
            while (termsEnum.MoveNext())
            {
                // Terms of deleted documents stay until a merge; keep only those still in use.
                var docs = termsEnum.Docs(liveDocs, null);
                if (docs.NextDoc() != DocIdSetIterator.NO_MORE_DOCS) names.Add(termsEnum.Term.Utf8ToString());
            }
            return names;
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _writer.DeleteAll();
            _writer.Commit();
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _writer.Dispose();
            _directory.Dispose();
            _analyzer.Dispose();
        }
    }

    private void Delete(Term term)
    {
        lock (_gate)
        {
            _writer.DeleteDocuments(term);
            _writer.Commit();
        }
    }

    private static Query InCollection(Query query, string? collection)
    {
        if (string.IsNullOrEmpty(collection)) return query;
        return new BooleanQuery
        {
            { query, Occur.MUST },
            { new TermQuery(new Term(CollectionField, collection)), Occur.MUST },
        };
    }

    private static string[] TextFieldNames(IndexReader reader) =>
        MultiFields.GetIndexedFields(reader).Where(name => name is not KeyField and not CollectionField).ToArray();

    private static SearchResult ToResult(Document doc, float score)
    {
        var fields = doc.Fields
            .Where(field => field.Name is not KeyField and not CollectionField)
            .GroupBy(field => field.Name)
            .ToDictionary(group => group.Key, group => group.First().GetStringValue());
        return new SearchResult(doc.Get(KeyField), doc.Get(CollectionField), score, fields);
    }
}
