/*
 * Distinguishes the three ways a viewport preset can be applied.
 */
namespace Talletix.Data;

public enum ViewportMode { Native, DesktopFit, DeviceEmulation }
