/*
 * Resolves viewport presets and turns a preset plus a container size into layout metrics for
 * showing a tab. Name lookups search the shared common preset list, with Native matched as a
 * special name first. Dimension lookups first try a desktop-fit preset match and otherwise build a
 * new desktop-fit preset. CreateInfo reports a tab's viewport, taking the tab's own input size
 * when the preset is native. CalculateLayoutMetrics keeps no state and picks one of four outcomes:
 * native, empty container, device emulation or desktop fit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talletix.Data;

namespace Talletix.Services;

public sealed class ViewportRuntimeService : IViewportRuntimeService
{
    public IReadOnlyList<ViewportPreset> Presets => ViewportPreset.CommonPresets;

    public string[] GetPresetNames()
    {
        return Presets.Select(preset => preset.Name).ToArray();
    }

    public ViewportPreset? FindPresetByName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;

        // Native is matched here, case-insensitively, before the common list is searched.
        if (string.Equals(name, "Native", StringComparison.OrdinalIgnoreCase))
            return ViewportPreset.Native;

        return Presets.FirstOrDefault(preset => string.Equals(preset.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public ViewportPreset ResolvePresetByDimensions(int width, int height)
    {
        // A zero or negative dimension falls back to Native rather than building a preset of that
        // size.
        if (width <= 0 || height <= 0)
            return ViewportPreset.Native;

        var fittedPreset = ViewportPreset.FindDesktopFitByDimensions(width, height);
        if (fittedPreset != null)
            return fittedPreset;

        // With no fitting preset, the name joins the dimensions, so 1280 and 720 give "1280×720",
        // at scale factor 1.0 and not mobile.
        return new ViewportPreset(
            $"{width}×{height}",
            width,
            height,
            ViewportMode.DesktopFit,
            deviceScaleFactor: 1.0,
            mobile: false);
    }

    public BrowserViewportInfo CreateInfo(BrowserTabInfo tab)
    {
        var preset = tab.Viewport;
        // Native presets take the tab's recorded input size; other presets report their own fixed
        // width and height.
        var inputWidth = preset.IsNative ? tab.ViewportInputWidth : preset.Width;
        var inputHeight = preset.IsNative ? tab.ViewportInputHeight : preset.Height;

        return new BrowserViewportInfo(
            preset.Name,
            inputWidth,
            inputHeight,
            preset.IsNative,
            preset.Mode,
            preset.DeviceScaleFactor,
            preset.Mobile,
            preset.Touch,
            tab.ViewportVisualScale);
    }

    public ViewportLayoutMetrics CalculateLayoutMetrics(ViewportPreset preset, double containerWidth, double containerHeight)
    {
        if (preset.IsNative)
        {
            return new ViewportLayoutMetrics(
                ViewportMode.Native,
                VisualScale: 1.0,
                OuterWidth: containerWidth,
                OuterHeight: containerHeight,
                ScaledWidth: double.NaN,
                ScaledHeight: double.NaN,
                ScaleText: string.Empty);
        }

        // A zero or negative container gives zero outer size and scale 1.0, so the scales below
        // are only computed for a positive container.
        if (containerWidth <= 0 || containerHeight <= 0)
        {
            return new ViewportLayoutMetrics(
                preset.Mode,
                VisualScale: 1.0,
                OuterWidth: 0,
                OuterHeight: 0,
                ScaledWidth: double.NaN,
                ScaledHeight: double.NaN,
                ScaleText: string.Empty);
        }

        if (preset.Mode == ViewportMode.DeviceEmulation)
        {
            // Fits the device into the container without upscaling: a 390x844 device in an 800x600
            // container gives min(2.051, 0.711) = 0.711, left as is because it is below 1.0; the
            // 0.1 floor only matters for very small containers.
            var emulationScale = Math.Min(containerWidth / preset.Width, containerHeight / preset.Height);
            emulationScale = Math.Min(1.0, emulationScale);
            emulationScale = Math.Clamp(emulationScale, 0.1, 5.0);
            emulationScale = Math.Round(emulationScale, 3);

            var deviceScaleText = ViewportEmulationService.FormatDeviceScaleFactor(preset.DeviceScaleFactor);
            // The fit percentage is shown only below 0.999, so a scale that rounds to 1.0 shows no
            // fit note.
            var scaleText = emulationScale < 0.999
                ? $"Emulated {preset.Width}x{preset.Height} @{deviceScaleText}x (Fit {emulationScale:P0})"
                : $"Emulated {preset.Width}x{preset.Height} @{deviceScaleText}x";

            return new ViewportLayoutMetrics(
                ViewportMode.DeviceEmulation,
                emulationScale,
                preset.Width,
                preset.Height,
                Math.Max(1.0, preset.Width * emulationScale),
                Math.Max(1.0, preset.Height * emulationScale),
                scaleText);
        }

        // Desktop fit may upscale, up to 5x: a 1280x720 preset in a 1920x1080 container gives 1.5,
        // and outer size 1920/1.5 by 1080/1.5 = 1280x720. With a 1920x800 container the scale is
        // min(1.5, 1.111) = 1.111 and the outer size 1728x720.
        var widthScale = containerWidth / preset.Width;
        var heightScale = containerHeight / preset.Height;
        var fittedScale = Math.Min(widthScale, heightScale);
        fittedScale = Math.Clamp(fittedScale, 0.1, 5.0);

        // Scale text appears only below 0.99, so upscaled and near-1.0 fits show none.
        return new ViewportLayoutMetrics(
            ViewportMode.DesktopFit,
            fittedScale,
            containerWidth / fittedScale,
            containerHeight / fittedScale,
            double.NaN,
            double.NaN,
            fittedScale < 0.99 ? $"Fit {fittedScale:P0}" : string.Empty);
    }
}
