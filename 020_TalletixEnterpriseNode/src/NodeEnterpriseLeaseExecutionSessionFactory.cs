/*
 * Opens at most one execution session per workspace root. It normalizes the root and claims it in
 * a concurrent set, then builds workspace services, extractor descriptor, contract and health
 * services, a script task manager, and a browser tab scope limited to the target domain. These are
 * wired into a certification service that the session exposes. The session's one-shot disposal,
 * guarded by an interlocked flag, calls back into CloseAsync, which shuts the runtime down and
 * then releases the claim. A failure while opening disposes whatever was built and releases the
 * claim, and a second open on a claimed root is refused as busy.
 */
using System.Collections.Concurrent;
using Talletix.Data;
using Talletix.Node;
using Talletix.Scripting;
using Talletix.Services;

namespace Talletix.Enterprise.Node
{
    /// <summary>Acquired as a single slot over an exact workspace root and released by one-shot async disposal after certification shutdown.</summary>
    internal sealed class NodeEnterpriseLeaseExecutionSession : INodeEnterpriseLeaseExecutionSession, IAsyncDisposable { private readonly NodeEnterpriseLeaseExecutionSessionFactory _owner; private readonly string _workspaceRootPath; private readonly WorkspaceServiceManager _workspaceServices; private readonly ExtractorCertificationService _certification; private readonly NodeEnterpriseBrowserTabScope _browserTabs; private int _disposed; internal NodeEnterpriseLeaseExecutionSession(NodeEnterpriseLeaseExecutionSessionFactory owner,string workspaceRootPath,WorkspaceServiceManager workspaceServices,ExtractorCertificationService certification,NodeEnterpriseBrowserTabScope browserTabs){_owner=owner;_workspaceRootPath=workspaceRootPath;_workspaceServices=workspaceServices;_certification=certification;_browserTabs=browserTabs;} public IExtractorCertificationService Certification=>_certification; public async ValueTask DisposeAsync() { if(Interlocked.Exchange(ref _disposed,1)!=0) return; await _owner.CloseAsync(_workspaceRootPath,_workspaceServices,_certification,_browserTabs).ConfigureAwait(false); } }

    internal sealed class NodeEnterpriseLeaseExecutionSessionFactory : INodeEnterpriseLeaseExecutionSessionFactory
    {
        private readonly IWorkspaceServiceFactory _workspaceServiceFactory;
        private readonly IFileSystem _fileSystem;
        private readonly IRobotsComplianceService _robots;
        private readonly ScriptLanguageEngineRegistry _engineRegistry;
        private readonly IScriptHost _scriptHost;
        private readonly IBrowserAutomationService _browserAutomation;
        private readonly IBrowserTabManager _tabManager;
        private readonly NodeActivityLogService _activity;
        /// <summary>
        /// Used as a set of claimed roots, so the byte value is ignored. The comparer ignores case
        /// on Windows, where differently cased paths reach the same directory.
        /// </summary>
        private readonly ConcurrentDictionary<string,byte> _activeWorkspaceRoots=new(OperatingSystem.IsWindows()?StringComparer.OrdinalIgnoreCase:StringComparer.Ordinal);
        public NodeEnterpriseLeaseExecutionSessionFactory(IWorkspaceServiceFactory workspaceServiceFactory,IFileSystem fileSystem,IRobotsComplianceService robots,ScriptLanguageEngineRegistry engineRegistry,IScriptHost scriptHost,IBrowserAutomationService browserAutomation,IBrowserTabManager tabManager,NodeActivityLogService activity)
        { _workspaceServiceFactory=workspaceServiceFactory; _fileSystem=fileSystem; _robots=robots; _engineRegistry=engineRegistry; _scriptHost=scriptHost; _browserAutomation=browserAutomation; _tabManager=tabManager; _activity=activity; }
        /// <summary>
        /// All work is synchronous and returned through completed tasks. Cancellation is checked
        /// once, before the root is claimed. A blank target domain or a root that is not an
        /// existing, non-reparse-point directory is rejected.
        /// </summary>
        public Task<NodeEnterpriseLeaseExecutionSessionOpenResult> OpenAsync(string workspaceRootPath, string targetDomain, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if(!TryNormalizeWorkspaceRoot(workspaceRootPath,out string normalizedRoot)||string.IsNullOrWhiteSpace(targetDomain))return Task.FromResult(Rejected("lease-workspace-open-failed"));
            // TryAdd is the claim itself; of concurrent opens on one root only one succeeds, and
            // the claim must be released on every later failure path.
            if(!_activeWorkspaceRoots.TryAdd(normalizedRoot,0))return Task.FromResult(Rejected("execution-session-busy"));
            // These are declared outside the try so that the catch block can close whichever parts
            // were already built.
            WorkspaceServiceManager? workspaceServices = null; NodeEnterpriseBrowserTabScope? browserTabs = null; ExtractorCertificationService? certification = null;
            try
            {
                Workspace workspace = new(normalizedRoot, _fileSystem); workspace.EnsureStructure();
                workspaceServices = new WorkspaceServiceManager(null, _workspaceServiceFactory); workspaceServices.OnEphemeralWorkspaceChanged(workspace);
                // Services without operations cannot back a session, so the partial runtime is
                // closed and the claim released.
                if(workspaceServices.Operations is null)return Task.FromResult(RejectAndClose(normalizedRoot,workspaceServices,browserTabs,certification));
                ExtractorDescriptorManifestRepository manifests=new(_fileSystem); ExtractorDescriptorService descriptors=new(workspaceServices,manifests); ExtractorContractService contracts=new(workspaceServices,descriptors); ExtractorCertificationHealthService health=new(workspaceServices,descriptors); ScriptTaskManager taskManager=new(new ScriptRuntimeEngineFactory(_engineRegistry.Create),language:_engineRegistry.DetectLanguage);
                // One tab scope is shared by the automation wrapper, the script context factory
                // and certification, so all browser work runs under the same target-domain
                // navigation policy.
                browserTabs=new NodeEnterpriseBrowserTabScope(_tabManager,new NodeEnterpriseTargetDomainNavigationPolicy(targetDomain));
                NodeEnterpriseBrowserAutomationService automation=new(_browserAutomation,browserTabs);
                NodeEnterpriseBrowserScriptContextFactory scriptContextFactory=new(descriptors,health,_robots,_scriptHost,automation,browserTabs);
                certification=new ExtractorCertificationService(workspaceServices,descriptors,contracts,scriptContextFactory,taskManager,_fileSystem,automation,browserTabs);
                // The session takes ownership of the root claim and all three runtime parts; from
                // here on only its disposal releases them.
                INodeEnterpriseLeaseExecutionSession session=new NodeEnterpriseLeaseExecutionSession(this,normalizedRoot,workspaceServices,certification,browserTabs);
                return Task.FromResult(new NodeEnterpriseLeaseExecutionSessionOpenResult(true,null,session));
            }
            catch
            { CloseRuntime(workspaceServices,browserTabs,certification); _activeWorkspaceRoots.TryRemove(normalizedRoot,out _); _activity.Warn("Enterprise browser lease runtime could not be opened."); return Task.FromResult(Rejected("lease-workspace-open-failed")); }
        }
        /// <summary>
        /// Shutdown order is certification, then tabs, then workspace services. Failures in the
        /// first two are logged and swallowed so later steps still run. The finally block releases
        /// the root claim even if closing the workspace services throws.
        /// </summary>
        internal async ValueTask CloseAsync(string workspaceRootPath,WorkspaceServiceManager workspaceServices,ExtractorCertificationService certification,NodeEnterpriseBrowserTabScope browserTabs)
        {
            try
            {
                // Certification is disposed only if its runtime type implements IAsyncDisposable;
                // casting to object lets the check compile whatever its static type.
                try { if ((object)certification is IAsyncDisposable disposable) await disposable.DisposeAsync().ConfigureAwait(false); }
                catch { _activity.Warn("Enterprise browser lease certification shutdown failed.", "Enterprise"); }
                try { browserTabs.Dispose(); }
                catch { _activity.Warn("Enterprise browser lease tab cleanup failed.", "Enterprise"); }
                CloseWorkspaceServices(workspaceServices);
            }
            finally { _activeWorkspaceRoots.TryRemove(workspaceRootPath,out _); }
        }
        /// <summary>
        /// Used only when workspace services expose no operations.
        /// </summary>
        private NodeEnterpriseLeaseExecutionSessionOpenResult RejectAndClose(string workspaceRootPath,WorkspaceServiceManager workspaceServices,NodeEnterpriseBrowserTabScope? browserTabs,ExtractorCertificationService? certification)
        { CloseRuntime(workspaceServices,browserTabs,certification); _activeWorkspaceRoots.TryRemove(workspaceRootPath,out _); return Rejected("lease-workspace-open-failed"); }
        /// <summary>
        /// The synchronous cleanup for open failures disposes certification only through
        /// IDisposable and swallows every error silently.
        /// </summary>
        private static void CloseRuntime(WorkspaceServiceManager? workspaceServices,NodeEnterpriseBrowserTabScope? browserTabs,ExtractorCertificationService? certification){ try{((object?)certification as IDisposable)?.Dispose();}catch{} try{browserTabs?.Dispose();}catch{} CloseWorkspaceServices(workspaceServices); }
        /// <summary>
        /// A failure in OnWorkspaceClosed is ignored so that Dispose still runs, but an exception
        /// from Dispose itself propagates.
        /// </summary>
        private static void CloseWorkspaceServices(WorkspaceServiceManager? workspaceServices)
        {
            if(workspaceServices is null)return;
            try { workspaceServices.OnWorkspaceClosed(); } catch {}
            workspaceServices.Dispose();
        }
        /// <summary>
        /// Trimming the trailing separator makes "/w/rev/" and "/w/rev" the same claim key. Only
        /// the root directory itself is tested for being a reparse point, and path errors yield
        /// false rather than an exception.
        /// </summary>
        private static bool TryNormalizeWorkspaceRoot(string workspaceRootPath,out string normalizedRoot)
        {
            normalizedRoot=string.Empty; if(string.IsNullOrWhiteSpace(workspaceRootPath))return false;
            try{normalizedRoot=Path.TrimEndingDirectorySeparator(Path.GetFullPath(workspaceRootPath)); DirectoryInfo info=new(normalizedRoot); return info.Exists&&!info.Attributes.HasFlag(FileAttributes.ReparsePoint);}
            catch(Exception exception)when(exception is ArgumentException or NotSupportedException or PathTooLongException or IOException or UnauthorizedAccessException){return false;}
        }
        private static NodeEnterpriseLeaseExecutionSessionOpenResult Rejected(string failureCode)=>new(false,failureCode,null);
    }
}
