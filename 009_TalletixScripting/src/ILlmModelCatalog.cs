using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Talletix.Scripting;

/// <summary>
/// Provider catalog capability for listing and resolving locally available models.
/// </summary>
public interface ILlmModelCatalog
{
    Task<IReadOnlyList<LlmModelInfo>> GetInstalledModelsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Resolves a single model by name rather than listing every installed one.
    /// </summary>
    Task<LlmModelInfo> GetModelAsync(string modelName, CancellationToken cancellationToken = default);
}
