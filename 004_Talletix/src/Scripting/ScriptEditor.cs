/*
 * Wraps an AvalonEdit text editor in a WPF control for editing Lua or JavaScript scripts, adding
 * the editing aids, search and debugging visuals around it. The constructor builds the editor,
 * binds keyboard commands and a context menu, and attaches a breakpoint margin, background
 * renderers, brace folding and a find/replace panel. Typed text flows through OnTextEntering and
 * then OnTextEntered, which handle bracket pairs, indentation after '{', completion popups and
 * signature help. Search results live in a shared, offset-ordered match list plus the document
 * version it was built for, and every find and replace handler reads or adjusts that list. Public
 * members let a host set text and language, mark breakpoints and highlight the line being
 * executed.
 */
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Folding;
using ICSharpCode.AvalonEdit.Rendering;
using Talletix.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Talletix.Scripting;

public class ScriptEditor : UserControl
{
    /// <summary>
    /// The one editor instance that every method reads and edits; the constructor places it in the
    /// grid that becomes this control's content.
    /// </summary>
    private readonly TextEditor _editor;
    /// <summary>
    /// Non-null only while a completion popup is open: ShowCompletionWindow uses it to avoid
    /// opening a second popup, its Closed handler resets it, and OnTextEntering forwards committing
    /// keystrokes to it.
    /// </summary>
    private CompletionWindow? _completionWindow;
    /// <summary>
    /// Set together with _insightProvider in TryShowSignatureHelp and cleared together in the
    /// window's Closed handler; UpdateSignatureHelp does nothing unless both are set.
    /// </summary>
    private OverloadInsightWindow? _insightWindow;
    private OverloadProvider? _insightProvider;
    /// <summary>
    /// Document offset of the '(' that opened the current signature help, used as the starting
    /// point when counting arguments up to the caret.
    /// </summary>
    private int _openParenOffset;
    private ToolTip? _hoverToolTip;
    private ScriptLanguage _language = ScriptLanguage.Lua;
    private readonly BreakpointMargin _breakpointMargin;
    private readonly CurrentLineBackgroundRenderer _currentLineRenderer;
    private readonly CaretLineHighlighter _caretLineHighlighter;
    private readonly SearchMatchHighlighter _searchHighlighter;
    private readonly FindReplacePanel _findReplacePanel;
    private readonly BracketMatchHighlighter _bracketHighlighter;
    private readonly SelectedWordHighlighter _selectedWordHighlighter;
    private readonly IndentationGuideRenderer _indentGuideRenderer;
    private readonly FoldingManager _foldingManager;
    private readonly BraceFoldingStrategy _braceFoldingStrategy;
    /// <summary>
    /// Matches from the last search in ascending offset order, as FindMatches produces them;
    /// _currentMatchIndex is -1 when no match is selected.
    /// </summary>
    private List<(int Offset, int Length)> _searchMatches = [];
    private int _currentMatchIndex = -1;
    /// <summary>
    /// Document version that _searchMatches was computed for.
    /// </summary>
    private ITextSourceVersion? _searchVersion;
    /// <summary>
    /// -1 means no execution line is highlighted.
    /// </summary>
    private int _highlightedLine = -1;
    private bool _isReadOnly;
    /// <summary>
    /// Carries leftover wheel delta between events so small touchpad deltas still add up to whole
    /// zoom steps.
    /// </summary>
    private int _zoomDeltaAccumulator;

    /// <summary>
    /// Characters that get an automatic closing partner; quotes map to themselves, so the same
    /// character both opens and closes.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<char, char> OpenToClose = new()
    {
        ['{'] = '}',
        ['('] = ')',
        ['['] = ']',
        ['"'] = '"',
        ['\''] = '\'',
        ['`'] = '`'
    };

    /// <summary>
    /// Characters that are "typed over" when the same character already sits right after the caret.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<char> ClosingChars = ['}', ')', ']', '"', '\'', '`'];
    /// <summary>
    /// Quotes get an extra check before auto-closing so an apostrophe inside a word is not doubled.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<char> QuoteChars = ['"', '\'', '`'];

    /// <summary>
    /// Static commands shared by all instances; each instance adds its own bindings to its own text
    /// area, so the handlers act on the editor that has focus.
    /// </summary>
    private static readonly RoutedCommand ToggleCommentCommand = new();
    private static readonly RoutedCommand DuplicateLineCommand = new();
    private static readonly RoutedCommand MoveLineUpCommand = new();
    private static readonly RoutedCommand MoveLineDownCommand = new();
    private static readonly RoutedCommand DeleteLineCommand = new();
    private static readonly RoutedCommand ShowCompletionCommand = new();
    private static readonly RoutedCommand FindCommand = new();
    private static readonly RoutedCommand FindReplaceCommand = new();

    public ScriptEditor()
    {
        // With ConvertTabsToSpaces and IndentationSize 2, GetIndentUnit returns two spaces for the
        // auto-indent logic.
        var baseEditor = new TextEditor
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
            ShowLineNumbers = true,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Options =
            {
                EnableHyperlinks = false,
                EnableEmailHyperlinks = false,
                ConvertTabsToSpaces = true,
                IndentationSize = 2,
                ShowBoxForControlCharacters = true,
            }
        };
        _editor = baseEditor;

        // The theme is read here only once for brushes, while LoadSyntaxHighlighting reads it
        // again each time it runs.
        if (ThemeService.IsDark)
        {
            _editor.Background = new SolidColorBrush(Color.FromRgb(30, 30, 30));
            _editor.Foreground = new SolidColorBrush(Color.FromRgb(224, 224, 224));
            _editor.LineNumbersForeground = new SolidColorBrush(Color.FromRgb(110, 110, 110));
        }

        LoadSyntaxHighlighting();

        // TextEntering fires before typed text is inserted and TextEntered after, so the two
        // handlers see the document before and after each keystroke.
        _editor.TextArea.TextEntered += OnTextEntered;
        _editor.TextArea.TextEntering += OnTextEntering;
        // Re-raised with this control as sender so hosts don't need access to the inner editor.
        _editor.TextChanged += (_, _) => TextChanged?.Invoke(this, EventArgs.Empty);
        _editor.PreviewKeyDown += OnPreviewKeyDown;

        _editor.TextArea.CommandBindings.Add(new CommandBinding(ToggleCommentCommand,
            (_, _) => ToggleLineComment()));
        _editor.TextArea.CommandBindings.Add(new CommandBinding(DuplicateLineCommand,
            (_, _) => DuplicateLine()));
        _editor.TextArea.CommandBindings.Add(new CommandBinding(MoveLineUpCommand,
            (_, _) => MoveLineUp()));
        _editor.TextArea.CommandBindings.Add(new CommandBinding(MoveLineDownCommand,
            (_, _) => MoveLineDown()));
        _editor.TextArea.CommandBindings.Add(new CommandBinding(DeleteLineCommand,
            (_, _) => DeleteCurrentLine()));
        _editor.TextArea.CommandBindings.Add(new CommandBinding(ShowCompletionCommand,
            (_, _) => ShowCompletionWindow()));
        _editor.TextArea.CommandBindings.Add(new CommandBinding(FindCommand,
            (_, _) => OpenFind()));
        _editor.TextArea.CommandBindings.Add(new CommandBinding(FindReplaceCommand,
            (_, _) => OpenFindReplace()));

        // Ctrl plus the OemQuestion key is the Ctrl+/ gesture shown in the context menu on layouts
        // where that key carries '/'.
        _editor.TextArea.InputBindings.Add(new InputBinding(ToggleCommentCommand,
            new KeyGesture(Key.OemQuestion, ModifierKeys.Control)));
        _editor.TextArea.InputBindings.Add(new InputBinding(DuplicateLineCommand,
            new KeyGesture(Key.D, ModifierKeys.Control)));
        _editor.TextArea.InputBindings.Add(new InputBinding(MoveLineUpCommand,
            new KeyGesture(Key.Up, ModifierKeys.Alt)));
        _editor.TextArea.InputBindings.Add(new InputBinding(MoveLineDownCommand,
            new KeyGesture(Key.Down, ModifierKeys.Alt)));
        _editor.TextArea.InputBindings.Add(new InputBinding(DeleteLineCommand,
            new KeyGesture(Key.K, ModifierKeys.Control | ModifierKeys.Shift)));
        _editor.TextArea.InputBindings.Add(new InputBinding(ShowCompletionCommand,
            new KeyGesture(Key.Space, ModifierKeys.Control)));
        _editor.TextArea.InputBindings.Add(new InputBinding(FindCommand,
            new KeyGesture(Key.F, ModifierKeys.Control)));
        _editor.TextArea.InputBindings.Add(new InputBinding(FindReplaceCommand,
            new KeyGesture(Key.H, ModifierKeys.Control)));

        var contextMenu = new ContextMenu();
        // The standard clipboard commands are routed to the editor's own built-in handlers.
        contextMenu.Items.Add(new MenuItem { Header = "Cut", Command = ApplicationCommands.Cut });
        contextMenu.Items.Add(new MenuItem { Header = "Copy", Command = ApplicationCommands.Copy });
        contextMenu.Items.Add(new MenuItem { Header = "Paste", Command = ApplicationCommands.Paste });
        contextMenu.Items.Add(new Separator());
        contextMenu.Items.Add(new MenuItem { Header = "Select All", Command = ApplicationCommands.SelectAll });
        contextMenu.Items.Add(new Separator());
        contextMenu.Items.Add(new MenuItem { Header = "Toggle Comment", Command = ToggleCommentCommand, InputGestureText = "Ctrl+/" });
        contextMenu.Items.Add(new MenuItem { Header = "Duplicate Line", Command = DuplicateLineCommand, InputGestureText = "Ctrl+D" });
        contextMenu.Items.Add(new MenuItem { Header = "Delete Line", Command = DeleteLineCommand, InputGestureText = "Ctrl+Shift+K" });
        contextMenu.Items.Add(new Separator());
        var showDocsItem = new MenuItem { Header = "Show Documentation" };
        showDocsItem.Click += (_, _) => ShowDocumentationAtCaret();
        contextMenu.Items.Add(showDocsItem);
        // Recomputed on every opening so the documentation item is enabled and labelled only when
        // the language's provider has text for the word at the caret.
        contextMenu.ContextMenuOpening += (_, _) =>
        {
            var word = GetWordAtOffset(_editor.CaretOffset);
            var doc = _language == ScriptLanguage.JavaScript
                ? JavaScriptHoverProvider.GetDocumentation(word)
                : LuaHoverProvider.GetDocumentation(word);
            showDocsItem.IsEnabled = doc != null;
            showDocsItem.Header = doc != null ? $"Show Documentation: {word}" : "Show Documentation";
        };
        _editor.ContextMenu = contextMenu;

        _editor.TextArea.TextView.MouseHover += OnMouseHover;
        _editor.TextArea.TextView.MouseHoverStopped += OnMouseHoverStopped;

        // Inserted at index 0 so the breakpoint margin sits to the left of the line numbers;
        // margin toggles are re-raised through this control's BreakpointToggled event.
        _breakpointMargin = new BreakpointMargin();
        _breakpointMargin.BreakpointToggled += line => BreakpointToggled?.Invoke(line);
        _editor.TextArea.LeftMargins.Insert(0, _breakpointMargin);

        _currentLineRenderer = new CurrentLineBackgroundRenderer(_editor.TextArea.TextView);
        _editor.TextArea.TextView.BackgroundRenderers.Add(_currentLineRenderer);

        _caretLineHighlighter = new CaretLineHighlighter(_editor.TextArea.TextView);
        _editor.TextArea.TextView.BackgroundRenderers.Add(_caretLineHighlighter);

        _searchHighlighter = new SearchMatchHighlighter(_editor.TextArea.TextView);
        _editor.TextArea.TextView.BackgroundRenderers.Add(_searchHighlighter);

        _bracketHighlighter = new BracketMatchHighlighter(_editor.TextArea.TextView);
        _editor.TextArea.TextView.BackgroundRenderers.Add(_bracketHighlighter);

        _selectedWordHighlighter = new SelectedWordHighlighter(_editor.TextArea.TextView);
        _editor.TextArea.TextView.BackgroundRenderers.Add(_selectedWordHighlighter);

        _indentGuideRenderer = new IndentationGuideRenderer(_editor.TextArea.TextView);
        _editor.TextArea.TextView.BackgroundRenderers.Add(_indentGuideRenderer);

        // Foldings are recomputed over the whole document after every text change.
        _foldingManager = FoldingManager.Install(_editor.TextArea);
        _braceFoldingStrategy = new BraceFoldingStrategy();
        _editor.TextChanged += (_, _) =>
        {
            _braceFoldingStrategy.UpdateFoldings(_foldingManager, _editor.Document);
        };

        // The panel only raises requests; matching, selecting and replacing all happen in the
        // handlers below.
        _findReplacePanel = new FindReplacePanel();
        _findReplacePanel.SearchRequested += OnSearchRequested;
        _findReplacePanel.NextRequested += FindNext;
        _findReplacePanel.PreviousRequested += FindPrevious;
        _findReplacePanel.ReplaceRequested += ReplaceCurrent;
        _findReplacePanel.ReplaceAllRequested += ReplaceAll;
        _findReplacePanel.CloseRequested += OnFindClosed;

        // Every caret move refreshes the caret line highlight, bracket matching and same-word
        // highlights, then reports the line and column to hosts.
        _editor.TextArea.Caret.PositionChanged += (_, _) =>
        {
            var line = _editor.TextArea.Caret.Line;
            _caretLineHighlighter.Line = line;
            _bracketHighlighter.UpdatePosition(_editor.CaretOffset, _editor.Document);
            UpdateSelectedWordHighlights();
            CaretPositionChanged?.Invoke(line, _editor.TextArea.Caret.Column);
        };

        _editor.PreviewMouseWheel += OnPreviewMouseWheel;

        // The find panel shares the grid cell with the editor and is aligned top-right so it
        // overlays the text instead of taking layout space.
        var grid = new Grid();
        grid.Children.Add(_editor);
        _findReplacePanel.HorizontalAlignment = HorizontalAlignment.Right;
        _findReplacePanel.VerticalAlignment = VerticalAlignment.Top;
        grid.Children.Add(_findReplacePanel);
        Content = grid;
    }

    public string Text
    {
        get => _editor.Text;
        // A null value is stored as an empty document.
        set => _editor.Text = value ?? string.Empty;
    }

    public ScriptLanguage Language
    {
        get => _language;
        set
        {
            // Highlighting is reloaded only on an actual change, which also means a theme switch
            // is picked up only when the language changes.
            if (_language != value)
            {
                _language = value;
                LoadSyntaxHighlighting();
            }
        }
    }

    public bool IsReadOnly
    {
        get => _isReadOnly;
        set
        {
            // Kept in a field as well so the getter doesn't depend on the inner editor.
            _isReadOnly = value;
            _editor.IsReadOnly = value;
        }
    }

    public int HighlightedLine
    {
        get => _highlightedLine;
        set
        {
            _highlightedLine = value;
            // The renderer draws the execution-line background; the value passes through
            // unchecked.
            _currentLineRenderer.CurrentLine = value;
        }
    }

    public event EventHandler? TextChanged;
    public event Action<int, int>? CaretPositionChanged;
    public event Action<double>? FontSizeChanged;
    public event Action<int>? BreakpointToggled;

    public IReadOnlySet<int> Breakpoints => _breakpointMargin.Breakpoints;

    public int LineCount => _editor.Document.LineCount;

    public double EditorFontSize
    {
        get => _editor.FontSize;
        // Clamped to 8..32, so setting 40 gives 32; unlike Ctrl+wheel zoom, this setter does not
        // raise FontSizeChanged.
        set => _editor.FontSize = Math.Clamp(value, 8, 32);
    }

    public bool WordWrap
    {
        get => _editor.WordWrap;
        set => _editor.WordWrap = value;
    }

    /// <summary>
    /// Picks an embedded .xshd resource by language and theme, and every language other than
    /// JavaScript uses the Lua definitions. If the resource is missing or loading throws, the
    /// exception is discarded and the editor keeps whatever highlighting it had.
    /// </summary>
    private void LoadSyntaxHighlighting()
    {
        try
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            string resourceName;
            var dark = ThemeService.IsDark;
            if (_language == ScriptLanguage.JavaScript)
                resourceName = dark ? "Talletix.Scripting.JavaScript.Dark.xshd" : "Talletix.Scripting.JavaScript.xshd";
            else
                resourceName = dark ? "Talletix.Scripting.Lua.Dark.xshd" : "Talletix.Scripting.Lua.xshd";

            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream != null)
            {
                using var xmlReader = new System.Xml.XmlTextReader(stream);
                var highlighting = ICSharpCode.AvalonEdit.Highlighting.Xshd.HighlightingLoader.Load(
                    xmlReader, ICSharpCode.AvalonEdit.Highlighting.HighlightingManager.Instance);
                _editor.SyntaxHighlighting = highlighting;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs after the character is in the document, so the caret sits just after it; only the first
    /// character of the composed text is inspected.
    /// </summary>
    private void OnTextEntered(object sender, TextCompositionEventArgs e)
    {
        var ch = e.Text[0];

        // Auto-close: typing '(' in "f|" inserts ')' at the caret and steps the caret back one,
        // giving "f(|)".
        if (OpenToClose.TryGetValue(ch, out var closeChar))
        {
            var skipAutoClose = false;
            // The character two before the caret is the one before the quote just typed; after
            // "don" typing an apostrophe gives "don'" with no partner, because 'n' is an
            // identifier character.
            if (QuoteChars.Contains(ch))
            {
                var caretOffset = _editor.CaretOffset;
                skipAutoClose = caretOffset >= 2 && IsIdentifierChar(_editor.Document.GetCharAt(caretOffset - 2));
            }
            if (!skipAutoClose)
            {
                _editor.Document.Insert(_editor.CaretOffset, closeChar.ToString());
                _editor.CaretOffset--;
            }
        }

        // On Enter the caret is already on the new line, so the previous line decides whether
        // extra indentation is added.
        if (e.Text == "\n" || e.Text == "\r\n")
        {
            var currentLine = _editor.TextArea.Caret.Line;
            if (currentLine > 1)
            {
                var prevLine = _editor.Document.GetLineByNumber(currentLine - 1);
                var prevText = _editor.Document.GetText(prevLine);
                var indent = GetLeadingWhitespace(prevText);
                if (prevText.TrimEnd().EndsWith("{"))
                {
                    var newIndent = indent + GetIndentUnit();
                    var offset = _editor.CaretOffset;
                    // Caret right before '}', as in "{|}" split by Enter: the new line is padded
                    // to one level deeper and a further line with the outer indent is inserted
                    // before the brace. With no outer indent, "{" then "|}" becomes "{", "  |",
                    // "}".
                    if (offset < _editor.Document.TextLength && _editor.Document.GetCharAt(offset) == '}')
                    {
                        var braceIndent = GetLeadingWhitespace(_editor.Document.GetText(_editor.Document.GetLineByNumber(currentLine)));
                        var added = newIndent.Length > braceIndent.Length ? newIndent.Substring(braceIndent.Length) : string.Empty;
                        var extra = added + "\n" + indent;
                        _editor.Document.Insert(offset, extra);
                        _editor.CaretOffset = offset + added.Length;
                    }
                    else
                    {
                        // Otherwise the current line's existing leading whitespace is topped up to
                        // one level deeper than the '{' line; whitespace is only ever added here,
                        // never removed.
                        var curLine = _editor.Document.GetLineByNumber(currentLine);
                        var curIndent = GetLeadingWhitespace(_editor.Document.GetText(curLine));
                        if (newIndent.Length > curIndent.Length)
                        {
                            _editor.Document.Insert(curLine.Offset, newIndent.Substring(curIndent.Length));
                            _editor.CaretOffset = curLine.Offset + newIndent.Length;
                        }
                    }
                }
            }
        }

        // Letters open completion; '.' does so only right after "g"; '(' starts signature help,
        // ',' moves its active parameter, and ')' closes it.
        if (char.IsLetter(ch))
        {
            ShowCompletionWindow();
        }
        else if (e.Text == ".")
        {
            if (GetCurrentWord() == "g.")
            {
                ShowCompletionWindow();
            }
        }
        else if (ch == '(')
        {
            TryShowSignatureHelp();
        }
        else if (ch == ',')
        {
            UpdateSignatureHelp();
        }
        else if (ch == ')')
        {
            _insightWindow?.Close();
        }
    }

    /// <summary>
    /// Runs before the typed text is inserted, so it can commit a completion or suppress the
    /// insertion entirely.
    /// </summary>
    private void OnTextEntering(object sender, TextCompositionEventArgs e)
    {
        // A non-identifier key while the popup is open commits the selected item first, after
        // which the typed character is still inserted.
        if (_completionWindow != null && e.Text.Length > 0)
        {
            if (!char.IsLetterOrDigit(e.Text[0]) && e.Text[0] != '_')
            {
                _completionWindow.CompletionList.RequestInsertion(e);
            }
        }

        // Type-over: in "f(|)" typing ')' only moves the caret past the existing ')' and marks the
        // input handled, giving "f()|" instead of "f())".
        if (e.Text.Length == 1 && ClosingChars.Contains(e.Text[0]))
        {
            var offset = _editor.CaretOffset;
            if (offset < _editor.Document.TextLength && _editor.Document.GetCharAt(offset) == e.Text[0])
            {
                _editor.CaretOffset++;
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Zooms only when Ctrl is the sole modifier; each 120 units of accumulated delta is one point
    /// of font size. Touchpad deltas of 40, 40, 40 produce one step on the third event. The event
    /// is handled even without a step, so Ctrl+wheel never scrolls.
    /// </summary>
    private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (Keyboard.Modifiers != ModifierKeys.Control)
            return;

        _zoomDeltaAccumulator += e.Delta;
        while (Math.Abs(_zoomDeltaAccumulator) >= 120)
        {
            var step = _zoomDeltaAccumulator > 0 ? 1 : -1;
            _zoomDeltaAccumulator -= step * 120;
            var newSize = Math.Clamp(_editor.FontSize + step, 8, 32);
            // FontSizeChanged is raised only when the clamp actually changed the size, so zooming
            // at 32 or 8 is silent.
            if (newSize != _editor.FontSize)
            {
                _editor.FontSize = newSize;
                FontSizeChanged?.Invoke(newSize);
            }
        }
        e.Handled = true;
    }

    /// <summary>
    /// Plain Backspace between an auto-inserted pair removes both characters, turning "(|)" into
    /// "|"; the bounds check ensures there is a character after the caret to compare.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Back && Keyboard.Modifiers == ModifierKeys.None && !_editor.IsReadOnly)
        {
            var offset = _editor.CaretOffset;
            if (offset > 0 && offset < _editor.Document.TextLength)
            {
                var prevChar = _editor.Document.GetCharAt(offset - 1);
                var nextChar = _editor.Document.GetCharAt(offset);
                if (OpenToClose.TryGetValue(prevChar, out var expected) && nextChar == expected)
                {
                    _editor.Document.Remove(offset - 1, 2);
                    _editor.CaretOffset = offset - 1;
                    e.Handled = true;
                }
            }
        }
    }

    /// <summary>
    /// At most one completion popup exists at a time, and nothing opens when the provider returns
    /// no items.
    /// </summary>
    private void ShowCompletionWindow()
    {
        if (_completionWindow != null) return;

        var currentWord = GetCurrentWord();
        var completions = _language == ScriptLanguage.JavaScript
            ? JavaScriptCompletionProvider.GetCompletions(currentWord)
            : LuaCompletionProvider.GetCompletions(currentWord);

        if (completions.Count == 0) return;

        _completionWindow = new CompletionWindow(_editor.TextArea);
        // Moving StartOffset back over the typed prefix makes the chosen item replace it; with
        // "pri" before the caret the window starts three characters earlier.
        if (!string.IsNullOrEmpty(currentWord))
        {
            _completionWindow.StartOffset -= currentWord.Length;
        }

        var data = _completionWindow.CompletionList.CompletionData;
        foreach (var item in completions)
        {
            data.Add(item);
        }

        _completionWindow.Show();
        _completionWindow.Closed += (_, _) => _completionWindow = null;
    }

    /// <summary>
    /// Scans back from the caret over letters, digits, '_' and '.', so "x = g.|" yields "g." and
    /// "math.fl|" yields "math.fl"; text after the caret is ignored.
    /// </summary>
    private string GetCurrentWord()
    {
        var doc = _editor.Document;
        var offset = _editor.CaretOffset;
        if (offset == 0) return string.Empty;

        var start = offset;
        while (start > 0)
        {
            var c = doc.GetCharAt(start - 1);
            if (!char.IsLetterOrDigit(c) && c != '_' && c != '.')
                break;
            start--;
        }

        return doc.GetText(start, offset - start);
    }

    /// <summary>
    /// Assumes the character just before the caret is the '(' that was typed and reads the dotted
    /// name before it, so "string.format(|" yields "string.format". A '(' at offset 0 yields an
    /// empty name.
    /// </summary>
    private string GetMethodNameBeforeParen()
    {
        var doc = _editor.Document;
        var offset = _editor.CaretOffset;
        var parenOffset = offset - 1;
        if (parenOffset <= 0) return string.Empty;

        var end = parenOffset;
        var start = end;
        while (start > 0)
        {
            var c = doc.GetCharAt(start - 1);
            if (!char.IsLetterOrDigit(c) && c != '_' && c != '.')
                break;
            start--;
        }

        return doc.GetText(start, end - start);
    }

    /// <summary>
    /// No window opens for an unknown method or one without parameters; any completion popup is
    /// closed first so the two don't overlap.
    /// </summary>
    private void TryShowSignatureHelp()
    {
        var methodName = GetMethodNameBeforeParen();
        if (string.IsNullOrEmpty(methodName)) return;

        if (!SignatureHelpProvider.TryGetMethod(methodName, out var method) || method == null)
            return;

        if (method.Parameters.Count == 0) return;

        _completionWindow?.Close();

        _insightProvider = SignatureHelpProvider.CreateProvider(method);
        // Recorded so UpdateSignatureHelp can count arguments from this '(' up to the caret.
        _openParenOffset = _editor.CaretOffset - 1;

        _insightWindow = new OverloadInsightWindow(_editor.TextArea);
        _insightWindow.Provider = _insightProvider;
        _insightWindow.Closed += (_, _) =>
        {
            _insightWindow = null;
            _insightProvider = null;
        };
        _insightWindow.Show();
    }

    /// <summary>
    /// Called on each ',' while signature help is open; the provider derives the active parameter
    /// index from the text between the '(' and the caret.
    /// </summary>
    private void UpdateSignatureHelp()
    {
        if (_insightWindow == null || _insightProvider == null) return;

        var paramIndex = SignatureHelpProvider.GetParameterIndex(
            _editor.Document, _openParenOffset, _editor.CaretOffset);
        _insightProvider.ActiveParameterIndex = paramIndex;
    }

    /// <summary>
    /// Hides UserControl.Focus so callers put keyboard focus on the inner editor rather than the
    /// wrapper.
    /// </summary>
    public new void Focus()
    {
        _editor.Focus();
    }

    public void SelectAll()
    {
        _editor.SelectAll();
    }

    public void Clear()
    {
        _editor.Clear();
    }

    public void InsertAtCaret(string text)
    {
        _editor.Document.Insert(_editor.CaretOffset, text);
    }

    /// <summary>
    /// Clamped to the document bounds, so with the caret at 5 an offset of -10 lands at 0.
    /// </summary>
    public void MoveCaretRelative(int offset)
    {
        _editor.CaretOffset = Math.Clamp(_editor.CaretOffset + offset, 0, _editor.Document.TextLength);
    }

    /// <summary>
    /// Matches the editor's own tab setting; with the constructor's options this is two spaces.
    /// </summary>
    private string GetIndentUnit()
    {
        if (!_editor.Options.ConvertTabsToSpaces)
            return "\t";
        return new string(' ', _editor.Options.IndentationSize);
    }

    /// <summary>
    /// Only spaces and tabs count, so "  \tx" yields "  \t".
    /// </summary>
    private static string GetLeadingWhitespace(string line)
    {
        int i = 0;
        while (i < line.Length && (line[i] == ' ' || line[i] == '\t'))
            i++;
        return line.Substring(0, i);
    }

    /// <summary>
    /// The prefix depends on the language: "//" for JavaScript, "#" for Janet and "--" for
    /// everything else.
    /// </summary>
    private void ToggleLineComment()
    {
        var commentPrefix = _language switch
        {
            ScriptLanguage.JavaScript => "//",
            ScriptLanguage.Janet => "#",
            _ => "--",
        };

        var doc = _editor.Document;
        var selection = _editor.TextArea.Selection;
        int startLine, endLine;
        if (selection.IsEmpty)
        {
            startLine = endLine = _editor.TextArea.Caret.Line;
        }
        else
        {
            // Selections may run backwards, so lines are ordered with Min and Max and the column
            // belongs to whichever end is lower.
            startLine = Math.Min(selection.StartPosition.Line, selection.EndPosition.Line);
            endLine = Math.Max(selection.StartPosition.Line, selection.EndPosition.Line);
            var endColumn = selection.StartPosition.Line > selection.EndPosition.Line
                ? selection.StartPosition.Column
                : selection.EndPosition.Column;
            if (endColumn == 1 && endLine > startLine)
                endLine--;
        }

        // Blank lines are ignored in this check; the block is uncommented only when every
        // non-blank line already starts with the prefix, otherwise every line, blank ones
        // included, gets one.
        var allCommented = true;
        for (int i = startLine; i <= endLine; i++)
        {
            var line = doc.GetLineByNumber(i);
            var text = doc.GetText(line).TrimStart();
            if (text.Length > 0 && !text.StartsWith(commentPrefix))
            {
                allCommented = false;
                break;
            }
        }

        // Grouping the edits between BeginUpdate and EndUpdate makes the whole toggle a single
        // undo step.
        doc.BeginUpdate();
        for (int i = startLine; i <= endLine; i++)
        {
            var line = doc.GetLineByNumber(i);
            var raw = doc.GetText(line);
            var indent = GetLeadingWhitespace(raw);
            if (allCommented)
            {
                var rest = raw.Substring(indent.Length);
                // The prefix plus one following space is removed when present, so both "  -- x"
                // and "  --x" become "  x".
                if (rest.StartsWith(commentPrefix + " "))
                    doc.Replace(line.Offset + indent.Length, commentPrefix.Length + 1, "");
                else if (rest.StartsWith(commentPrefix))
                    doc.Replace(line.Offset + indent.Length, commentPrefix.Length, "");
            }
            else
            {
                doc.Insert(line.Offset + indent.Length, commentPrefix + " ");
            }
        }
        doc.EndUpdate();
    }

    /// <summary>
    /// Without a selection the caret line, without its line break, is copied below it and the caret
    /// moves to the copy at the same column; with one, the selected text is inserted right after
    /// itself, so "ab[cd]ef" becomes "abcdcdef".
    /// </summary>
    private void DuplicateLine()
    {
        var doc = _editor.Document;
        if (_editor.TextArea.Selection.IsEmpty)
        {
            var line = doc.GetLineByNumber(_editor.TextArea.Caret.Line);
            var text = doc.GetText(line);
            var column = _editor.TextArea.Caret.Column;
            doc.Insert(line.EndOffset, "\n" + text);
            _editor.TextArea.Caret.Line = line.LineNumber + 1;
            _editor.TextArea.Caret.Column = column;
        }
        else
        {
            var text = _editor.SelectedText;
            var endOffset = _editor.SelectionStart + _editor.SelectionLength;
            doc.Insert(endOffset, text);
        }
    }

    private void MoveLineUp()
    {
        var doc = _editor.Document;
        var lineNum = _editor.TextArea.Caret.Line;
        if (lineNum <= 1) return;

        var current = doc.GetLineByNumber(lineNum);
        var above = doc.GetLineByNumber(lineNum - 1);
        var currentText = doc.GetText(current);
        var aboveText = doc.GetText(above);
        var column = _editor.TextArea.Caret.Column;

        doc.BeginUpdate();
        doc.Replace(above.Offset, above.Length, currentText);
        // Looked up again because the first replacement shifts this line's offset by the
        // difference in length between the two texts.
        var newCurrent = doc.GetLineByNumber(lineNum);
        doc.Replace(newCurrent.Offset, newCurrent.Length, aboveText);
        doc.EndUpdate();

        _editor.TextArea.Caret.Line = lineNum - 1;
        _editor.TextArea.Caret.Column = column;
    }

    /// <summary>
    /// Mirror of MoveLineUp: the caret line's text is swapped with the line below and the caret
    /// follows it down, doing nothing on the last line.
    /// </summary>
    private void MoveLineDown()
    {
        var doc = _editor.Document;
        var lineNum = _editor.TextArea.Caret.Line;
        if (lineNum >= doc.LineCount) return;

        var current = doc.GetLineByNumber(lineNum);
        var below = doc.GetLineByNumber(lineNum + 1);
        var currentText = doc.GetText(current);
        var belowText = doc.GetText(below);
        var column = _editor.TextArea.Caret.Column;

        doc.BeginUpdate();
        doc.Replace(below.Offset, below.Length, currentText);
        var newCurrent = doc.GetLineByNumber(lineNum);
        doc.Replace(newCurrent.Offset, newCurrent.Length, belowText);
        doc.EndUpdate();

        _editor.TextArea.Caret.Line = lineNum + 1;
        _editor.TextArea.Caret.Column = column;
    }

    /// <summary>
    /// Removes the caret line together with one line break so no blank line is left behind.
    /// </summary>
    private void DeleteCurrentLine()
    {
        var doc = _editor.Document;
        var lineNum = _editor.TextArea.Caret.Line;
        var line = doc.GetLineByNumber(lineNum);

        if (doc.LineCount == 1)
        {
            doc.Remove(0, doc.TextLength);
            return;
        }

        if (lineNum == doc.LineCount)
        {
            var prevLine = doc.GetLineByNumber(lineNum - 1);
            doc.Remove(prevLine.EndOffset, line.EndOffset - prevLine.EndOffset);
        }
        else
        {
            doc.Remove(line.Offset, line.TotalLength);
        }
    }

    public void OpenFind()
    {
        _findReplacePanel.Open(showReplace: false);
    }

    public void OpenFindReplace()
    {
        _findReplacePanel.Open(showReplace: true);
    }

    /// <summary>
    /// Rebuilds the match list, records the document version it belongs to, and selects the first
    /// match at or after the caret, wrapping to the first one otherwise. With matches at 5, 20 and
    /// 40 and the caret at 25, match index 2 is selected.
    /// </summary>
    private void OnSearchRequested(string pattern, bool matchCase, bool useRegex)
    {
        _searchMatches = FindMatches(pattern, matchCase, useRegex);
        _searchVersion = _editor.Document.Version;
        _searchHighlighter.Matches = _searchMatches;
        if (_searchMatches.Count > 0)
        {
            var caret = _editor.CaretOffset;
            _currentMatchIndex = 0;
            for (int i = 0; i < _searchMatches.Count; i++)
            {
                if (_searchMatches[i].Offset >= caret)
                {
                    _currentMatchIndex = i;
                    break;
                }
            }
            _searchHighlighter.CurrentMatchIndex = _currentMatchIndex;
            SelectMatch(_currentMatchIndex);
        }
        else
        {
            _currentMatchIndex = -1;
            _searchHighlighter.CurrentMatchIndex = -1;
        }
        _findReplacePanel.UpdateMatchCount(_currentMatchIndex, _searchMatches.Count);
    }

    /// <summary>
    /// Returns matches in ascending offset order; an empty pattern or a regex that fails to parse
    /// gives an empty list.
    /// </summary>
    private List<(int Offset, int Length)> FindMatches(string pattern, bool matchCase, bool useRegex)
    {
        var results = new List<(int, int)>();
        if (string.IsNullOrEmpty(pattern)) return results;

        var text = _editor.Text;
        if (useRegex)
        {
            try
            {
                var opts = System.Text.RegularExpressions.RegexOptions.Compiled;
                if (!matchCase) opts |= System.Text.RegularExpressions.RegexOptions.IgnoreCase;
                var regex = new System.Text.RegularExpressions.Regex(pattern, opts);
                foreach (System.Text.RegularExpressions.Match match in regex.Matches(text))
                {
                    // Zero-length regex matches, such as those of "a*" between characters, are
                    // skipped because they can't be selected or highlighted.
                    if (match.Length > 0)
                        results.Add((match.Index, match.Length));
                }
            }
            catch (System.Text.RegularExpressions.RegexParseException)
            {
            }
        }
        else
        {
            // Plain search is non-overlapping because the scan restarts after each hit: "aa" in
            // "aaaa" is found at 0 and 2 only.
            var comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            var index = 0;
            while ((index = text.IndexOf(pattern, index, comparison)) >= 0)
            {
                results.Add((index, pattern.Length));
                index += pattern.Length;
            }
        }
        return results;
    }

    /// <summary>
    /// Highlights other occurrences of the selected text or of the word under the caret. The word
    /// must be at least two identifier characters, so a dotted word from GetWordAtOffset such as
    /// "a.b" clears the highlights.
    /// </summary>
    private void UpdateSelectedWordHighlights()
    {
        var selection = _editor.TextArea.Selection;
        string? word;
        if (!selection.IsEmpty)
        {
            word = selection.GetText();
        }
        else
        {
            word = GetWordAtOffset(_editor.CaretOffset);
        }

        if (word.Length < 2 || !word.All(c => IsIdentifierChar(c)))
        {
            _selectedWordHighlighter.Clear();
            return;
        }

        var allMatches = FindMatches(word, matchCase: true, useRegex: false);
        var text = _editor.Text;
        // Case-sensitive matches are kept only when they stand as whole words; characters past
        // either end of the text count as spaces.
        var filtered = allMatches.Where(m =>
        {
            var before = m.Offset > 0 ? text[m.Offset - 1] : ' ';
            var after = m.Offset + m.Length < text.Length ? text[m.Offset + m.Length] : ' ';
            return !IsIdentifierChar(before) && !IsIdentifierChar(after);
        }).ToList();

        // A single whole-word occurrence is the word itself, so nothing is highlighted unless it
        // appears at least twice.
        if (filtered.Count < 2)
        {
            _selectedWordHighlighter.Clear();
        }
        else
        {
            _selectedWordHighlighter.CaretOffset = _editor.CaretOffset;
            _selectedWordHighlighter.Matches = filtered;
        }
    }

    /// <summary>
    /// Wraps from the last match to the first; from -1 it moves to match 0.
    /// </summary>
    public void FindNext()
    {
        if (_searchMatches.Count == 0) return;
        _currentMatchIndex = (_currentMatchIndex + 1) % _searchMatches.Count;
        _searchHighlighter.CurrentMatchIndex = _currentMatchIndex;
        SelectMatch(_currentMatchIndex);
        _findReplacePanel.UpdateMatchCount(_currentMatchIndex, _searchMatches.Count);
    }

    /// <summary>
    /// Adding Count before taking the remainder keeps the index non-negative, so from match 0 it
    /// wraps to the last match.
    /// </summary>
    public void FindPrevious()
    {
        if (_searchMatches.Count == 0) return;
        _currentMatchIndex = (_currentMatchIndex - 1 + _searchMatches.Count) % _searchMatches.Count;
        _searchHighlighter.CurrentMatchIndex = _currentMatchIndex;
        SelectMatch(_currentMatchIndex);
        _findReplacePanel.UpdateMatchCount(_currentMatchIndex, _searchMatches.Count);
    }

    /// <summary>
    /// Selects the match and scrolls it into view; an index outside the list is ignored.
    /// </summary>
    private void SelectMatch(int index)
    {
        if (index < 0 || index >= _searchMatches.Count) return;
        var (offset, length) = _searchMatches[index];
        _editor.Select(offset, length);
        var location = _editor.Document.GetLocation(offset);
        _editor.ScrollTo(location.Line, location.Column);
    }

    private void ReplaceCurrent(string replacement)
    {
        if (_currentMatchIndex < 0 || _currentMatchIndex >= _searchMatches.Count) return;
        var (offset, length) = _searchMatches[_currentMatchIndex];
        // Replaces only when the selection still matches the current match exactly. The replaced
        // match is dropped and later offsets are shifted by the change in length.
        if (_editor.SelectionStart == offset && _editor.SelectionLength == length)
        {
            _editor.Document.Replace(offset, length, replacement);
            var delta = replacement.Length - length;
            _searchMatches.RemoveAt(_currentMatchIndex);
            for (int i = _currentMatchIndex; i < _searchMatches.Count; i++)
                _searchMatches[i] = (_searchMatches[i].Offset + delta, _searchMatches[i].Length);
            // Stepping back one lets the next FindNext land on the match that followed the
            // replaced one, which now sits at the old index.
            _currentMatchIndex--;
            // The shifted offsets now describe the edited document, so the stored version is
            // advanced and ReplaceAll will still accept the list.
            _searchVersion = _editor.Document.Version;
            _searchHighlighter.Matches = _searchMatches;
            _searchHighlighter.CurrentMatchIndex = _currentMatchIndex;
            _findReplacePanel.UpdateMatchCount(_currentMatchIndex, _searchMatches.Count);
        }
    }

    /// <summary>
    /// Runs only when the document is unchanged since the matches were computed or last adjusted,
    /// meaning the same document at the same version.
    /// </summary>
    private void ReplaceAll(string replacement)
    {
        if (_searchMatches.Count == 0) return;
        var version = _editor.Document.Version;
        if (_searchVersion == null || !_searchVersion.BelongsToSameDocumentAs(version)
            || version.CompareAge(_searchVersion) != 0) return;
        _editor.Document.BeginUpdate();
        // Replacing from the last match backwards keeps earlier offsets valid; with matches at 3
        // and 10, editing at 10 first leaves offset 3 untouched. The loop is wrapped in one update
        // so it undoes as one step.
        for (int i = _searchMatches.Count - 1; i >= 0; i--)
        {
            var (offset, length) = _searchMatches[i];
            _editor.Document.Replace(offset, length, replacement);
        }
        _editor.Document.EndUpdate();
    }

    /// <summary>
    /// Drops the matches and their highlights and gives keyboard focus back to the editor.
    /// </summary>
    private void OnFindClosed()
    {
        _searchMatches.Clear();
        _currentMatchIndex = -1;
        _searchHighlighter.Clear();
        _editor.Focus();
    }

    /// <summary>
    /// Any value is passed on to the execution-line renderer, but only a positive line is scrolled
    /// to.
    /// </summary>
    public void SetCurrentLine(int line)
    {
        HighlightedLine = line;
        if (line > 0) ScrollToLine(line);
    }

    /// <summary>
    /// Line numbers outside 1..LineCount are ignored; otherwise the view scrolls to the line and
    /// the caret moves to it.
    /// </summary>
    public void ScrollToLine(int line)
    {
        if (line <= 0 || line > _editor.Document.LineCount) return;
        var docLine = _editor.Document.GetLineByNumber(line);
        _editor.ScrollTo(line, 0);
        _editor.TextArea.Caret.Line = line;
        _editor.TextArea.Caret.Column = 0;
    }

    public void ToggleBreakpoint(int line)
    {
        _breakpointMargin.ToggleBreakpoint(line);
    }

    public void AddBreakpoint(int line)
    {
        _breakpointMargin.AddBreakpoint(line);
    }

    public void RemoveBreakpoint(int line)
    {
        _breakpointMargin.RemoveBreakpoint(line);
    }

    public void ClearAllBreakpoints()
    {
        _breakpointMargin.ClearBreakpoints();
    }

    public bool HasBreakpoint(int line)
    {
        return _breakpointMargin.HasBreakpoint(line);
    }

    /// <summary>
    /// The mouse point is shifted by the scroll offset to get a document position; GetPositionFloor
    /// gives null where there is no text, and the tooltip opens only if the provider has
    /// documentation for the word there.
    /// </summary>
    private void OnMouseHover(object sender, MouseEventArgs e)
    {
        var position = _editor.TextArea.TextView.GetPositionFloor(
            e.GetPosition(_editor.TextArea.TextView) + _editor.TextArea.TextView.ScrollOffset);
        if (position == null) return;

        var offset = _editor.Document.GetOffset(position.Value.Location);
        var word = GetWordAtOffset(offset);
        if (string.IsNullOrEmpty(word)) return;

        string? doc = _language == ScriptLanguage.JavaScript
            ? JavaScriptHoverProvider.GetDocumentation(word)
            : LuaHoverProvider.GetDocumentation(word);

        if (doc == null) return;

        _hoverToolTip = new ToolTip
        {
            Content = new TextBlock
            {
                Text = doc,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 400,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11
            },
            PlacementTarget = _editor.TextArea.TextView,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse,
            IsOpen = true
        };
    }

    /// <summary>
    /// Closes whichever tooltip is stored, including one opened by ShowDocumentationAtCaret.
    /// </summary>
    private void OnMouseHoverStopped(object sender, MouseEventArgs e)
    {
        if (_hoverToolTip != null)
        {
            _hoverToolTip.IsOpen = false;
            _hoverToolTip = null;
        }
    }

    /// <summary>
    /// Uses the word at the caret instead of under the mouse, but the tooltip is still placed at
    /// the mouse pointer and is closed the next time hovering stops.
    /// </summary>
    private void ShowDocumentationAtCaret()
    {
        var word = GetWordAtOffset(_editor.CaretOffset);
        if (string.IsNullOrEmpty(word)) return;

        var doc = _language == ScriptLanguage.JavaScript
            ? JavaScriptHoverProvider.GetDocumentation(word)
            : LuaHoverProvider.GetDocumentation(word);
        if (doc == null) return;

        _hoverToolTip = new ToolTip
        {
            Content = new TextBlock
            {
                Text = doc,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 400,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11
            },
            PlacementTarget = _editor.TextArea.TextView,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse,
            IsOpen = true
        };
    }

    /// <summary>
    /// Expands left and right over identifier characters and dots, so with "math.floor(x)" an
    /// offset on 'f' or on the '(' both return "math.floor". An offset equal to the text length
    /// returns empty, so a caret at the very end of the document has no word.
    /// </summary>
    private string GetWordAtOffset(int offset)
    {
        var doc = _editor.Document;
        if (offset < 0 || offset >= doc.TextLength) return string.Empty;

        var start = offset;
        while (start > 0 && IsIdentifierOrDotChar(doc.GetCharAt(start - 1)))
            start--;

        var end = offset;
        while (end < doc.TextLength && IsIdentifierOrDotChar(doc.GetCharAt(end)))
            end++;

        if (start == end) return string.Empty;
        return doc.GetText(start, end - start);
    }

    /// <summary>
    /// char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII.
    /// </summary>
    private static bool IsIdentifierChar(char c)
    {
        return char.IsLetterOrDigit(c) || c == '_';
    }

    private static bool IsIdentifierOrDotChar(char c)
    {
        return char.IsLetterOrDigit(c) || c == '_' || c == '.';
    }
}
