/*
 * User goals as bit flags, so several can be combined.
 */
namespace Talletix.Models;

[Flags]
public enum UserGoals
{
    None = 0,
    WebAutomation = 1 << 0,
    DataCollection = 1 << 1,
    AiAssistedBrowsing = 1 << 2,
    ResearchMonitoring = 1 << 3,
    Exploring = 1 << 4
}
