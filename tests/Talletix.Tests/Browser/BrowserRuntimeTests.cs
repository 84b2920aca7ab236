/*
 * Checks the pure builders behind browser control without a running browser. Covered are Chrome
 * DevTools Protocol touch, mouse and swipe payloads, and when remote pointer input becomes touch.
 * Also covered are request-interception messages that continue, fulfil or rewrite headers, the
 * human timing presets, the viewport emulation command plans, and the embedded page scripts
 * together with the document profile script's substituted limits.
 */
using System.Text.Json;
using Talletix.Data;
using Talletix.Input;
using Talletix.Scripting;
using Talletix.Services;
using Talletix.Services.RemoteView;
using Xunit;

namespace Talletix.Tests.Browser;

public sealed class BrowserRuntimeTests
{
    [Fact]
    public void CdpInput_TouchTapStartsWithOnePointAndEndsWithNone()
    {
        // A tap is a start event holding one point with id 1 at the given coordinates, then an end
        // event with an empty touch point list.
        using var start = JsonDocument.Parse(CdpInputService.BuildTouchEventPayload("touchStart", 40, 70));
        using var end = JsonDocument.Parse(CdpInputService.BuildTouchEventPayload("touchEnd", 40, 70));

        Assert.Equal("touchStart", start.RootElement.GetProperty("type").GetString());
        var point = Assert.Single(start.RootElement.GetProperty("touchPoints").EnumerateArray());
        Assert.Equal(40, point.GetProperty("x").GetInt32());
        Assert.Equal(70, point.GetProperty("y").GetInt32());
        Assert.Equal(1, point.GetProperty("id").GetInt32());
        Assert.Equal(0, end.RootElement.GetProperty("touchPoints").GetArrayLength());
    }

    [Fact]
    public void RemoteInput_MouseOnTouchPagesBecomesTouchAndWheelBecomesCappedSwipe()
    {
        // A left press, a buttonless move and a right press, all at the same point.
        var press = new RemoteViewInputCommand { Kind = "pointer", EventName = "mousePressed", X = 10, Y = 20, Button = "left", ClickCount = 1 };
        var hover = new RemoteViewInputCommand { Kind = "pointer", EventName = "mouseMoved", X = 10, Y = 20, Button = "none" };
        var right = new RemoteViewInputCommand { Kind = "pointer", EventName = "mousePressed", X = 10, Y = 20, Button = "right" };

        // Mouse input becomes touch only on a touch page and only for the left button; on a touch
        // page a buttonless move is dropped as hover.
        Assert.True(CdpRemoteInputDispatcher.ShouldUseTouchPointer(true, press));
        Assert.False(CdpRemoteInputDispatcher.ShouldUseTouchPointer(false, press));
        Assert.False(CdpRemoteInputDispatcher.ShouldUseTouchPointer(true, right));
        Assert.True(CdpRemoteInputDispatcher.ShouldIgnoreTouchHover(true, hover));
        Assert.Equal("touchStart", CdpRemoteInputDispatcher.BuildTouchPayload(press)["type"]);

        var mouse = CdpRemoteInputDispatcher.BuildMousePayload(press);
        Assert.Equal("mousePressed", mouse["type"]);
        Assert.Equal("left", mouse["button"]);
        Assert.Equal(1, mouse["clickCount"]);
        // The mouse payload carries button and clickCount but no buttons field.
        Assert.False(mouse.ContainsKey("buttons"));

        // A wheel delta of 900 becomes a start, move and end swipe whose move point has a y of
        // -300, against the wheel direction and capped well short of 900.
        var swipe = CdpRemoteInputDispatcher.BuildTouchScrollPayloads(
            new RemoteViewInputCommand { Kind = "wheel", X = 100, Y = 100, DeltaY = 900 });
        Assert.Equal(["touchStart", "touchMove", "touchEnd"], swipe.Select(p => (string)p["type"]!));
        var movePoint = Assert.Single((object[])swipe[1]["touchPoints"]!);
        Assert.Equal(-300d, ((Dictionary<string, object?>)movePoint)["y"]);
        // With no wheel delta there is no swipe at all.
        Assert.Empty(CdpRemoteInputDispatcher.BuildTouchScrollPayloads(new RemoteViewInputCommand { Kind = "wheel", X = 5, Y = 5 }));
    }

    [Fact]
    public void Interception_BuildsContinueFulfillAndRuleHeaderMessages()
    {
        // The override header named content-type replaces Content-Type regardless of case and
        // keeps the original name, so two headers remain; the URL override is carried as well.
        using var continued = JsonDocument.Parse(RequestInterceptionService.BuildContinueParams(
            "r1",
            new Dictionary<string, string> { ["Content-Type"] = "text/html", ["Accept"] = "*/*" },
            new Dictionary<string, string> { ["content-type"] = "application/json" },
            "https://example.test/next"));
        Assert.Equal("r1", continued.RootElement.GetProperty("requestId").GetString());
        Assert.Equal("https://example.test/next", continued.RootElement.GetProperty("url").GetString());
        var headers = continued.RootElement.GetProperty("headers").EnumerateArray()
            .ToDictionary(h => h.GetProperty("name").GetString()!, h => h.GetProperty("value").GetString());
        Assert.Equal(2, headers.Count);
        Assert.Equal("application/json", headers["Content-Type"]);

        // With no headers given, a fulfilled 404 gets a single text/plain content type, and its
        // body is sent base64-encoded.
        using var fulfilled = JsonDocument.Parse(RequestInterceptionService.BuildFulfillParams("r2", 404, null, "gone"));
        Assert.Equal(404, fulfilled.RootElement.GetProperty("responseCode").GetInt32());
        Assert.Equal("Z29uZQ==", fulfilled.RootElement.GetProperty("body").GetString());
        var header = Assert.Single(fulfilled.RootElement.GetProperty("responseHeaders").EnumerateArray());
        Assert.Equal("text/plain", header.GetProperty("value").GetString());

        using var paused = JsonDocument.Parse("""{"url":"https://a.test","method":"GET","headers":{"Cookie":"c=1","Accept":"*/*"}}""");
        // The removal of cookie matches Cookie regardless of case, and added headers follow the
        // kept ones.
        var rule = new InterceptionRule
        {
            UrlPattern = "*",
            Action = InterceptionAction.ModifyHeaders,
            RemoveHeaders = ["cookie"],
            AddHeaders = new Dictionary<string, string> { ["X-Test"] = "1" }
        };
        using var modified = JsonDocument.Parse(RequestInterceptionService.BuildRuleHeadersParams("r3", paused.RootElement, rule));
        Assert.Equal(["Accept", "X-Test"], modified.RootElement.GetProperty("headers").EnumerateArray().Select(h => h.GetProperty("name").GetString()));
    }

    [Fact]
    public void HumanTimingConfig_PresetsAreFreshOrderedAndKeepTheMoveThreshold()
    {
        // Each read of Fast returns a new instance, so changing one copy leaves the preset at 10.
        var fast = HumanTimingConfig.Fast;
        fast.PreClickDelayMin = 999;
        Assert.Equal(10, HumanTimingConfig.Fast.PreClickDelayMin);

        // Every preset keeps each minimum no greater than its maximum and the same move threshold
        // of 20; Fast clicks end sooner and Natural clicks last longer than the default.
        foreach (var config in new[] { HumanTimingConfig.Fast, new HumanTimingConfig(), HumanTimingConfig.Natural })
        {
            Assert.True(config.PreClickDelayMin <= config.PreClickDelayMax);
            Assert.True(config.ClickDurationMin <= config.ClickDurationMax);
            Assert.True(config.KeyPressDurationMin <= config.KeyPressDurationMax);
            Assert.True(config.FocusToTypeDelayMin <= config.FocusToTypeDelayMax);
            Assert.Equal(20, config.MouseMoveThreshold);
        }
        Assert.True(HumanTimingConfig.Fast.ClickDurationMax < new HumanTimingConfig().ClickDurationMax);
        Assert.True(HumanTimingConfig.Natural.ClickDurationMin > new HumanTimingConfig().ClickDurationMin);
    }

    [Fact]
    public void ViewportEmulation_DevicePresetPlanSetsMetricsTouchAndAgentAndNativeClearsThem()
    {
        var service = new ViewportEmulationService();
        var phone = ViewportPreset.CommonPresets.First(p => p.Name == "Mobile M");

        // The device preset yields metrics, touch and user agent commands in that order. Width
        // 375, the passed scale of 0.5 and mobile true reach the metrics call, and the agent
        // string is a mobile one.
        var plan = service.BuildCommandPlan(phone, 0.5);
        Assert.Equal(["Emulation.setDeviceMetricsOverride", "Emulation.setTouchEmulationEnabled", "Emulation.setUserAgentOverride"],
            plan.Select(c => c.Method));
        using var metrics = JsonDocument.Parse(plan[0].ParametersJson);
        Assert.Equal(375, metrics.RootElement.GetProperty("width").GetInt32());
        Assert.Equal(0.5, metrics.RootElement.GetProperty("scale").GetDouble());
        Assert.True(metrics.RootElement.GetProperty("mobile").GetBoolean());
        Assert.Contains("Mobile", plan[2].ParametersJson);

        // Native undoes the emulation: metrics are cleared first, and touch emulation is switched
        // off in the second command.
        var clear = service.BuildCommandPlan(ViewportPreset.Native, 1);
        Assert.Equal("Emulation.clearDeviceMetricsOverride", clear[0].Method);
        Assert.Contains("false", clear[1].ParametersJson);
    }

    [Fact]
    public void EmbeddedScripts_EveryPageScriptLoadsByItsName()
    {
        // Each resource name is paired with a string its script contains, proving the name maps to
        // the right embedded file.
        foreach (var (name, marker) in new[]
        {
            ("Talletix.domUtils.js", "window.__domUtils"),
            ("Talletix.actionRecorder.js", "window.__actionRecorder"),
            ("Talletix.actionPlayer.js", "window.__actionPlayer"),
            ("Talletix.elementSelector.js", "window.enablePickerMode"),
            ("Talletix.documentProfile.js", "__TALLETIX_MAX_NODES__"),
        })
        {
            Assert.Contains(marker, EmbeddedScriptLoader.GetScriptContent(name));
        }

        // The profile script's limits are written into its source as constants, and an unknown
        // script name throws.
        var profileScript = DocumentProfileMeasurement.CreateScript(new DocumentProfileOptions { MaxNodes = 1234, MaxDigestMaterialBytes = 4096 });
        Assert.Contains("const MAX_NODES = 1234;", profileScript);
        Assert.Contains("const MAX_DIGEST_BYTES = 4096;", profileScript);
        Assert.Throws<InvalidOperationException>(() => EmbeddedScriptLoader.GetScriptContent("Talletix.missing.js"));
    }
}
