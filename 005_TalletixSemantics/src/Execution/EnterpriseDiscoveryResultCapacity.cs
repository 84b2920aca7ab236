/*
 * Limits stored result bytes: the default is 1 GiB, and valid limits run from 1 MiB to 10 TiB.
 */
namespace Talletix.Semantics.Execution;

public sealed record EnterpriseDiscoveryResultCapacity(long MaximumStoredBytes = 1_073_741_824)
{
    public const int StreamReservationBytes = 8_192;
    public const int PacketOverheadBytes = 1_024;

    public bool IsValid => MaximumStoredBytes is >= 1_048_576 and <= 10_995_116_277_760;
}
