/*
 * These records describe a public-query rule as a path with typed, named parameters and an
 * optional value. Both override ToString with fixed text, so logging or interpolating them never
 * exposes the policy. A null Value is left out when serialized.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Talletix.Semantics.Execution;

public sealed record EnterpriseDiscoveryPublicQueryRule(string Path, IReadOnlyList<EnterpriseDiscoveryPublicQueryParameter> Parameters)
{
  public override string ToString() => "Public identifier rule (policy omitted)";
}

public sealed record EnterpriseDiscoveryPublicQueryParameter(string Name, string Kind, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Value = null)
{
  public override string ToString() => "Public identifier parameter (policy omitted)";
}
