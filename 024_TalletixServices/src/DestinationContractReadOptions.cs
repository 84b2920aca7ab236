/*
 * Holds two read limits, defaulting to 65,536 schema bytes (64 KiB) and 100 diagnostics per
 * destination.
 */
using System.Text.Json;
using Talletix.Models;

namespace Talletix.Services;

/// <summary>
/// As a positional record, instances compare by value and `with` can override either default.
/// </summary>
public sealed record DestinationContractReadOptions(
    int MaxSchemaBytes = 65_536,
    int MaxDiagnosticsPerDestination = 100);
