/*
 * Immutable record describing one process action: its target, mutation, confirmation and preview
 * flags, required capabilities and policy categories, and availability with reason.
 */
namespace Talletix.Semantics.Processes;

public sealed record ProcessActionDescriptor(
    string Id,
    string Label,
    string TargetKind,
    string TargetId,
    bool Mutates,
    bool RequiresConfirmation,
    bool RequiresPreview,
    IReadOnlyList<string> RequiredCapabilities,
    IReadOnlyList<string> RequiredPolicyCategories,
    bool Available,
    string UnavailableReason,
    string Destination,
    bool Recommended);
