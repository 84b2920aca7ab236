namespace Talletix.ViewModels;

/// <summary>What the playback view model is doing: idle, running through, paused, or one step at a time.</summary>
public enum PlaybackMode { Idle, Playing, Paused, StepByStep }

/// <summary>How the playback pane lists the steps: around the current one, or all of them.</summary>
public enum PlaybackViewMode { Outlook, FullList }

/// <summary>Which steps the playback list shows.</summary>
public enum StepStatusFilter { All, Failed, Completed, Running }
