/*
 * Holds the outcome of a linked schema check: whether it passed, an error, required-field counts,
 * the names of missing fields and any warnings.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text.Json;
using Talletix.Data;
using Talletix.Scripting;

namespace Talletix.Services;

public sealed partial class ExtractorCertificationService
{
    private sealed record LinkedSchemaValidation(
        bool Valid,
        string? Error,
        int RequiredFieldCount,
        int PresentRequiredFieldCount,
        IReadOnlyList<string> MissingRequiredFields,
        IReadOnlyList<string> Warnings)
    {
        /// <summary>
        /// Builds a failing result that carries only the error, with both counts at zero and empty
        /// missing-field and warning lists.
        /// </summary>
        public static LinkedSchemaValidation Failed(string error)
            => new(false, error, 0, 0, [], []);
    }
}
