/*
 * Keeps notifications in memory behind a lock, newest at index 0. Each change that alters the list
 * or read state goes through Changed, which recounts unread items, raises UnreadCountChanged and
 * publishes to the optional operational event bus. Calls that change nothing raise no event.
 */
using Talletix.Models;

namespace Talletix.Services;

/// <summary>
/// The in-app notification list behind the notification bell: newest first, with read state.
/// Every change of the unread count is raised and published as a NotificationChangedEvent.
/// </summary>
public sealed class NotificationService : INotificationStateService
{
    private readonly IOperationalEventBus? _operationalEvents;
    /// <summary>
    /// Every read and write of this list goes through _gate; the items' IsRead flags are changed in
    /// place.
    /// </summary>
    private readonly List<AppNotification> _notifications = [];
    private readonly object _gate = new();

    public NotificationService(IOperationalEventBus? operationalEvents = null)
    {
        _operationalEvents = operationalEvents;
    }

    public event Action<AppNotification>? NotificationAdded;
    public event Action<int>? UnreadCountChanged;

    public AppNotification Add(
        NotificationType type,
        string title,
        string body,
        NotificationSeverity severity = NotificationSeverity.Info,
        string? actionLabel = null,
        Action? onAction = null)
    {
        var notification = new AppNotification
        {
            Type = type,
            Title = title,
            Body = body,
            Severity = severity,
            ActionLabel = actionLabel,
            OnAction = onAction
        };
        // Inserting at index 0 keeps the list newest first.
        lock (_gate) _notifications.Insert(0, notification);
        // Handlers run after the lock is released, so the lock is not held while subscriber code
        // runs.
        NotificationAdded?.Invoke(notification);
        Changed("added");
        return notification;
    }

    public IReadOnlyList<AppNotification> GetAll()
    {
        // Returns a copy of the list so callers can enumerate it while others add; the items are
        // shared, so later IsRead changes show through.
        lock (_gate) return _notifications.ToList();
    }

    public int GetUnreadCount()
    {
        lock (_gate) return _notifications.Count(notification => !notification.IsRead);
    }

    public void MarkRead(string id)
    {
        lock (_gate)
        {
            var notification = _notifications.FirstOrDefault(n => n.Id == id);
            // An unknown id or an item already read raises no event.
            if (notification is null || notification.IsRead) return;
            notification.IsRead = true;
        }
        Changed("read");
    }

    public void MarkAllRead()
    {
        lock (_gate)
        {
            // No event when every item is already read, which includes an empty list.
            if (_notifications.All(n => n.IsRead)) return;
            foreach (var notification in _notifications) notification.IsRead = true;
        }
        Changed("read_all");
    }

    public void Clear()
    {
        lock (_gate)
        {
            // Clearing an empty list raises no event.
            if (_notifications.Count == 0) return;
            _notifications.Clear();
        }
        Changed("cleared");
    }

    private void Changed(string reason)
    {
        // The count is taken again under the lock, so with concurrent calls it may already include
        // later changes.
        var unread = GetUnreadCount();
        UnreadCountChanged?.Invoke(unread);
        _operationalEvents?.Publish(new NotificationChangedEvent(DateTimeOffset.UtcNow, unread, reason));
    }
}
