namespace Talletix.Semantics.Telemetry;

/// <summary>Bounded severity values shared by Guidance hooks and Lodestone telemetry.</summary>
public static class FleetTelemetrySeverities
{
    /// <summary>Verbose diagnostics.</summary>
    public const string Trace = "trace";
    /// <summary>Informational diagnostics.</summary>
    public const string Info = "info";
    /// <summary>Degraded but recoverable diagnostics.</summary>
    public const string Warning = "warning";
    /// <summary>Failure diagnostics.</summary>
    public const string Error = "error";

    /// <summary>Returns true for the complete supported severity vocabulary.</summary>
    public static bool IsSupported(string value) => value is Trace or Info or Warning or Error;
}
