// Stand-in for AvalonEdit (ICSharpCode.AvalonEdit): the text document with its line index,
// segments and change events.
using System.Text;

namespace ICSharpCode.AvalonEdit.Document;

public interface ISegment
{
    int Offset { get; }
    int Length { get; }
    int EndOffset { get; }
}

public class TextSegment : ISegment
{
    public int StartOffset { get; set; }
    public int Length { get; set; }
    public int EndOffset { get => StartOffset + Length; set => Length = value - StartOffset; }
    int ISegment.Offset => StartOffset;
}

public readonly record struct TextLocation(int Line, int Column);

public sealed class DocumentLine : ISegment
{
    internal DocumentLine(TextDocument document, int number, int offset, int length, int delimiter)
    {
        Document = document; LineNumber = number; Offset = offset; Length = length; DelimiterLength = delimiter;
    }

    TextDocument Document { get; }
    public int LineNumber { get; }
    public int Offset { get; }
    public int Length { get; }
    public int DelimiterLength { get; }
    public int TotalLength => Length + DelimiterLength;
    public int EndOffset => Offset + Length;
    public DocumentLine? NextLine => LineNumber < Document.LineCount ? Document.GetLineByNumber(LineNumber + 1) : null;
    public DocumentLine? PreviousLine => LineNumber > 1 ? Document.GetLineByNumber(LineNumber - 1) : null;
}

public class DocumentChangeEventArgs(int offset, string removedText, string insertedText) : EventArgs
{
    public int Offset { get; } = offset;
    public string RemovedText { get; } = removedText;
    public string InsertedText { get; } = insertedText;
    public int RemovalLength => RemovedText.Length;
    public int InsertionLength => InsertedText.Length;
}

/// <summary>A checkpoint of a document's text: every change after it makes a newer version.</summary>
public interface ITextSourceVersion
{
    bool BelongsToSameDocumentAs(ITextSourceVersion other);

    /// <summary>Negative when this version is older than other, 0 when both are the same version, positive when newer.</summary>
    int CompareAge(ITextSourceVersion other);
}

public sealed class TextDocument
{
    readonly StringBuilder _text = new();
    List<DocumentLine>? _lines;
    int _updateDepth;
    bool _changedInUpdate;
    int _changeCount;

    public TextDocument() { }
    public TextDocument(string text) => _text.Append(text);

    public string Text
    {
        get => _text.ToString();
        // Setting null clears the text in this stub, unlike AvalonEdit, which throws
        // ArgumentNullException.
        set => Replace(0, _text.Length, value ?? "");
    }

    public int TextLength => _text.Length;
    public int LineCount => Lines.Count;
    public IReadOnlyList<DocumentLine> Lines => _lines ??= BuildLines();

    /// <summary>The current version; it compares as the same age until the text changes.</summary>
    public ITextSourceVersion Version => new Checkpoint(this, _changeCount);

    public event EventHandler<DocumentChangeEventArgs>? Changing;
    public event EventHandler<DocumentChangeEventArgs>? Changed;
    public event EventHandler? TextChanged;
    public event EventHandler? UpdateFinished;

    List<DocumentLine> BuildLines()
    {
        var lines = new List<DocumentLine>();
        var start = 0;
        for (var i = 0; i < _text.Length; i++)
        {
            if (_text[i] != '\r' && _text[i] != '\n') continue;
            var delimiter = _text[i] == '\r' && i + 1 < _text.Length && _text[i + 1] == '\n' ? 2 : 1;
            lines.Add(new DocumentLine(this, lines.Count + 1, start, i - start, delimiter));
            i += delimiter - 1;
            start = i + 1;
        }
        lines.Add(new DocumentLine(this, lines.Count + 1, start, _text.Length - start, 0));
        return lines;
    }

    public DocumentLine GetLineByNumber(int number)
    {
        if (number < 1 || number > LineCount) throw new ArgumentOutOfRangeException(nameof(number), number, $"Line must be 1..{LineCount}.");
        return Lines[number - 1];
    }

    public DocumentLine GetLineByOffset(int offset)
    {
        CheckOffset(offset);
        var lines = Lines;
        int lo = 0, hi = lines.Count - 1;
        while (lo < hi)
        {
            var mid = (lo + hi + 1) / 2;
            if (lines[mid].Offset <= offset) lo = mid; else hi = mid - 1;
        }
        return lines[lo];
    }

    public int GetOffset(int line, int column)
    {
        var l = GetLineByNumber(Math.Clamp(line, 1, LineCount));
        return l.Offset + Math.Clamp(column - 1, 0, l.Length);
    }

    public int GetOffset(TextLocation location) => GetOffset(location.Line, location.Column);

    public TextLocation GetLocation(int offset)
    {
        var line = GetLineByOffset(offset);
        return new TextLocation(line.LineNumber, offset - line.Offset + 1);
    }

    public char GetCharAt(int offset)
    {
        if (offset < 0 || offset >= _text.Length) throw new ArgumentOutOfRangeException(nameof(offset));
        return _text[offset];
    }

    public string GetText(int offset, int length)
    {
        CheckOffset(offset);
        if (length < 0 || offset + length > _text.Length) throw new ArgumentOutOfRangeException(nameof(length));
        return _text.ToString(offset, length);
    }

    public string GetText(ISegment segment) => GetText(segment.Offset, segment.Length);

    public void Insert(int offset, string text) => Replace(offset, 0, text);
    public void Remove(int offset, int length) => Replace(offset, length, "");
    public void Remove(ISegment segment) => Replace(segment.Offset, segment.Length, "");
    public void Replace(ISegment segment, string text) => Replace(segment.Offset, segment.Length, text);

    public void Replace(int offset, int length, string text)
    {
        var removed = GetText(offset, length);
        // A null text acts as an empty insertion here, where AvalonEdit throws
        // ArgumentNullException.
        text ??= "";
        if (removed == text) return;
        var args = new DocumentChangeEventArgs(offset, removed, text);
        Changing?.Invoke(this, args);
        _text.Remove(offset, length).Insert(offset, text);
        // Every change drops the line index, and the next access builds new DocumentLine objects.
        // A line taken before an edit therefore keeps its old offsets. In AvalonEdit a line object
        // stays in the document's line tree and its offset follows later edits.
        _lines = null;
        _changeCount++;
        Changed?.Invoke(this, args);
        if (_updateDepth > 0) _changedInUpdate = true;
        else TextChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Groups changes: TextChanged is raised once, when the outermost update ends.</summary>
    public void BeginUpdate() => _updateDepth++;

    public void EndUpdate()
    {
        if (_updateDepth == 0) throw new InvalidOperationException("EndUpdate without BeginUpdate.");
        if (--_updateDepth > 0) return;
        if (_changedInUpdate) { _changedInUpdate = false; TextChanged?.Invoke(this, EventArgs.Empty); }
        UpdateFinished?.Invoke(this, EventArgs.Empty);
    }

    public IDisposable RunUpdate() { BeginUpdate(); return new Update(this); }

    sealed class Update(TextDocument doc) : IDisposable { public void Dispose() => doc.EndUpdate(); }

    sealed class Checkpoint(TextDocument document, int changeCount) : ITextSourceVersion
    {
        TextDocument Document { get; } = document;
        int ChangeCount { get; } = changeCount;

        public bool BelongsToSameDocumentAs(ITextSourceVersion other) => other is Checkpoint c && c.Document == Document;

        public int CompareAge(ITextSourceVersion other)
        {
            if (!BelongsToSameDocumentAs(other)) throw new ArgumentException("The versions belong to different documents.", nameof(other));
            return ChangeCount.CompareTo(((Checkpoint)other).ChangeCount);
        }
    }

    void CheckOffset(int offset)
    {
        if (offset < 0 || offset > _text.Length) throw new ArgumentOutOfRangeException(nameof(offset), offset, $"Offset must be 0..{_text.Length}.");
    }
}
