/*
 * Draws faint vertical lines at each indentation level behind the visible text. For each visual
 * line, Draw gets the line's indent in columns from GetEffectiveIndent. That method counts leading
 * whitespace on non-blank lines; for blank lines it takes the shallower of the nearest non-blank
 * lines above and below, so guides carry on through gaps inside a block. Guides sit at multiples
 * of IndentationSize times the space width, shifted by the scroll offset.
 */
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace Talletix.Scripting;

/// <summary>
/// Renders vertical indentation guide lines within the text editor.
/// </summary>
public class IndentationGuideRenderer : IBackgroundRenderer
{
    private static readonly Pen GuidePen = CreateGuidePen();
    private readonly TextView _textView;

    private static Pen CreateGuidePen()
    {
        var brush = new SolidColorBrush(Color.FromArgb(40, 128, 128, 128));
        brush.Freeze();
        var pen = new Pen(brush, 1.0);
        pen.Freeze();
        return pen;
    }

    public IndentationGuideRenderer(TextView textView)
    {
        _textView = textView;
    }

    public KnownLayer Layer => KnownLayer.Background;

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        textView.EnsureVisualLines();

        var document = textView.Document;
        if (document == null)
            return;

        var indentSize = textView.Options.IndentationSize;
        // With a size of zero or below the loop would never advance and never end, so nothing is
        // drawn.
        if (indentSize <= 0)
            return;

        var wideW = textView.WideSpaceWidth;

        foreach (var visualLine in textView.VisualLines)
        {
            // A folded visual line can cover several document lines, and only the first one sets
            // the indent.
            var lineNumber = visualLine.FirstDocumentLine.LineNumber;
            var effectiveIndent = GetEffectiveIndent(document, lineNumber, indentSize);

            if (effectiveIndent < indentSize)
                continue;

            // Vertical extent of this visual line (handle single line).
            double yTop = visualLine.GetTextLineVisualYPosition(visualLine.TextLines[0], VisualYPosition.LineTop)
                          - textView.ScrollOffset.Y;
            // Only the first TextLine is measured, so on a wrapped line the guides cover its first
            // row only.
            double yBottom = visualLine.GetTextLineVisualYPosition(visualLine.TextLines[0], VisualYPosition.LineBottom)
                             - textView.ScrollOffset.Y;

            // A guide is drawn at every multiple of indentSize up to the indent: size 4 and indent
            // 10 give guides at columns 4 and 8.
            for (int indent = indentSize; indent <= effectiveIndent; indent += indentSize)
            {
                // Rounding then adding 0.5 puts the 1-pixel line on a pixel centre so it renders
                // sharp. With indent 4, width 7.2 and no horizontal scroll, x = Round(28.8) + 0.5 = 29.5.
                double x = Math.Round(indent * wideW - textView.ScrollOffset.X) + 0.5;
                drawingContext.DrawLine(GuidePen, new Point(x, yTop), new Point(x, yBottom));
            }
        }
    }

    /// <summary>
    /// A tab adds a full indentSize wherever it falls, so with size 4 the text "\t  x" counts 6.
    /// Counting stops at the first other character.
    /// </summary>
    private static int CountLeadingSpaces(string text, int indentSize)
    {
        int count = 0;
        foreach (char c in text)
        {
            if (c == ' ')
                count++;
            else if (c == '\t')
                count += indentSize;
            else
                break;
        }
        return count;
    }

    private static bool IsBlankLine(string text)
    {
        return text.Length == 0 || text.All(char.IsWhiteSpace);
    }

    private static int GetEffectiveIndent(TextDocument document, int lineNumber, int indentSize)
    {
        var line = document.GetLineByNumber(lineNumber);
        var lineText = document.GetText(line.Offset, line.Length);

        if (!IsBlankLine(lineText))
            return CountLeadingSpaces(lineText, indentSize);

        // Look backwards for the last non-blank line.
        int above = 0;
        for (int i = lineNumber - 1; i >= 1; i--)
        {
            var prevLine = document.GetLineByNumber(i);
            var prevText = document.GetText(prevLine.Offset, prevLine.Length);
            if (!IsBlankLine(prevText))
            {
                above = CountLeadingSpaces(prevText, indentSize);
                break;
            }
        }

        // Look forwards for the next non-blank line.
        int below = 0;
        // For example, a blank line between lines indented 8 and 4 gets 4. With no non-blank line
        // on one side, that side stays 0, so blank lines at the start or end of the document get
        // no guides.
        for (int i = lineNumber + 1; i <= document.LineCount; i++)
        {
            var nextLine = document.GetLineByNumber(i);
            var nextText = document.GetText(nextLine.Offset, nextLine.Length);
            if (!IsBlankLine(nextText))
            {
                below = CountLeadingSpaces(nextText, indentSize);
                break;
            }
        }

        // Use the shallower of the two so guides don't extend past closing braces.
        return Math.Min(above, below);
    }
}
