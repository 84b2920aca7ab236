using System;
using System.Collections.Generic;

namespace Talletix.Actions;

/// <summary>
/// Represents state for a ForEach iteration.
/// </summary>
public class IterationContext
{
    /// <summary>
    /// Unique identifier for this context.
    /// </summary>
    public string Id { get; } = Guid.NewGuid().ToString();

    /// <summary>
    /// The CSS/XPath selector for elements to iterate.
    /// </summary>
    public string ElementSelector { get; set; } = "";

    /// <summary>
    /// Type of selector (css or xpath).
    /// </summary>
    public string SelectorType { get; set; } = "css";

    /// <summary>
    /// List of XPaths for each matched element.
    /// </summary>
    public List<string> ElementXPaths { get; set; } = new();

    /// <summary>
    /// Current iteration index (0-based).
    /// </summary>
    public int CurrentIndex { get; set; }

    /// <summary>
    /// Total number of elements found.
    /// </summary>
    public int TotalCount { get; set; }

    /// <summary>
    /// Variable name for current element XPath (e.g., "item" -> {{item}}).
    /// </summary>
    public string VariableName { get; set; } = "item";

    /// <summary>
    /// Current element's XPath (set during iteration).
    /// </summary>
    public string? CurrentElementXPath { get; set; }

    /// <summary>
    /// Parent iteration context ID if nested.
    /// </summary>
    public string? ParentContextId { get; set; }

    /// <summary>
    /// Whether there are more iterations to process.
    /// </summary>
    public bool HasMoreIterations => CurrentIndex < TotalCount - 1;

    /// <summary>
    /// Advances to next iteration and updates CurrentElementXPath.
    /// </summary>
    public void MoveNext()
    {
        // Advancing stops at TotalCount - 1, so MoveNext on the last element is a no-op and the
        // index never runs past the end.
        if (HasMoreIterations)
        {
            CurrentIndex++;
            // TotalCount and ElementXPaths are set separately; if the list is shorter, the current
            // XPath becomes null instead of throwing.
            CurrentElementXPath = CurrentIndex < ElementXPaths.Count
                ? ElementXPaths[CurrentIndex]
                : null;
        }
    }
}

/// <summary>
/// Stack of iteration contexts for nested ForEach loops.
/// </summary>
public class IterationContextStack
{
    private readonly Stack<IterationContext> _contexts = new();

    /// <summary>
    /// Current iteration context (top of stack), or null if not iterating.
    /// </summary>
    public IterationContext? Current => _contexts.Count > 0 ? _contexts.Peek() : null;

    /// <summary>
    /// Whether we are currently inside any ForEach loop.
    /// </summary>
    public bool IsIterating => _contexts.Count > 0;

    /// <summary>
    /// Nesting depth of iteration contexts.
    /// </summary>
    public int Depth => _contexts.Count;

    /// <summary>
    /// Pushes a new iteration context onto the stack.
    /// </summary>
    public void Push(IterationContext context)
    {
        // The parent link is captured before pushing, so the outermost context gets null and each
        // nested one points at the previous top.
        context.ParentContextId = Current?.Id;
        _contexts.Push(context);
    }

    /// <summary>
    /// Pops the current iteration context from the stack.
    /// </summary>
    public IterationContext? Pop()
    {
        // Popping an empty stack returns null rather than throwing, so unbalanced pops are
        // tolerated.
        return _contexts.Count > 0 ? _contexts.Pop() : null;
    }

    /// <summary>
    /// Clears all iteration contexts.
    /// </summary>
    public void Clear()
    {
        _contexts.Clear();
    }

    /// <summary>
    /// Substitutes {{variableName}} patterns with current iteration XPathes.
    /// Also handles {{variableName.index}} and {{index}} patterns.
    /// </summary>
    public string? SubstituteVariables(string? input)
    {
        // Outside any loop the input is returned unchanged, so "{{item}}" placeholders survive as
        // literal text.
        if (string.IsNullOrEmpty(input) || !IsIterating)
            return input;

        var result = input;
        var current = Current;

        if (current == null)
            return input;

        // Substitute from innermost to outermost context
        foreach (var ctx in _contexts)
        {
            // Stack enumeration runs top to bottom, so when inner and outer loops share a variable
            // name the innermost value wins.
            var varName = ctx.VariableName ?? "item";

            // {{varName}} -> XPath of current element
            result = result.Replace($"{{{{{varName}}}}}", ctx.CurrentElementXPath ?? "");

            // {{varName.index}} -> current iteration index
            result = result.Replace($"{{{{{varName}.index}}}}", ctx.CurrentIndex.ToString());
        }

        // {{index}} -> current iteration index (legacy support, innermost)
        result = result.Replace("{{index}}", current.CurrentIndex.ToString());

        return result;
    }
}
