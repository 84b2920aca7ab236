/*
 * Categorizes notifications by their purpose, including task and test outcomes.
 */
namespace Talletix.Models;

public enum NotificationType { Achievement, Suggestion, System, Status, Success, Warning, Error, Task, Actionable, TestPassed, TestFailed }
