/*
 * Loads and reloads extractor descriptors for the current workspace, with issues graded on a
 * three-level severity.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Talletix.Data;

public enum ExtractorDescriptorIssueSeverity
{
    Info,
    Warning,
    Error
}

public interface IExtractorDescriptorService
{
    ExtractorDescriptorLoadResult LoadCurrentWorkspace();
    ExtractorDescriptorLoadResult ReloadCurrentWorkspace();
}
