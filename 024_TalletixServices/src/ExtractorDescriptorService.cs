/*
 * Serves the current workspace's extractor descriptor load result from a one-entry cache keyed by
 * workspace root path, compared case-insensitively. LoadCurrentWorkspace reuses the cached result
 * when the path matches, while ReloadCurrentWorkspace always reads through the repository and logs
 * a summary. The cache is cleared whenever the workspace manager raises WorkspaceServicesChanged,
 * and one lock guards both cached fields.
 */
using Talletix.Data;
using System;

namespace Talletix.Services
{
    /// <summary>
    /// Runtime-aware owner for loading, validating, and caching per-workspace extractor descriptors.
    /// </summary>
    public sealed class ExtractorDescriptorService : IExtractorDescriptorService
    {
        private readonly WorkspaceServiceManager _workspaceServices;
        private readonly ExtractorDescriptorManifestRepository _repository;
        private readonly IConsoleLogger? _log;
        /// <summary>
        /// Null both before the first load and after Invalidate; a result loaded with no current
        /// workspace is also cached under a null path.
        /// </summary>
        private string? _cachedWorkspacePath;
        private ExtractorDescriptorLoadResult? _cachedResult;
        private readonly object _sync = new();

        public ExtractorDescriptorService(
            WorkspaceServiceManager workspaceServices,
            ExtractorDescriptorManifestRepository? repository = null,
            IConsoleLogger? log = null)
        {
            _workspaceServices = workspaceServices;
            _repository = repository ?? new ExtractorDescriptorManifestRepository();
            _log = log;
            // Once subscribed, any workspace change empties the cache, so the next load reads the
            // manifest again.
            _workspaceServices.WorkspaceServicesChanged += Invalidate;
        }

        public ExtractorDescriptorLoadResult LoadCurrentWorkspace()
        {
            return Load(force: false);
        }

        public ExtractorDescriptorLoadResult ReloadCurrentWorkspace()
        {
            var result = Load(force: true);
            var workspaceName = _workspaceServices.CurrentWorkspace?.Name ?? "workspace";

            if (!result.Exists)
            {
                _log?.Log("INFO", $"[Extractors] No extractors.json found for {workspaceName}.");
                return result;
            }

            // A result with errors logs as WARN even though its extractors are still returned.
            var level = result.HasErrors ? "WARN" : "INFO";
            _log?.Log(level, $"[Extractors] Loaded {result.Extractors.Count} extractor descriptor(s) from extractors.json with {result.ErrorCount} error(s) and {result.WarningCount} warning(s).");
            return result;
        }

        private ExtractorDescriptorLoadResult Load(bool force)
        {
            var workspace = _workspaceServices.CurrentWorkspace;
            var workspacePath = workspace?.RootPath;

            lock (_sync)
            {
                // Paths such as C:\Ws and c:\ws count as equal, so the cached result is returned.
                if (!force
                    && _cachedResult is not null
                    && string.Equals(_cachedWorkspacePath, workspacePath, StringComparison.OrdinalIgnoreCase))
                {
                    return _cachedResult;
                }

                // The repository load runs inside the lock, so concurrent callers wait for it
                // rather than loading twice.
                _cachedResult = _repository.Load(workspace);
                _cachedWorkspacePath = workspacePath;
                return _cachedResult;
            }
        }

        private void Invalidate()
        {
            lock (_sync)
            {
                _cachedWorkspacePath = null;
                _cachedResult = null;
            }
        }
    }
}
