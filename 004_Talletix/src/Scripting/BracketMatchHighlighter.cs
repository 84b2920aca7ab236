/*
 * Highlights the bracket next to the caret and its partner on a background layer of the text view.
 * The editor calls UpdatePosition on each caret move; it stores the offsets of a matched pair and
 * invalidates the layer, and the view later calls Draw, which paints a tinted rectangle over each
 * stored offset. Matching runs forward from an opening bracket, skipping brackets in comments and
 * strings, or backward from a closing one, tracking nesting depth. Both offsets stay -1 when no
 * pair is found, which turns drawing off.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace Talletix.Scripting;

public class BracketMatchHighlighter : IBackgroundRenderer
{
    private static readonly Brush BracketBrush;
    private static readonly Pen BracketPen;

    static BracketMatchHighlighter()
    {
        BracketBrush = new SolidColorBrush(Color.FromArgb(60, 0, 150, 255));
        BracketPen = new Pen(new SolidColorBrush(Color.FromArgb(100, 0, 120, 215)), 1);
        // Freezing makes the shared static brush and pen immutable, so every instance and every
        // render pass can reuse them.
        BracketBrush.Freeze();
        BracketPen.Freeze();
    }

    private readonly TextView _textView;
    private int _bracketOffset1 = -1;
    private int _bracketOffset2 = -1;

    private static readonly Dictionary<char, char> OpenToClose = new()
    {
        { '{', '}' }, { '(', ')' }, { '[', ']' }
    };

    private static readonly Dictionary<char, char> CloseToOpen = new()
    {
        { '}', '{' }, { ')', '(' }, { ']', '[' }
    };

    public BracketMatchHighlighter(TextView textView)
    {
        _textView = textView;
    }

    /// <summary>
    /// The selection layer lies below the text layer, so the rectangles sit behind the glyphs.
    /// </summary>
    public KnownLayer Layer => KnownLayer.Selection;

    /// <summary>
    /// Called when the caret position changes. Updates the bracket pair to highlight.
    /// </summary>
    public void UpdatePosition(int caretOffset, TextDocument? document)
    {
        // The previous offset is kept so that an old highlight can still be erased, by
        // invalidating the layer, when no new pair is found.
        var oldOffset1 = _bracketOffset1;
        _bracketOffset1 = -1;
        _bracketOffset2 = -1;

        // caretOffset may equal TextLength (the caret after the last character), so only larger
        // values are rejected.
        if (document == null || caretOffset < 0 || caretOffset > document.TextLength)
        {
            if (oldOffset1 != -1) _textView.InvalidateLayer(Layer);
            return;
        }

        // Check character at caret position
        if (caretOffset < document.TextLength)
        {
            char ch = document.GetCharAt(caretOffset);
            if (TryFindMatch(caretOffset, ch, document))
            {
                _textView.InvalidateLayer(Layer);
                return;
            }
        }

        // Check character before caret position
        if (caretOffset > 0)
        {
            char ch = document.GetCharAt(caretOffset - 1);
            if (TryFindMatch(caretOffset - 1, ch, document))
            {
                _textView.InvalidateLayer(Layer);
                return;
            }
        }

        if (oldOffset1 != -1) _textView.InvalidateLayer(Layer);
    }

    private bool TryFindMatch(int offset, char ch, TextDocument document)
    {
        // An opening bracket searches forward and a closing one searches backward; any other
        // character, or a bracket with no partner, leaves both offsets at -1.
        if (OpenToClose.TryGetValue(ch, out char close))
        {
            int matchOffset = FindMatchForward(offset, ch, close, document);
            if (matchOffset >= 0)
            {
                _bracketOffset1 = offset;
                _bracketOffset2 = matchOffset;
                return true;
            }
        }
        else if (CloseToOpen.TryGetValue(ch, out char open))
        {
            int matchOffset = FindMatchBackward(offset, open, ch, document);
            if (matchOffset >= 0)
            {
                _bracketOffset1 = offset;
                _bracketOffset2 = matchOffset;
                return true;
            }
        }

        return false;
    }

    private static int FindMatchForward(int offset, char open, char close, TextDocument document)
    {
        // Depth starts at 1 for the bracket at offset. In "{a{b}}" from offset 0, the '{' at 2
        // raises depth to 2, the '}' at 4 lowers it to 1, and the '}' at 5 reaches 0, so 5 is
        // returned.
        int depth = 1;
        string text = document.Text;
        bool inString = false;
        char stringDelim = '\0';
        bool inLineComment = false;
        bool inBlockComment = false;
        bool inRawString = false;

        for (int i = offset + 1; i < text.Length; i++)
        {
            char ch = text[i];
            char next = i + 1 < text.Length ? text[i + 1] : '\0';

            // Comment/string state tracking
            if (ch == '\n')
            {
                inLineComment = false;
            }
            else if (!inLineComment)
            {
                if (inBlockComment)
                {
                    if (ch == '*' && next == '/') { inBlockComment = false; i++; }
                }
                else if (inString)
                {
                    if (ch == '\\') i++;
                    else if (ch == stringDelim) inString = false;
                }
                else if (inRawString)
                {
                    if (ch == '\\') i++;
                    else if (ch == '`') inRawString = false;
                }
                else if (ch == '/' && next == '/') { inLineComment = true; i++; }
                else if (ch == '/' && next == '*') { inBlockComment = true; i++; }
                else if (ch == '"' || ch == '\'') { inString = true; stringDelim = ch; }
                else if (ch == '`') { inRawString = true; }
                // Bracket matching
                else if (ch == open) depth++;
                else if (ch == close)
                {
                    depth--;
                    if (depth == 0) return i;
                }
            }
        }
        return -1;
    }

    private static int FindMatchBackward(int offset, char open, char close, TextDocument document)
    {
        string text = document.Text;
        int depth = 1;

        // This mirrors the forward search: here a closing bracket raises depth and an opening one
        // lowers it.
        for (int i = offset - 1; i >= 0; i--)
        {
            char ch = text[i];
            if (ch == close) depth++;
            else if (ch == open)
            {
                depth--;
                if (depth == 0) return i;
            }
        }
        return -1;
    }

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        if (_bracketOffset1 < 0 || _bracketOffset2 < 0) return;

        // Visual lines must be current before BackgroundGeometryBuilder can compute rectangles for
        // an offset.
        textView.EnsureVisualLines();
        var document = textView.Document;
        if (document == null) return;

        DrawBracketHighlight(textView, drawingContext, _bracketOffset1, document);
        DrawBracketHighlight(textView, drawingContext, _bracketOffset2, document);
    }

    private static void DrawBracketHighlight(TextView textView, DrawingContext drawingContext, int offset, TextDocument document)
    {
        // The document may have shrunk since the offsets were stored, so an offset past the end is
        // skipped.
        if (offset >= document.TextLength) return;

        var highlightSegment = new TextSegment { StartOffset = offset, Length = 1 };
        foreach (var rect in BackgroundGeometryBuilder.GetRectsForSegment(textView, highlightSegment))
        {
            drawingContext.DrawRectangle(BracketBrush, BracketPen, rect);
        }
    }
}
