/*
 * Declares viewport preset lookup by name or by dimensions, building per-tab viewport info, and
 * scaling metrics for fitting a preset into a container of a given size.
 */
using System.Collections.Generic;
using Talletix.Data;

namespace Talletix.Services;

public interface IViewportRuntimeService
{
    IReadOnlyList<ViewportPreset> Presets { get; }
    string[] GetPresetNames();
    ViewportPreset? FindPresetByName(string name);
    ViewportPreset ResolvePresetByDimensions(int width, int height);
    BrowserViewportInfo CreateInfo(BrowserTabInfo tab);
    ViewportLayoutMetrics CalculateLayoutMetrics(ViewportPreset preset, double containerWidth, double containerHeight);
}
