/*
 * Supplies the Windows browser-backed runtime for enterprise discovery and a service that joins it
 * to the discovery worker lifecycle, along with recovery storage scoped to a tenant and node. The
 * runtime derives an identity string from its configured limits, the bundled V8 native library and
 * version facts about the loaded components, and it runs each invocation through a new executor.
 * The service owns the storage and disposes it if the lifecycle cannot be built, or after the
 * lifecycle when the service is disposed.
 */
using Talletix.Enterprise.DiscoveryProcessing;
using Talletix.Enterprise.DiscoveryWorker;
using Talletix.Enterprise.NodeClient;
using Talletix.Semantics.Execution;
using Talletix.Semantics.WorkspaceRevisions;
using Microsoft.Web.WebView2.Core;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Talletix.Enterprise.Node;

internal sealed class WindowsDiscoveryWorkerRuntime : IDiscoveryWorkerRuntime
{
    private IBrowserTabManager _tabs;
    private Talletix.Scripting.IBrowserAutomationService _browser;
    private NodeEnterpriseDiscoveryRuntime _limits;
    public WindowsDiscoveryWorkerRuntime(IBrowserTabManager tabs, Talletix.Scripting.IBrowserAutomationService browser,
        NodeEnterpriseDiscoveryRuntime limits)
    {
        _tabs = tabs;
        _browser = browser;
        _limits = limits;
    }
    public string ExecutionFamily => "browser";
    public string ComputeRuntimeIdentity()
    {
        // No identity is produced off Windows, when the tab manager does not implement
        // IBrowserScopedTabFactory, or when a limit falls outside its range, e.g. MaximumSeconds
        // 1..86,400 or MaximumTabs 1..16.
        if (!OperatingSystem.IsWindows() || _tabs is not IBrowserScopedTabFactory ||
            _limits.MaximumSeconds < 1 || _limits.MaximumSeconds > 86_400 ||
            _limits.MaximumHeapMiB < 32 || _limits.MaximumHeapMiB > 4_096 ||
            _limits.MaximumArrayBufferMiB < 1 || _limits.MaximumArrayBufferMiB > 1_024 ||
            _limits.MaximumResponseBytes < 64 * 1024 ||
            _limits.MaximumResponseBytes > 32 * 1024 * 1024 ||
            _limits.MaximumTabs < 1 || _limits.MaximumTabs > 16)
        {
            throw new InvalidDataException("Browser discovery runtime is unavailable.");
        }
        // An X64 process becomes x64, so the runtime looks for ClearScriptV8.win-x64.dll beside
        // the application first, then under runtimes/win-x64/native.
        var architecture = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
        var nativeName = "ClearScriptV8.win-" + architecture + ".dll";
        var native = Path.Combine(AppContext.BaseDirectory, nativeName);
        if (!File.Exists(native))
        {
            native = Path.Combine(
                AppContext.BaseDirectory,
                "runtimes",
                "win-" + architecture,
                "native",
                nativeName);
        }
        // Walks from the native file up through each parent to the root and rejects the path if
        // any element is a symbolic link or other reparse point.
        FileSystemInfo? chain = new FileInfo(native);
        while (chain is not null)
        {
            if (chain.LinkTarget is not null || (chain.Exists &&
                chain.Attributes.HasFlag(FileAttributes.ReparsePoint)))
            {
                throw new InvalidDataException("Browser discovery deployment contains an unsafe runtime path.");
            }
            chain = chain is DirectoryInfo directory ? directory.Parent : ((FileInfo)chain).Directory;
        }
        using var stream = new FileStream(native, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The file must be non-empty and no larger than 256 MiB; a file missing from both
        // locations makes the open above throw instead.
        if (stream.Length < 1 || stream.Length > 268_435_456)
        {
            throw new InvalidDataException("Browser discovery native runtime is invalid.");
        }
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The library's own SHA-256 digest is the first input to the outer hash, so any change to
        // the binary changes the identity.
        hash.AppendData(SHA256.HashData(stream));
        var facts = new[]
        {
            "windows-discovery-runtime-v1", Environment.Version.ToString(),
            architecture, CoreWebView2Environment.GetAvailableBrowserVersionString(),
            typeof(WindowsDiscoveryWorkerRuntime).Module.ModuleVersionId.ToString("N"),
            typeof(DiscoveryWorkerLifecycle).Module.ModuleVersionId.ToString("N"),
            typeof(EnterpriseDiscoverySchemaValidator).Module.ModuleVersionId.ToString("N"),
            typeof(EnterpriseDiscoveryWorkContract).Module.ModuleVersionId.ToString("N"),
            typeof(EnterpriseExactClosureMaterializer).Module.ModuleVersionId.ToString("N"),
            typeof(Talletix.Scripting.ClearScriptEngine).Module.ModuleVersionId.ToString("N"),
            typeof(Microsoft.ClearScript.V8.V8ScriptEngine).Module.ModuleVersionId.ToString("N"),
            typeof(CoreWebView2Environment).Module.ModuleVersionId.ToString("N"),
            _tabs.GetType().Module.ModuleVersionId.ToString("N"),
            _browser.GetType().Module.ModuleVersionId.ToString("N"),
            _limits.MaximumSeconds.ToString(CultureInfo.InvariantCulture),
            _limits.MaximumHeapMiB.ToString(CultureInfo.InvariantCulture),
            _limits.MaximumArrayBufferMiB.ToString(CultureInfo.InvariantCulture),
            _limits.MaximumResponseBytes.ToString(CultureInfo.InvariantCulture),
            _limits.MaximumTabs.ToString(CultureInfo.InvariantCulture)
        };
        foreach (var fact in facts)
        {
            // A newline ends each fact so neighbouring values keep their boundaries: heap 64 with
            // array buffer 128 hashes differently from heap 641 with array buffer 28.
            hash.AppendData(Encoding.UTF8.GetBytes(fact + "\n"));
        }
        return "windows-discovery-v1-" + Convert.ToHexStringLower(hash.GetHashAndReset());
    }
    /// <summary>
    /// Each invocation gets a new executor, built from the same tab manager, browser service and
    /// limits.
    /// </summary>
    public Task<DiscoveryInvocationResult> ExecuteAsync(string directory,
        WorkspaceRevisionExactClosure closure, EnterpriseLeaseGrant grant,
        IDiscoveryInvocationAuthority authority, DiscoveryResultSpool spool,
        CancellationToken token) =>
        new NodeEnterpriseDiscoveryExecutor(_tabs, _browser, _limits)
            .ExecuteAsync(directory, closure, grant, authority, spool, token);
}

internal sealed class WindowsDiscoveryWorkerService : IDisposable
{
    private readonly WindowsDiscoveryRecoveryStorage _storage;
    private readonly DiscoveryWorkerLifecycle _lifecycle;
    /// <summary>
    /// Opens the storage and hands it to the owning constructor; the defaults cap spool, audit,
    /// rejected and completed at 1 GiB each and the cache at 256 MiB.
    /// </summary>
    public WindowsDiscoveryWorkerService(IEnterpriseNodeControlPlaneClient client, string root,
        string tenantId, string nodeId, string trustFile, IBrowserTabManager tabs,
        Talletix.Scripting.IBrowserAutomationService browser, NodeEnterpriseDiscoveryRuntime limits,
        long spoolMaximumBytes = 1024L * 1024 * 1024, long auditMaximumBytes = 1024L * 1024 * 1024,
        long rejectedMaximumBytes = 1024L * 1024 * 1024, long cacheMaximumBytes = 256L * 1024 * 1024,
        long completedMaximumBytes = 1024L * 1024 * 1024)
        : this(new WindowsDiscoveryRecoveryStorage(root, tenantId, nodeId), client, tenantId, nodeId, trustFile, tabs, browser, limits,
            spoolMaximumBytes, auditMaximumBytes, rejectedMaximumBytes, cacheMaximumBytes, completedMaximumBytes)
    {
    }

    /// <summary>Takes over custody opened by the caller, which this worker disposes.</summary>
    internal WindowsDiscoveryWorkerService(WindowsDiscoveryRecoveryStorage storage, IEnterpriseNodeControlPlaneClient client,
        string tenantId, string nodeId, string trustFile, IBrowserTabManager tabs, Talletix.Scripting.IBrowserAutomationService browser,
        NodeEnterpriseDiscoveryRuntime limits, long spoolMaximumBytes, long auditMaximumBytes, long rejectedMaximumBytes,
        long cacheMaximumBytes, long completedMaximumBytes)
    {
        _storage = storage;
        // If the lifecycle cannot be built, the storage is disposed before the exception is
        // rethrown, because no caller ever receives an object that could release it.
        try
        {
            // The same storage object is passed both as the lifecycle's storage and, through
            // StateFiles, as its state-file source.
            _lifecycle = new DiscoveryWorkerLifecycle(client, _storage,
                new WindowsDiscoveryWorkerRuntime(tabs, browser, limits), _storage.StateFiles,
                tenantId, nodeId, trustFile, spoolMaximumBytes, auditMaximumBytes,
                rejectedMaximumBytes, cacheMaximumBytes, completedMaximumBytes);
        }
        catch
        {
            _storage.Dispose();
            throw;
        }
    }
    public Task<string> RunOnceAsync(CancellationToken token = default) =>
        _lifecycle.RunOnceAsync(token);
    internal NodeDiscoveryCustodySnapshot Custody => _storage.Snapshot;
    public void Dispose()
    {
        // The lifecycle is disposed first because it was built on the storage, and the finally
        // block still releases the storage if that Dispose throws.
        try
        {
            _lifecycle.Dispose();
        }
        finally
        {
            _storage.Dispose();
        }
    }
}
