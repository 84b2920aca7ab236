using System;
using Talletix.Actions;

namespace Talletix.Panels
{
    /// <summary>
    /// Event args for when a step is saved from the editor.
    /// </summary>
    public class StepEditorSaveEventArgs : EventArgs
    {
        /// <summary>
        /// The saved step.
        /// </summary>
        public ActionStep Step { get; }

        /// <summary>
        /// Whether this is a new step (not a modification of existing).
        /// </summary>
        public bool IsNewStep { get; }

        /// <summary>
        /// Holds the step and whether the editor created it, so a handler can add a new step rather
        /// than replace an existing one.
        /// </summary>
        public StepEditorSaveEventArgs(ActionStep step, bool isNewStep)
        {
            Step = step;
            IsNewStep = isNewStep;
        }
    }
}
