/*
 * Turns remote-view input commands into Chrome DevTools Protocol Input calls on the WebView2 of a
 * tab. DispatchAsync chooses a handler by kind. Pointer and wheel handlers first ask the tab
 * manager whether the tab's viewport is touch-enabled. If it is, presses and drags become touch
 * events, hover moves are dropped, and wheel input becomes a short synthetic swipe. Key events get
 * a code and a virtual key inferred from the key name. Every CDP call goes through CallCdpAsync,
 * which starts the call on the dispatcher and awaits the result off it.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Talletix.Services;
using Microsoft.Web.WebView2.Core;

namespace Talletix.Services.RemoteView;

public sealed class CdpRemoteInputDispatcher(
    IBrowserTabManager tabManager,
    IWebView2TabAccessor webViews,
    Talletix.Services.IDispatcher dispatcher
) : IRemoteInputDispatcher
{
    /// <summary>
    /// Limit on each axis for a touch-scroll swipe, so a wheel delta of 1200 drags only 400 units.
    /// </summary>
    private const double MaxTouchScrollDistance = 400d;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly IBrowserTabManager _tabManager = tabManager;
    private readonly IWebView2TabAccessor _webViews = webViews;
    private readonly Talletix.Services.IDispatcher _dispatcher = dispatcher;

    /// <summary>
    /// Unknown kinds throw rather than being ignored. "text" goes straight to Input.insertText,
    /// which inserts the string without any key events.
    /// </summary>
    public async Task DispatchAsync(string tabId, RemoteViewInputCommand command, CancellationToken cancellationToken)
    {
        switch (command.Kind)
        {
            case "pointer":
                await DispatchPointerAsync(tabId, command, cancellationToken);
                break;

            case "wheel":
                await DispatchWheelAsync(tabId, command, cancellationToken);
                break;

            case "key":
                await DispatchKeyAsync(tabId, command, cancellationToken);
                break;

            case "text":
                await CallCdpAsync(tabId, "Input.insertText",
                    JsonSerializer.Serialize(new { text = command.Text }, JsonOptions), cancellationToken);
                break;

            default:
                throw new InvalidOperationException($"Unsupported remote view input kind '{command.Kind}'.");
        }
    }

    /// <summary>
    /// Hover must be filtered before the touch decision, because ShouldUseTouchPointer rejects
    /// buttonless moves and they would otherwise fall through as mouse moves on a touch viewport.
    /// Non-left buttons such as right clicks still go out as mouse events.
    /// </summary>
    private async Task DispatchPointerAsync(string tabId, RemoteViewInputCommand command, CancellationToken cancellationToken)
    {
        var touchEnabled = IsTouchViewport(tabId);

        if (ShouldIgnoreTouchHover(touchEnabled, command))
        {
            return;
        }

        if (ShouldUseTouchPointer(touchEnabled, command))
        {
            await DispatchTouchAsync(tabId, command, cancellationToken);
            return;
        }

        await DispatchMouseAsync(tabId, command, cancellationToken);
    }

    private Task DispatchMouseAsync(string tabId, RemoteViewInputCommand command, CancellationToken cancellationToken)
    {
        var payload = BuildMousePayload(command);
        return CallCdpAsync(tabId, "Input.dispatchMouseEvent", JsonSerializer.Serialize(payload, JsonOptions), cancellationToken);
    }

    private Task DispatchTouchAsync(string tabId, RemoteViewInputCommand command, CancellationToken cancellationToken)
    {
        var payload = BuildTouchPayload(command);
        return CallCdpAsync(tabId, "Input.dispatchTouchEvent", JsonSerializer.Serialize(payload, JsonOptions), cancellationToken);
    }

    private async Task DispatchTouchScrollAsync(string tabId, RemoteViewInputCommand command, CancellationToken cancellationToken)
    {
        foreach (var payload in BuildTouchScrollPayloads(command))
        {
            await CallCdpAsync(tabId, "Input.dispatchTouchEvent", JsonSerializer.Serialize(payload, JsonOptions), cancellationToken);
        }
    }

    /// <summary>
    /// Missing coordinates become 0. The button and buttons fields are added only when set, and
    /// clickCount only when positive, so CDP applies its own defaults otherwise.
    /// </summary>
    internal static Dictionary<string, object?> BuildMousePayload(RemoteViewInputCommand command)
    {
        var payload = new Dictionary<string, object?>
        {
            ["type"] = command.EventName,
            ["x"] = command.X ?? 0,
            ["y"] = command.Y ?? 0,
            ["modifiers"] = command.Modifiers
        };

        if (!string.IsNullOrWhiteSpace(command.Button))
        {
            payload["button"] = command.Button;
        }

        if (command.Buttons.HasValue)
        {
            payload["buttons"] = command.Buttons.Value;
        }

        if (command.ClickCount > 0)
        {
            payload["clickCount"] = command.ClickCount;
        }

        return payload;
    }

    /// <summary>
    /// Only pressed, moved and released map to touchStart, touchMove and touchEnd; any other event
    /// name throws. Missing coordinates become 0.
    /// </summary>
    internal static Dictionary<string, object?> BuildTouchPayload(RemoteViewInputCommand command)
    {
        var touchType = command.EventName switch
        {
            "mousePressed" => "touchStart",
            "mouseMoved" => "touchMove",
            "mouseReleased" => "touchEnd",
            _ => throw new InvalidOperationException($"Remote pointer event '{command.EventName}' cannot be translated to touch input.")
        };

        return BuildTouchPayload(touchType, command.X ?? 0, command.Y ?? 0, command.Modifiers);
    }

    /// <summary>
    /// The finger moves opposite to the wheel delta, since dragging up scrolls content down. For
    /// example, start (100, 300) with DeltaY 120 ends at (100, 180), and DeltaY 900 is clamped to
    /// 400, ending at (100, -100). If the move is under 0.1 on both axes, the list is empty and
    /// nothing is sent.
    /// </summary>
    internal static IReadOnlyList<Dictionary<string, object?>> BuildTouchScrollPayloads(RemoteViewInputCommand command)
    {
        var startX = command.X ?? 0;
        var startY = command.Y ?? 0;
        var endX = startX - Math.Clamp(command.DeltaX ?? 0, -MaxTouchScrollDistance, MaxTouchScrollDistance);
        var endY = startY - Math.Clamp(command.DeltaY ?? 0, -MaxTouchScrollDistance, MaxTouchScrollDistance);

        if (Math.Abs(startX - endX) < 0.1d && Math.Abs(startY - endY) < 0.1d)
        {
            return [];
        }

        return
        [
            BuildTouchPayload("touchStart", startX, startY, command.Modifiers),
            BuildTouchPayload("touchMove", endX, endY, command.Modifiers),
            BuildTouchPayload("touchEnd", endX, endY, command.Modifiers)
        ];
    }

    /// <summary>
    /// Uses one touch point with fixed id 1, radius 1 and force 1, so start and move always refer
    /// to the same finger. touchEnd carries an empty point list because the finger has been lifted.
    /// </summary>
    private static Dictionary<string, object?> BuildTouchPayload(string type, double x, double y, int modifiers)
    {
        var touchPoints = type == "touchEnd"
            ? Array.Empty<object>()
            : new object[]
            {
                new Dictionary<string, object?>
                {
                    ["x"] = x,
                    ["y"] = y,
                    ["radiusX"] = 1,
                    ["radiusY"] = 1,
                    ["force"] = 1,
                    ["id"] = 1
                }
            };

        return new Dictionary<string, object?>
        {
            ["type"] = type,
            ["touchPoints"] = touchPoints,
            ["modifiers"] = modifiers
        };
    }

    /// <summary>
    /// Applies only on a touch viewport and only to the "none" or "left" button. Presses and
    /// releases always become touch events. Moves become touch events only while some button is
    /// held (Buttons non-zero), which makes them drags.
    /// </summary>
    internal static bool ShouldUseTouchPointer(bool touchEnabled, RemoteViewInputCommand command)
    {
        if (!touchEnabled)
        {
            return false;
        }

        if (!IsPrimaryPointer(command))
        {
            return false;
        }

        return command.EventName switch
        {
            "mousePressed" => true,
            "mouseReleased" => true,
            "mouseMoved" => (command.Buttons ?? 0) != 0,
            _ => false
        };
    }

    /// <summary>
    /// On a touch viewport, drops a move with no buttons held and no button named; a null button
    /// counts as "none". A finger cannot hover, so forwarding these would have no touch equivalent.
    /// </summary>
    internal static bool ShouldIgnoreTouchHover(bool touchEnabled, RemoteViewInputCommand command)
    {
        return touchEnabled &&
               command.EventName == "mouseMoved" &&
               (command.Buttons ?? 0) == 0 &&
               string.Equals(command.Button ?? "none", "none", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsPrimaryPointer(RemoteViewInputCommand command)
    {
        var button = command.Button ?? "none";
        return string.Equals(button, "none", StringComparison.OrdinalIgnoreCase)
               || string.Equals(button, "left", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// On touch viewports the wheel becomes a swipe. Otherwise a mouseWheel event is sent with the
    /// deltas unclamped and missing values set to 0.
    /// </summary>
    private async Task DispatchWheelAsync(string tabId, RemoteViewInputCommand command, CancellationToken cancellationToken)
    {
        if (IsTouchViewport(tabId))
        {
            await DispatchTouchScrollAsync(tabId, command, cancellationToken);
            return;
        }

        var payload = new
        {
            type = "mouseWheel",
            x = command.X ?? 0,
            y = command.Y ?? 0,
            deltaX = command.DeltaX ?? 0,
            deltaY = command.DeltaY ?? 0,
            modifiers = command.Modifiers
        };

        await CallCdpAsync(tabId, "Input.dispatchMouseEvent", JsonSerializer.Serialize(payload, JsonOptions), cancellationToken);
    }

    private Task DispatchKeyAsync(string tabId, RemoteViewInputCommand command, CancellationToken cancellationToken)
    {
        var key = command.Key ?? string.Empty;
        // A caller-supplied Code takes priority over the inferred one. The virtual key is always
        // inferred from the key, and the same value is sent as the native code.
        var code = string.IsNullOrWhiteSpace(command.Code) ? InferCode(key) : command.Code!;
        var windowsVirtualKeyCode = InferWindowsVirtualKeyCode(key);
        var payload = new Dictionary<string, object?>
        {
            ["type"] = command.EventName,
            ["key"] = key,
            ["code"] = code,
            ["windowsVirtualKeyCode"] = windowsVirtualKeyCode,
            ["nativeVirtualKeyCode"] = windowsVirtualKeyCode,
            ["modifiers"] = command.Modifiers
        };

        // Text is attached only when it is non-empty.
        if (!string.IsNullOrEmpty(command.Text))
        {
            payload["text"] = command.Text;
        }

        return CallCdpAsync(tabId, "Input.dispatchKeyEvent", JsonSerializer.Serialize(payload, JsonOptions), cancellationToken);
    }

    /// <summary>
    /// The WebView is looked up and the CDP method is started inside the dispatcher, because
    /// CoreWebView2 must be used on its UI thread. The returned task is awaited only after
    /// InvokeAsync completes, so the dispatcher is not held while the call runs. The result string
    /// is discarded.
    /// </summary>
    private async Task CallCdpAsync(string tabId, string method, string parametersJson, CancellationToken cancellationToken)
    {
        Task<string>? commandTask = null;
        await _dispatcher.InvokeAsync(() =>
        {
            var webView = GetWebView(tabId);
            commandTask = webView.CallDevToolsProtocolMethodAsync(method, parametersJson);
        });

        // commandTask is assigned inside the delegate, so this line relies on InvokeAsync having
        // run that delegate before it completes. Cancellation stops only this wait, not the CDP
        // call already started.
        await commandTask!.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Invoke blocks the caller until the viewport has been read on the dispatcher. A missing
    /// viewport counts as non-touch.
    /// </summary>
    private bool IsTouchViewport(string tabId)
    {
        BrowserViewportInfo? viewport = null;
        _dispatcher.Invoke(() =>
        {
            viewport = _tabManager.GetViewport(tabId);
        });

        return viewport?.Touch == true;
    }

    /// <summary>
    /// Runs inside the dispatcher delegate of CallCdpAsync. A tab with no WebView throws instead of
    /// silently skipping the input.
    /// </summary>
    private CoreWebView2 GetWebView(string tabId)
    {
        var webView = _webViews.GetWebViewForTab(tabId);
        return webView ?? throw new InvalidOperationException($"Tab '{tabId}' is not available for remote input.");
    }

    /// <summary>
    /// Builds a DOM code for single characters: "q" gives "KeyQ", "7" gives "Digit7" and " " gives
    /// "Space". Named keys such as "Enter" and any unrecognised key come back as the key string
    /// itself.
    /// </summary>
    private static string InferCode(string key)
    {
        if (key.Length == 1)
        {
            var c = key[0];
            if (char.IsLetter(c))
            {
                return $"Key{char.ToUpperInvariant(c)}";
            }

            if (char.IsDigit(c))
            {
                return $"Digit{c}";
            }

            if (c == ' ')
            {
                return "Space";
            }
        }

        return key switch
        {
            "Enter" => "Enter",
            "Tab" => "Tab",
            "Escape" => "Escape",
            "Backspace" => "Backspace",
            "Delete" => "Delete",
            "ArrowUp" => "ArrowUp",
            "ArrowDown" => "ArrowDown",
            "ArrowLeft" => "ArrowLeft",
            "ArrowRight" => "ArrowRight",
            _ => key
        };
    }

    /// <summary>
    /// Named keys map to fixed codes, for example "Enter" gives 0x0D and "ArrowLeft" gives 0x25. An
    /// empty or unknown key gives 0.
    /// </summary>
    private static int InferWindowsVirtualKeyCode(string key)
    {
        if (key.Length == 1 && (char.IsLetterOrDigit(key[0]) || key[0] == ' '))
        {
            // A single letter, digit or space has its upper-cased character value as its virtual
            // key, e.g. "a" gives 0x41. The same code is also sent as the native code.
            return char.ToUpperInvariant(key[0]);
        }

        return key switch
        {
            "Backspace" => 0x08,
            "Tab" => 0x09,
            "Enter" => 0x0D,
            "Escape" => 0x1B,
            "Space" or " " => 0x20,
            "ArrowLeft" => 0x25,
            "ArrowUp" => 0x26,
            "ArrowRight" => 0x27,
            "ArrowDown" => 0x28,
            "Delete" => 0x2E,
            _ => 0
        };
    }
}
