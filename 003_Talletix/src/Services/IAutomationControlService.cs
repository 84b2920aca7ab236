/*
 * Declares automation control over the host: reading status and tabs, creating or activating tabs,
 * opening a workspace, waiting for the active tab to be ready within a timeout, and shutting down.
 */
using System.Threading.Channels;

namespace Talletix.Services;

public interface IAutomationControlService
{
    AutomationControlStatus GetStatus();
    IReadOnlyList<AutomationTabSnapshot> GetTabs();
    Task<AutomationOperationResult<AutomationTabSnapshot>> CreateTabAsync(string? name, string url, bool activate, bool waitForLoad);
    AutomationOperationResult ActivateTab(string tabId);
    Task<AutomationOperationResult> OpenWorkspaceAsync(string path);
    Task<AutomationTabReadyStatus> WaitForActiveTabReadyAsync(int timeoutMs);
    Task<AutomationOperationResult> ShutdownAsync();
}
