namespace Talletix.Panels;

/// <summary>What the app is doing, as the status bar shows it.</summary>
public enum AppMode { Ready, Idle, Recording, Playback, Picker, WaitingUser, Listening }
