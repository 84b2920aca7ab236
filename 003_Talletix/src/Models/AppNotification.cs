/*
 * Plain data for one in-app notification: each new instance gets a fresh hyphen-free GUID Id and a
 * UTC creation time, plus an optional action callback.
 */
using System;

namespace Talletix.Models;

public class AppNotification
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public NotificationType Type { get; set; }
    public NotificationSeverity Severity { get; set; }
    public bool IsRead { get; set; }
    public string? ActionLabel { get; set; }
    public Action? OnAction { get; set; }
}
