/*
 * Declares the result and limit records of a document profile, plus options whose Validate rejects
 * a node or digest-byte limit that falls outside 1 through its hard ceiling.
 */
namespace Talletix.Scripting;

public sealed record DocumentProfileResult(int Version, DocumentProfileLimits Limits, bool TraversalTruncated, bool VisibleTextTruncated, bool TitleTruncated, int NodeCount, int MaxDepth, int VisibleTextLength, int TitleLength, int HeadingCount, int LinkCount, int FormCount, int InputCount, int ButtonCount, int MainCount, int ArticleCount, int SectionCount, int ListItemCount, int ScriptCount, int JsonLdCount, int LandmarkCount, string ExactShapeDigest, string ExactContentDigest, bool ShapeDigestMaterialTruncated, bool ContentDigestMaterialTruncated);

public sealed record DocumentProfileLimits(int MaxNodes, int MaxDigestMaterialBytes, int MaxTextNodes, int MaxTextCodePoints, int MaxTitleCodePoints);

public sealed class DocumentProfileOptions
{
    /// <summary>
    /// Each default equals its hard maximum, so an unset option already sits at the ceiling and can
    /// only be lowered.
    /// </summary>
    public const int DefaultMaxNodes = 50_000;
    public const int HardMaxNodes = 50_000;
    public const int DefaultMaxDigestMaterialBytes = 65_536;
    public const int HardMaxDigestMaterialBytes = 65_536;

    public int MaxNodes { get; init; } = DefaultMaxNodes;
    public int MaxDigestMaterialBytes { get; init; } = DefaultMaxDigestMaterialBytes;
    /// <summary>
    /// Validate does not check BrowserTabId, so null passes.
    /// </summary>
    public string? BrowserTabId { get; init; }

    public void Validate()
    {
        ValidateBound(MaxNodes, HardMaxNodes, nameof(MaxNodes));
        ValidateBound(MaxDigestMaterialBytes, HardMaxDigestMaterialBytes, nameof(MaxDigestMaterialBytes));
    }

    private static void ValidateBound(int value, int hardMaximum, string propertyName)
    {
        // Bounds are inclusive: with a ceiling of 50,000, a MaxNodes of 50,000 passes while 0 or
        // 50,001 throws with the property named.
        if (value <= 0 || value > hardMaximum)
            throw new ArgumentOutOfRangeException(propertyName, value, $"Document profile {propertyName} must be between 1 and {hardMaximum}.");
    }
}
