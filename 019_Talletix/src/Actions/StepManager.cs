using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Talletix.Actions;

/// <summary>
/// Manages CRUD operations for action steps within sequences.
/// </summary>
public class StepManager : IStepManager
{
    private readonly ObservableCollection<ActionStep> _steps = new();

    /// <summary>
    /// All steps in the current sequence.
    /// </summary>
    public ObservableCollection<ActionStep> Steps => _steps;

    /// <summary>
    /// Adds a step to the end of the sequence.
    /// </summary>
    public void Add(ActionStep step)
    {
        // Order is set to the current count, which matches the position only while earlier Order
        // values are contiguous.
        step.Order = _steps.Count;
        _steps.Add(step);
    }

    /// <summary>
    /// Inserts a step after the specified step.
    /// </summary>
    public void AddAfter(string afterStepId, ActionStep step)
    {
        var index = FindIndex(afterStepId);
        if (index >= 0)
        {
            _steps.Insert(index + 1, step);
            // Inserting shifts every later step, so all Order values are rewritten to match list
            // positions.
            ReorderSteps();
        }
        else
        {
            // An unknown anchor ID appends the step instead of failing.
            Add(step);
        }
    }

    /// <summary>
    /// Updates an existing step.
    /// </summary>
    public void Update(ActionStep step)
    {
        var index = FindIndex(step.Id);
        if (index >= 0)
        {
            // Replacing by index keeps the incoming step's Order as given; no renumbering follows.
            _steps[index] = step;
        }
    }

    /// <summary>
    /// Removes a step by ID.
    /// </summary>
    public void Remove(string stepId)
    {
        var step = _steps.FirstOrDefault(s => s.Id == stepId);
        if (step != null)
        {
            _steps.Remove(step);
            ReorderSteps();
        }
    }

    /// <summary>
    /// Moves a step up one position.
    /// </summary>
    public void MoveUp(string stepId)
    {
        var index = FindIndex(stepId);
        // Index 0 is already at the top, and -1 means not found; both leave the list unchanged.
        if (index > 0)
        {
            var step = _steps[index];
            _steps.RemoveAt(index);
            _steps.Insert(index - 1, step);
            ReorderSteps();
        }
    }

    /// <summary>
    /// Moves a step down one position.
    /// </summary>
    public void MoveDown(string stepId)
    {
        var index = FindIndex(stepId);
        if (index >= 0 && index < _steps.Count - 1)
        {
            var step = _steps[index];
            _steps.RemoveAt(index);
            _steps.Insert(index + 1, step);
            ReorderSteps();
        }
    }

    /// <summary>
    /// Clears all steps.
    /// </summary>
    public void Clear()
    {
        // Clear needs no renumbering since no steps remain.
        _steps.Clear();
    }

    /// <summary>
    /// Loads steps from an enumerable (replacing current steps).
    /// </summary>
    public void Load(IEnumerable<ActionStep> steps)
    {
        _steps.Clear();
        foreach (var step in steps)
        {
            _steps.Add(step);
        }

        // Loaded steps are renumbered from 0, discarding any Order values they carried.
        ReorderSteps();
    }

    private int FindIndex(string stepId)
    {
        for (int i = 0; i < _steps.Count; i++)
        {
            if (_steps[i].Id == stepId)
                return i;
        }

        return -1;
    }

    private void ReorderSteps()
    {
        for (int i = 0; i < _steps.Count; i++)
        {
            _steps[i].Order = i;
        }
    }
}
