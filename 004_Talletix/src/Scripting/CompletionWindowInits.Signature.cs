using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;

namespace Talletix.Scripting;

// ── Signature Help (parameter hints) ─────────────────────────────────────────

/// <summary>
/// Helpers for signature help (parameter hints): method and interface lookup,
/// provider creation and detection of the parameter the user is currently typing.
/// </summary>
public static class SignatureHelpProvider
{
    /// <summary>
    /// Both lookups are built on first use and then reused for the life of the process.
    /// </summary>
    private static readonly Lazy<Dictionary<string, TsMethod>> _methodLookup =
        new(() => CompletionDataGenerator.BuildMethodLookup());

    /// <summary>
    /// ToDictionary throws on duplicate interface names, so names in ApiRegistry.Interfaces must be
    /// unique.
    /// </summary>
    private static readonly Lazy<Dictionary<string, TsInterface>> _interfaceLookup =
        new(() => ApiRegistry.Interfaces.ToDictionary(i => i.Name));

    /// <summary>Find a TsInterface by its name (e.g. "MongoDbConnectOptions").</summary>
    public static TsInterface? FindInterface(string typeName)
        => _interfaceLookup.Value.TryGetValue(typeName, out var i) ? i : null;

    /// <summary>Try to find a method by its global name (e.g. "loop", "mongo.connect").</summary>
    public static bool TryGetMethod(string methodName, out TsMethod method)
        => _methodLookup.Value.TryGetValue(methodName, out method!);

    /// <summary>Create an overload provider for the given method.</summary>
    public static OverloadProvider CreateProvider(TsMethod method)
        => new(method);

    /// <summary>
    /// Count top-level commas between the matching "(" and the caret.
    /// Skips commas inside strings, nested brackets/parens, and array literals.
    /// </summary>
    public static int GetParameterIndex(TextDocument doc, int openParenOffset, int caretOffset)
    {
        int depth = 0;
        int paramIndex = 0;
        char inString = '\0'; // tracks active quote char: " ' `
        // Scans only up to the caret, and never past the document end if the caret offset is
        // stale. Example: "(a, [1, 2], b" with the caret at the end gives 2, since the commas
        // inside [ ] are at depth 1.
        for (int i = openParenOffset + 1; i < caretOffset && i < doc.TextLength; i++)
        {
            char ch = doc.GetCharAt(i);

            // String literal tracking
            if (inString != '\0')
            {
                // A quote preceded by a backslash is treated as escaped. An escaped backslash
                // before the quote is not recognized, so "\\" keeps the string open.
                if (ch == inString && (i == 0 || doc.GetCharAt(i - 1) != '\\'))
                    inString = '\0';
                continue;
            }
            if (ch == '"' || ch == '\'' || ch == '`')
            {
                inString = ch;
                continue;
            }

            switch (ch)
            {
                case '(' or '[' or '{':
                    depth++;
                    break;
                case ')' or ']' or '}':
                    // Depth can go below zero if a closing bracket appears before its opener;
                    // commas are then not counted until the depth returns to zero.
                    depth--;
                    break;
                case ',' when depth == 0:
                    paramIndex++;
                    break;
            }
        }
        return paramIndex;
    }

}

/// <summary>
/// AvalonEdit overload provider for a single method. Shows the method signature with
/// the active parameter bolded and its description underneath.
/// </summary>
public class OverloadProvider : IOverloadProvider, INotifyPropertyChanged
{
    private readonly TsMethod _method;
    private int _selectedIndex;
    private int _activeParameterIndex;

    public OverloadProvider(TsMethod method)
    {
        _method = method;
    }

    /// <summary>
    /// Each provider wraps exactly one method, so there is only one overload and no overload
    /// counter text.
    /// </summary>
    public int Count => 1;

    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            if (_selectedIndex != value)
            {
                _selectedIndex = value;
                OnPropertyChanged(nameof(SelectedIndex));
                // Header and content depend on the selection, so bindings are told to refresh them
                // too.
                OnPropertyChanged(nameof(CurrentHeader));
                OnPropertyChanged(nameof(CurrentContent));
            }
        }
    }

    /// <summary>Index of the parameter the user is currently typing (0-based).</summary>
    public int ActiveParameterIndex
    {
        get => _activeParameterIndex;
        set
        {
            if (_activeParameterIndex != value)
            {
                _activeParameterIndex = value;
                // The header bolds the active parameter and the content describes it, so both must
                // be re-rendered.
                OnPropertyChanged(nameof(CurrentHeader));
                OnPropertyChanged(nameof(CurrentContent));
            }
        }
    }

    public string CurrentIndexText => string.Empty;

    // ── CurrentHeader: rich signature with active parameter highlighted ──────

    public object CurrentHeader
    {
        // A new TextBlock is built on every read, because WPF elements can have only one parent.
        get
        {
            var block = new TextBlock
            {
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12
            };

            var asyncPrefix = _method.IsAsync ? "await " : "";
            block.Inlines.Add(new Run(asyncPrefix + _method.FullName + "("));

            // Render each parameter; the active one gets bold, others gray.
            for (int i = 0; i < _method.Parameters.Count; i++)
            {
                if (i > 0)
                    block.Inlines.Add(new Run(", "));

                var p = _method.Parameters[i];
                // Optional parameters are shown in square brackets, e.g. "[timeout]".
                var label = p.Optional ? "[" + p.Name + "]" : p.Name;

                if (i == _activeParameterIndex)
                {
                    block.Inlines.Add(new Run(label)
                    {
                        FontWeight = FontWeights.Bold
                    });
                }
                else
                {
                    block.Inlines.Add(new Run(label)
                    {
                        Foreground = System.Windows.Media.Brushes.Gray
                    });
                }
            }

            block.Inlines.Add(new Run(")"));

            return block;
        }
    }

    // ── CurrentContent: description of the active parameter ─────────────────

    public object CurrentContent
    {
        get
        {
            // When the caret has gone past the last parameter, or the index is negative, the
            // method description is shown instead.
            if (_activeParameterIndex < 0 || _activeParameterIndex >= _method.Parameters.Count)
                return _method.Description;

            var activeParam = _method.Parameters[_activeParameterIndex];
            var optionalMark = activeParam.Optional ? " (optional)" : "";
            // If a parameter has no description, its type string is shown as the description.
            var desc = activeParam.Description ?? activeParam.Type.ToTypeString();
            var content = $"{activeParam.Name}: {activeParam.Type.ToTypeString()}{optionalMark}\n{desc}";

            // If the type is a known interface, show its properties as sub-hints
            var iface = SignatureHelpProvider.FindInterface(activeParam.Type.Name);
            if (iface != null && iface.Properties.Count > 0)
            {
                content += "\n\nProperties:";
                foreach (var p in iface.Properties)
                {
                    var pOpt = p.Optional ? "?" : "";
                    var pDesc = !string.IsNullOrEmpty(p.Description) ? " — " + p.Description : "";
                    content += $"\n  {p.Name}{pOpt}: {p.Type.ToTypeString()}{pDesc}";
                }
            }

            return content;
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string name)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
