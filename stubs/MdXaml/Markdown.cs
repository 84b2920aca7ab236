// Stand-in for MdXaml (whistyun/MdXaml): a plain Markdown-to-FlowDocument converter and the
// MarkdownScrollViewer that shows its Markdown property. Headings, paragraphs, lists, fenced code,
// bold, inline code and links are rendered; everything else is shown as text.
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace MdXaml;

public class Markdown
{
    static readonly Regex Inline = new(@"\*\*(.+?)\*\*|`([^`]+)`|\[([^\]]+)\]\(([^)]+)\)", RegexOptions.Compiled);

    public FlowDocument Transform(string text)
    {
        var doc = new FlowDocument { PagePadding = new Thickness(8) };
        var lines = (text ?? "").Replace("\r\n", "\n").Split('\n');
        var paragraph = new List<string>();
        List? list = null;

        void FlushParagraph()
        {
            if (paragraph.Count > 0)
                doc.Blocks.Add(InlineParagraph(string.Join(" ", paragraph)));
            paragraph.Clear();
        }

        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            // Indentation is dropped, so a nested list item joins the outer list as a sibling,
            // whereas MdXaml renders it as a nested list.
            var trimmed = line.Trim();
            if (trimmed.StartsWith("```"))
            {
                FlushParagraph(); list = null;
                var code = new List<string>();
                for (i++; i < lines.Length && !lines[i].Trim().StartsWith("```"); i++)
                    code.Add(lines[i]);
                doc.Blocks.Add(new Paragraph(new Run(string.Join("\n", code)))
                {
                    FontFamily = new FontFamily("Consolas"),
                    Background = new SolidColorBrush(Color.FromArgb(24, 128, 128, 128)),
                    Padding = new Thickness(6)
                });
                continue;
            }
            var heading = Regex.Match(trimmed, @"^(#{1,6})\s+(.*)$");
            var bullet = Regex.Match(trimmed, @"^([-*+]|\d+\.)\s+(.*)$");
            if (trimmed.Length == 0)
            {
                FlushParagraph(); list = null;
            }
            else if (heading.Success)
            {
                FlushParagraph(); list = null;
                var p = InlineParagraph(heading.Groups[2].Value);
                p.FontSize = 24 - 3 * heading.Groups[1].Length;
                p.FontWeight = FontWeights.Bold;
                doc.Blocks.Add(p);
            }
            else if (bullet.Success)
            {
                FlushParagraph();
                if (list == null)
                {
                    list = new List { MarkerStyle = char.IsDigit(bullet.Groups[1].Value[0]) ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc };
                    doc.Blocks.Add(list);
                }
                list.ListItems.Add(new ListItem(InlineParagraph(bullet.Groups[2].Value)));
            }
            else
            {
                list = null;
                paragraph.Add(trimmed);
            }
        }
        FlushParagraph();
        return doc;
    }

    static Paragraph InlineParagraph(string text)
    {
        var p = new Paragraph();
        var last = 0;
        foreach (Match m in Inline.Matches(text))
        {
            if (m.Index > last) p.Inlines.Add(new Run(text[last..m.Index]));
            if (m.Groups[1].Success) p.Inlines.Add(new Bold(new Run(m.Groups[1].Value)));
            else if (m.Groups[2].Success) p.Inlines.Add(new Run(m.Groups[2].Value) { FontFamily = new FontFamily("Consolas") });
            else if (Uri.TryCreate(m.Groups[4].Value, UriKind.Absolute, out var uri))
                p.Inlines.Add(new Hyperlink(new Run(m.Groups[3].Value)) { NavigateUri = uri });
            else p.Inlines.Add(new Run(m.Groups[3].Value));
            last = m.Index + m.Length;
        }
        if (last < text.Length) p.Inlines.Add(new Run(text[last..]));
        return p;
    }
}

public class MarkdownScrollViewer : FlowDocumentScrollViewer
{
    public static readonly DependencyProperty MarkdownProperty = DependencyProperty.Register(
        nameof(Markdown), typeof(string), typeof(MarkdownScrollViewer),
        new PropertyMetadata(null, (d, e) => ((MarkdownScrollViewer)d).Document = new Markdown().Transform((string?)e.NewValue ?? "")));

    public string? Markdown
    {
        get => (string?)GetValue(MarkdownProperty);
        set => SetValue(MarkdownProperty, value);
    }
}
