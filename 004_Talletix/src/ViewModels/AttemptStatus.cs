namespace Talletix.ViewModels;

/// <summary>State of one attempt at a playback step.</summary>
public enum AttemptStatus { Pending, Running, Succeeded, Failed, Skipped }
