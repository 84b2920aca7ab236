/*
 * Loads the current workspace's source monitor manifest through the repository and caches the
 * result for one workspace root path at a time. A normal load reuses the cached result while the
 * root path is unchanged; a reload always reads again and logs the outcome. The workspace
 * manager's change event clears the cache, and every cache read or write happens under one lock.
 */
using Talletix.Data;

namespace Talletix.Services
{
    public sealed class SourceMonitorDescriptorService : ISourceMonitorDescriptorService
    {
        private readonly WorkspaceServiceManager _workspaceServices;
        private readonly SourceMonitorManifestRepository _repository;
        private readonly IConsoleLogger? _log;

        private string? _cachedWorkspacePath;
        private SourceMonitorLoadResult? _cachedResult;
        private readonly object _sync = new();

        public SourceMonitorDescriptorService(
            WorkspaceServiceManager workspaceServices,
            SourceMonitorManifestRepository? repository = null,
            IConsoleLogger? log = null)
        {
            _workspaceServices = workspaceServices;
            _repository = repository ?? new SourceMonitorManifestRepository();
            _log = log;

            // Any workspace change empties the cache, so the next load reads the manifest again
            // even if the root path is the same.
            _workspaceServices.WorkspaceServicesChanged += Invalidate;
        }

        public SourceMonitorLoadResult LoadCurrentWorkspace()
        {
            return Load(force: false);
        }

        public SourceMonitorLoadResult ReloadCurrentWorkspace()
        {
            var result = Load(force: true);
            var workspaceName = _workspaceServices.CurrentWorkspace?.Name ?? "workspace";
            var fileName = "monitors.json";

            // With no manifest, only its absence is logged and the target and error counts are
            // skipped.
            if (!result.Exists)
            {
                _log?.Log("INFO", $"[Monitoring] No {fileName} found for {workspaceName}.");
                return result;
            }

            var level = result.HasErrors ? "WARN" : "INFO";
            _log?.Log(level, $"[Monitoring] Loaded {result.Targets.Count} source monitor target(s) with {result.ErrorCount} error(s) and {result.WarningCount} warning(s).");
            return result;
        }

        private SourceMonitorLoadResult Load(bool force)
        {
            var currentPath = _workspaceServices.CurrentWorkspace?.RootPath;

            lock (_sync)
            {
                // The path match ignores case, so a result cached for "C:\Work" is reused for
                // "c:\work". Two null paths (no workspace) also match.
                if (!force && _cachedResult is not null && string.Equals(_cachedWorkspacePath, currentPath, StringComparison.OrdinalIgnoreCase))
                    return _cachedResult;

                var result = _repository.Load(_workspaceServices.CurrentWorkspace);
                // Path and result are set together inside the lock, so no reader sees one without
                // the other.
                _cachedWorkspacePath = currentPath;
                _cachedResult = result;
                return result;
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
