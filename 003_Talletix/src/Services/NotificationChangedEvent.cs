using System;

namespace Talletix.Services;

/// <summary>
/// Runtime-authored change for a notification status lane.
/// </summary>
public sealed record NotificationChangedEvent(
    DateTimeOffset OccurredAt,
    int UnreadCount,
    string Reason) : OperationalEvent(OccurredAt);
