namespace Talletix.Semantics.Processes;

/// <summary>Whether a process projection reflects live runtime facts.</summary>
public static class ProcessLiveStates
{
    public const string Live = "live";
    public const string Historical = "historical";
    public const string Unavailable = "unavailable";
}
