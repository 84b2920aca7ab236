/*
 * Holds machine-local ceilings for Discovery storage and browser runtime, with defaults of 1 GiB
 * per store, a 256 MiB cache, 1800 seconds, a 256 MiB heap, a 64 MiB array buffer, an 8 MiB
 * response and 4 tabs. Parse reads switch values from an already split dictionary and falls back
 * to the defaults for any that are absent. It then runs Validate, so every limit is range-checked.
 * Runtime passes on only the five browser limits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Talletix.Enterprise.Node;

// Machine-local Discovery ceilings are launch/configuration policy.
public sealed record EnterpriseNodeDiscoveryOptions(
    long SpoolMaximumBytes = 1_073_741_824L,
    long AuditMaximumBytes = 1_073_741_824L,
    long RejectedMaximumBytes = 1_073_741_824L,
    long CompletedMaximumBytes = 1_073_741_824L,
    long CacheMaximumBytes = 268_435_456L,
    int MaximumSeconds = 1800,
    int MaximumHeapMiB = 256,
    int MaximumArrayBufferMiB = 64,
    int MaximumResponseBytes = 8_388_608,
    int MaximumTabs = 4)
{
    /// <summary>
    /// Each entry is the prefix used in Parse plus one of its suffixes; lookups are case-sensitive.
    /// </summary>
    internal static readonly IReadOnlySet<string> Switches = new HashSet<string>(StringComparer.Ordinal)
    {
        "--enterprise-discovery-spool-bytes", "--enterprise-discovery-audit-bytes", "--enterprise-discovery-rejected-bytes",
        "--enterprise-discovery-completed-bytes", "--enterprise-discovery-cache-bytes", "--enterprise-discovery-seconds",
        "--enterprise-discovery-heap-mib", "--enterprise-discovery-array-buffer-mib", "--enterprise-discovery-response-bytes",
        "--enterprise-discovery-tabs",
    };

    internal static EnterpriseNodeDiscoveryOptions Parse(IReadOnlyDictionary<string, string> values)
    {
        long Read(string name, long fallback)
        {
            if (!values.TryGetValue("--enterprise-discovery-" + name, out string? value)) return fallback;
            // NumberStyles.None accepts digits only, so "-5", "+5", " 5" and "1,000" all throw.
            // Values beyond long.MaxValue fail too. "0" parses and is rejected later.
            if (!long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out long parsed)) throw new ArgumentException("Discovery resource limits require bounded positive decimal integers.");
            return parsed;
        }
        // Narrows the five runtime limits to int before Validate. For example, a seconds value of
        // 3000000000 throws here with the runtime message, not the range message.
        static int Integer(long value) => value is < 1 or > int.MaxValue ? throw new ArgumentException("Discovery runtime limits require bounded positive decimal integers.") : (int)value;
        // The fallbacks are the record's parameter defaults.
        var defaults = new EnterpriseNodeDiscoveryOptions();
        var parsed = new EnterpriseNodeDiscoveryOptions(
            Read("spool-bytes", defaults.SpoolMaximumBytes),
            Read("audit-bytes", defaults.AuditMaximumBytes),
            Read("rejected-bytes", defaults.RejectedMaximumBytes),
            Read("completed-bytes", defaults.CompletedMaximumBytes),
            Read("cache-bytes", defaults.CacheMaximumBytes),
            Integer(Read("seconds", defaults.MaximumSeconds)),
            Integer(Read("heap-mib", defaults.MaximumHeapMiB)),
            Integer(Read("array-buffer-mib", defaults.MaximumArrayBufferMiB)),
            Integer(Read("response-bytes", defaults.MaximumResponseBytes)),
            Integer(Read("tabs", defaults.MaximumTabs)));
        parsed.Validate();
        return parsed;
    }

    internal void Validate()
    {
        // The allowed ranges are 1 MiB to 1 TiB for the four stores, 32 MiB to 1 TiB for the
        // cache, 1 to 86400 seconds, 32 to 4096 MiB of heap, 1 to 1024 MiB of array buffer, 64 KiB
        // to 32 MiB per response, and 1 to 16 tabs. Every default lies inside its range.
        if (new[] { SpoolMaximumBytes, AuditMaximumBytes, RejectedMaximumBytes, CompletedMaximumBytes }.Any(value => value < 1_048_576L || value > 1_099_511_627_776L) ||
            CacheMaximumBytes < 33_554_432L || CacheMaximumBytes > 1_099_511_627_776L || MaximumSeconds is < 1 or > 86_400 || MaximumHeapMiB is < 32 or > 4096 ||
            MaximumArrayBufferMiB is < 1 or > 1024 || MaximumResponseBytes is < 65_536 or > 33_554_432 || MaximumTabs is < 1 or > 16)
            throw new ArgumentException("Discovery resource limits exceed the supported storage or browser budgets.");
    }

    /// <summary>
    /// The store and cache byte ceilings are not part of the runtime value.
    /// </summary>
    internal NodeEnterpriseDiscoveryRuntime Runtime() => new(MaximumSeconds, MaximumHeapMiB, MaximumArrayBufferMiB, MaximumResponseBytes, MaximumTabs);
}
