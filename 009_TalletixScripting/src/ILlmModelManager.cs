using System;
using System.Threading;
using System.Threading.Tasks;

namespace Talletix.Scripting;

/// <summary>
/// Provider management capability for model installation and lifecycle operations.
/// </summary>
public interface ILlmModelManager : ILlmModelCatalog
{
    /// <summary>
    /// Returns a bool rather than throwing to report reachability.
    /// </summary>
    Task<bool> TestConnectionAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// onProgress is optional and receives LlmModelPullProgress values during the pull.
    /// </summary>
    Task PullModelAsync(string model, Action<LlmModelPullProgress> onProgress = null, CancellationToken cancellationToken = default);

    Task<bool> DeleteModelAsync(string model, CancellationToken cancellationToken = default);
}
