using Talletix.Actions;
using Talletix.Input;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Talletix.Scripting;

/// <summary>
/// Defines the contract for browser automation operations.
/// Implementations can use different backends (DirectCDP, WebDriver BiDi, etc.)
/// </summary>
public interface IBrowserAutomationService
{
    /// <summary>
    /// Executes a process step which maps to Browser operations
    /// </summary>
    Task<StepResult> ExecuteCdpStepAsync(ActionStep step);

    // --- Element Interactions ---

    /// <summary>
    /// Click an element on the page.
    /// </summary>
    Task<(bool success, string error)> ClickAsync(string selector, string selectorType = "css", string tabId = null, CancellationToken cancellationToken = default, InputClickMode clickMode = InputClickMode.Default);

    /// <summary>
    /// Enter text into an input element.
    /// </summary>
    Task<(bool success, string error)> EnterTextAsync(string selector, string value, string selectorType = "css", string tabId = null);

    /// <summary>
    /// Select an option from a dropdown.
    /// </summary>
    Task<(bool success, string error)> SelectOptionAsync(string selector, string value = null, string label = null, int? index = null, string selectorType = "css", string tabId = null);

    /// <summary>
    /// Press a keyboard key.
    /// </summary>
    Task<(bool success, string error)> PressKeyAsync(string key, string selector = null, string selectorType = "css", string tabId = null);

    /// <summary>
    /// Scroll an element into view.
    /// </summary>
    Task<(bool success, string error)> ScrollToAsync(string selector, string selectorType = "css", string tabId = null);

    /// <summary>
    /// Extract content from an element.
    /// </summary>
    Task<(bool success, string error, string content)> ExtractContentAsync(string selector, string selectorType = "css", string tabId = null);

    /// <summary>
    /// Wait for an element to appear.
    /// </summary>
    Task<(bool success, string error)> WaitForElementAsync(string selector, int timeoutMs = 10000, bool visible = false, string selectorType = "css", string tabId = null);

    /// <summary>
    /// Wait until the DOM becomes stable (no mutations over a quiet period).
    /// </summary>
    Task<(bool success, string error)> WaitForDomStableAsync(int timeoutMs = 15000, int quietPeriodMs = 500, string tabId = null);

    /// <summary>
    /// Wait until DOM is stable AND target element exists and is visible.
    /// </summary>
    Task<(bool success, string error)> WaitForReadyAsync(string selector, int timeoutMs = 15000, int quietPeriodMs = 500, string selectorType = "css", string tabId = null);

    /// <summary>
    /// Wait until a shadow-dom element path (root + nested hosts) is present and visible,
    /// and optionally wait for DOM to become stable first.
    /// </summary>
    Task<(bool success, string error)> WaitForShadowReadyAsync(IReadOnlyList<string> shadowPath, int timeoutMs = 15000, int quietPeriodMs = 500, string tabId = null);

    /// <summary>
    /// Wait for an element to become clickable (visible and enabled).
    /// </summary>
    Task<(bool success, string error)> WaitForClickableAsync(string selector, int timeoutMs = 5000, string selectorType = "css", string tabId = null);

    /// <summary>
    /// Wait for an element to contain specific text.
    /// </summary>
    Task<(bool success, string error)> WaitForTextAsync(string selector, string expectedText, int timeoutMs = 5000, string selectorType = "css", string tabId = null);

    // --- Navigation ---

    /// <summary>
    /// Navigate to a URL.
    /// </summary>
    Task<NavigationOperationResult> NavigateToUrlAsync(string url, bool waitForLoad = true, string tabId = null, StealthOptions stealth = null, bool detectRedirects = false, CancellationToken cancellationToken = default);

    // --- Element Operations ---

    /// <summary>
    /// Counts the number of elements matching the given selector.
    /// </summary>
    Task<int> CountElementsAsync(string selector, string selectorType = "css", string tabId = null);

    /// <summary>
    /// Gets the XPaths for all elements matching the given selector.
    /// </summary>
    Task<List<string>> GetElementXPathsAsync(string selector, string selectorType = "css", string tabId = null);

    /// <summary>
    /// Gets multiple elements with their attributes.
    /// </summary>
    Task<List<Dictionary<string, string>>> GetElementsAsync(string selector, string selectorType, string[] attributeNames, string tabId = null);

    /// <summary>
    /// Gets the DOM HTML of the current page.
    /// </summary>
    Task<string> GetDomAsync(string tabId = null);

    /// <summary>
    /// Gets the rendered page source (document.documentElement.outerHTML).
    /// </summary>
    Task<string> GetPageSourceAsync(string tabId = null);

    /// <summary>
    /// Scans all page elements and returns metadata.
    /// </summary>
    Task<List<Dictionary<string, object>>> GetPageElementsAsync(string tabId = null);

    /// <summary>
    /// Profiles the browser document using host-owned structural/resource metrics.
    /// </summary>
    Task<DocumentProfileResult> ProfileDocumentAsync(DocumentProfileOptions options, CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a bounded visual page fingerprint from a host-owned viewport or full-page capture.
    /// </summary>
    Task<VisualProfileResult> ProfileVisualAsync(VisualProfileOptions options, CancellationToken cancellationToken = default);

    /// <summary>
    /// Compares two visual profiles without requiring screenshot dimensions to match.
    /// </summary>
    VisualProfileComparisonResult CompareVisualProfiles(VisualProfileResult left, VisualProfileResult right);

    /// <summary>
    /// Executes arbitrary JavaScript in the current page.
    /// </summary>
    Task<string> ExecuteJsAsync(string script, string tabId = null);

    /// <summary>
    /// Gets the current URL.
    /// </summary>
    Task<string> GetUrlAsync(string tabId = null);

    /// <summary>
    /// Highlights an element temporarily.
    /// </summary>
    Task HighlightAsync(string selector, int durationMs = 2000, string selectorType = "css", string tabId = null);

    // --- Screenshot & OCR ---

    /// <summary>
    /// Takes a screenshot of the current page.
    /// </summary>
    Task<string> ScreenshotAsync(string path = null, string tabId = null);

    /// <summary>
    /// Takes a screenshot of a specific element.
    /// </summary>
    Task<string> ScreenshotElementAsync(string selector, string path = null, string selectorType = "css", string tabId = null);

    /// <summary>
    /// Takes a full-page screenshot.
    /// </summary>
    Task<string> ScreenshotFullPageAsync(string path = null, bool clean = false, string tabId = null);

    /// <summary>
    /// Performs OCR on an image file.
    /// </summary>
    Task<OcrResult> OcrAsync(OcrOptions options);
}
