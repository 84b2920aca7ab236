/*
 * An exception carrying a kind value and an optional object beside its message, both set once at
 * construction.
 */
using System;

namespace Talletix.Services
{
    public sealed class PipelineAuthoringException : Exception
    {
        public PipelineAuthoringException(
            PipelineAuthoringErrorKind kind,
            string message,
            object? dataObject = null)
            : base(message)
        {
            Kind = kind;
            DataObject = dataObject;
        }

        public PipelineAuthoringErrorKind Kind { get; }

        /// <summary>
        /// Null when the constructor got no data object.
        /// </summary>
        public object? DataObject { get; }
    }
}
