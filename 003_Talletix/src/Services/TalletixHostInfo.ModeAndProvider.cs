using System.Text.Json.Serialization;

namespace Talletix.Services;

/// <summary>
/// Makes the host mode serialize under System.Text.Json as "Desktop" or "Node" instead of a number.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum TalletixHostMode
{
    Desktop,
    Node
}

public interface ITalletixHostInfoProvider
{
    TalletixHostInfo Current { get; }
}
