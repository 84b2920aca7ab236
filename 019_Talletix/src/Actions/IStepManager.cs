using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Talletix.Actions;

/// <summary>
/// Interface for step management operations.
/// </summary>
public interface IStepManager
{
    /// <summary>
    /// All steps in the current sequence.
    /// </summary>
    ObservableCollection<ActionStep> Steps { get; }

    /// <summary>
    /// Adds a step to the end of the sequence.
    /// </summary>
    void Add(ActionStep step);

    /// <summary>
    /// Inserts a step after the specified step.
    /// </summary>
    void AddAfter(string afterStepId, ActionStep step);

    /// <summary>
    /// Updates an existing step.
    /// </summary>
    void Update(ActionStep step);

    /// <summary>
    /// Removes a step by ID.
    /// </summary>
    void Remove(string stepId);

    /// <summary>
    /// Moves a step up one position.
    /// </summary>
    void MoveUp(string stepId);

    /// <summary>
    /// Moves a step down one position.
    /// </summary>
    void MoveDown(string stepId);

    /// <summary>
    /// Clears all steps.
    /// </summary>
    void Clear();

    /// <summary>
    /// Loads steps from an enumerable (replacing current steps).
    /// </summary>
    void Load(IEnumerable<ActionStep> steps);
}
