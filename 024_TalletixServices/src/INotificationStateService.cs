/*
 * Declares a single query returning the number of unread notifications.
 */
namespace Talletix.Services;

public interface INotificationStateService
{
    int GetUnreadCount();
}
