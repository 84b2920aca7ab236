/*
 * Ranks how serious a notification is, from informational up to error.
 */
namespace Talletix.Models;

public enum NotificationSeverity { Info, Warning, Error }
