/*
 * Holds immutable remote-operation policy data: a snapshot of the active and requested mode, a
 * warning, method allow and deny lists, allowed high-risk methods and denied effects, plus a
 * per-method decision with its reason, mode, domain, kind, risk and effects.
 */
using System.Collections.Generic;

namespace Talletix.RemoteOps;

public sealed record RemoteOpsPolicySnapshot(string Mode, string RequestedMode, string Warning, IReadOnlyList<string> AllowedMethods, IReadOnlyList<string> DeniedMethods, IReadOnlyList<string> AllowedHighRiskMethods, IReadOnlyList<string> DeniedEffects)
{
    /// <summary>
    /// Each positional parameter is redeclared as an init-only property seeded from itself, so
    /// values stay fixed after construction but can still be replaced in a with-expression copy.
    /// </summary>
    public string Mode { get; init; } = Mode;
    public string RequestedMode { get; init; } = RequestedMode;
    public string Warning { get; init; } = Warning;
    public IReadOnlyList<string> AllowedMethods { get; init; } = AllowedMethods;
    public IReadOnlyList<string> DeniedMethods { get; init; } = DeniedMethods;
    public IReadOnlyList<string> AllowedHighRiskMethods { get; init; } = AllowedHighRiskMethods;
    public IReadOnlyList<string> DeniedEffects { get; init; } = DeniedEffects;
}

public sealed record RemoteOpsPolicyDecision(bool Allowed, string Reason, string Mode, string Method, string Domain, string Kind, string Risk, IReadOnlyList<string> Effects)
{
    /// <summary>
    /// Same pattern as the snapshot: properties are settable only during initialization or a
    /// with-expression.
    /// </summary>
    public bool Allowed { get; init; } = Allowed;
    public string Reason { get; init; } = Reason;
    public string Mode { get; init; } = Mode;
    public string Method { get; init; } = Method;
    public string Domain { get; init; } = Domain;
    public string Kind { get; init; } = Kind;
    public string Risk { get; init; } = Risk;
    public IReadOnlyList<string> Effects { get; init; } = Effects;
}
