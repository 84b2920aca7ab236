using System;

namespace Talletix.Services;

/// <summary>
/// Represents a single log entry with its level, message and timestamp.
/// </summary>
public record LogEntry(string Level, string Message, DateTime Timestamp);
