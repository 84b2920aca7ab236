/*
 * Builds fold regions for brace-delimited blocks in a script editor. UpdateFoldings runs one
 * linear scan over the document text through CreateNewFoldings. The scan pushes each opening brace
 * offset on a stack and pops it at a closing brace, while a small state machine ignores braces
 * inside line comments, block comments, quoted strings and backtick literals. Matched pairs that
 * span lines become foldings, which are sorted and handed to the folding manager along with the
 * offset of an unclosed brace, if any.
 */
using System.Collections.Generic;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Folding;

namespace Talletix.Scripting;

public class BraceFoldingStrategy
{
    /// <summary>
    /// Creates new foldings for the specified document and updates the folding manager.
    /// </summary>
    public void UpdateFoldings(FoldingManager manager, TextDocument document)
    {
        // The out value is -1 when every opening brace was closed; otherwise the manager keeps
        // existing foldings that start after that offset instead of dropping them.
        var newFoldings = CreateNewFoldings(document, out var firstErrorOffest);
        manager.UpdateFoldings(newFoldings, firstErrorOffest);
    }

    /// <summary>
    /// Create <see cref="NewFolding"/>s for the specified document.
    /// </summary>
    private IEnumerable<NewFolding> CreateNewFoldings(TextDocument document, out int firstErrorOffset)
    {
        firstErrorOffset = -1;
        var newFoldings = new List<NewFolding>();
        var text = document.Text;
        var braceStack = new Stack<int>();

        // State: skip braces inside comments and string literals
        bool inLineComment = false;
        bool inBlockComment = false;
        bool inString = false;
        char stringDelimiter = '\0';
        bool inRawString = false;      // JS/TS template literals `...`

        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            char next = i + 1 < text.Length ? text[i + 1] : '\0';

            // Track comment/string state transitions (priority-ordered)
            if (ch == '\n')
            {
                // A newline ends only a line comment; block comments, quoted strings and backtick
                // literals stay open across lines.
                inLineComment = false;
            }
            else if (!inLineComment)
            {
                if (inBlockComment)
                {
                    if (ch == '*' && next == '/')
                    {
                        inBlockComment = false;
                        i++; // skip '/'
                    }
                }
                else if (inString)
                {
                    // Skipping the character after a backslash keeps an escaped delimiter such as
                    // \" from ending the string.
                    if (ch == '\\')
                    {
                        i++; // skip escaped char
                    }
                    else if (ch == stringDelimiter)
                    {
                        inString = false;
                    }
                }
                else if (inRawString)
                {
                    if (ch == '\\')
                    {
                        i++; // skip escaped char in raw string
                    }
                    else if (ch == '`')
                    {
                        inRawString = false;
                    }
                }
                else if (ch == '/' && next == '/')
                {
                    inLineComment = true;
                    i++; // skip second '/'
                }
                else if (ch == '/' && next == '*')
                {
                    inBlockComment = true;
                    i++; // skip '*'
                }
                else if (ch == '"' || ch == '\'')
                {
                    inString = true;
                    stringDelimiter = ch;
                }
                else if (ch == '`')
                {
                    inRawString = true;
                }
                // Brace matching
                else if (ch == '{')
                {
                    braceStack.Push(i);
                }
                else if (ch == '}' && braceStack.Count > 0)
                {
                    int startOffset = braceStack.Pop();
                    var startLine = document.GetLineByOffset(startOffset);
                    var endLine = document.GetLineByOffset(i);
                    // Pairs on a single line, such as { }, are not folded; the fold runs from the
                    // opening brace through the closing one, hence the end at i + 1.
                    if (startLine.LineNumber < endLine.LineNumber)
                    {
                        newFoldings.Add(new NewFolding(startOffset, i + 1));
                    }
                }
            }
        } // end for loop

        // Peek returns the most recently pushed unclosed brace, which is the innermost one.
        if (firstErrorOffset == -1 && braceStack.Count > 0)
            firstErrorOffset = braceStack.Peek();

        // Pairs close inner-first, so in "{\n{\n}\n}" the inner fold starting at 2 is added before
        // the outer one starting at 0; sorting restores start order, which the manager expects.
        newFoldings.Sort((a, b) => a.StartOffset.CompareTo(b.StartOffset));
        return newFoldings;
    }
}
