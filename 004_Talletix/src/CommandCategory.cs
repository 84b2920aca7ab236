namespace Talletix;

/// <summary>Groups of palette commands; the empty-query list is ordered by this order.</summary>
public enum CommandCategory { File, View, Tab, Navigation, Layout, Playback, Developer }
