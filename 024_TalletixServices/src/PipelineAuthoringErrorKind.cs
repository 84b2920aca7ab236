/*
 * Kinds of pipeline authoring error: invalid parameters, or a conflict.
 */
namespace Talletix.Services;

public enum PipelineAuthoringErrorKind
{
    InvalidParams,
    Conflict,
}
