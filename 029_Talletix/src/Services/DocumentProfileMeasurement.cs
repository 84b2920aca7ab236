using System;
using System.Buffers;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Talletix.Scripting;

namespace Talletix.Services;

internal static class DocumentProfileMeasurement
{
    private const int ContractVersion = 1;
    private const int MaxResultJsonCharacters = 800_000;
    private const int MaxTextNodes = 200_000;
    private const int MaxTextCodePoints = 1_000_000;
    private const int MaxTitleCodePoints = 16_384;
    private const string MaxNodesToken = "__TALLETIX_MAX_NODES__";
    private const string MaxDigestBytesToken = "__TALLETIX_MAX_DIGEST_BYTES__";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        MaxDepth = 8,
    };

    public static string CreateScript(DocumentProfileOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        options.Validate();
        return EmbeddedScriptLoader.GetScriptContent("Talletix.documentProfile.js")
            .Replace(MaxNodesToken, options.MaxNodes.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
            .Replace(MaxDigestBytesToken, options.MaxDigestMaterialBytes.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
    }

    public static DocumentProfileResult CreateResult(string resultJson, DocumentProfileOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        options.Validate();

        if (string.IsNullOrWhiteSpace(resultJson) || resultJson.Length > MaxResultJsonCharacters)
            throw InvalidMeasurement();

        RawDocumentProfile? measurement;
        try
        {
            measurement = JsonSerializer.Deserialize<RawDocumentProfile>(resultJson, JsonOptions);
        }
        catch (JsonException)
        {
            throw InvalidMeasurement();
        }

        if (measurement == null)
            throw InvalidMeasurement();

        ValidateMeasurement(measurement, options);
        var limits = new DocumentProfileLimits(
            options.MaxNodes,
            options.MaxDigestMaterialBytes,
            MaxTextNodes,
            MaxTextCodePoints,
            MaxTitleCodePoints);
        return new DocumentProfileResult(
            ContractVersion,
            limits,
            measurement.TraversalTruncated,
            measurement.VisibleTextTruncated,
            measurement.TitleTruncated,
            measurement.NodeCount,
            measurement.MaxDepth,
            measurement.VisibleTextLength,
            measurement.TitleLength,
            measurement.HeadingCount,
            measurement.LinkCount,
            measurement.FormCount,
            measurement.InputCount,
            measurement.ButtonCount,
            measurement.MainCount,
            measurement.ArticleCount,
            measurement.SectionCount,
            measurement.ListItemCount,
            measurement.ScriptCount,
            measurement.JsonLdCount,
            measurement.LandmarkCount,
            HashMaterial(measurement.ShapeMaterial!),
            HashMaterial(measurement.ContentMaterial!),
            measurement.ShapeDigestMaterialTruncated,
            measurement.ContentDigestMaterialTruncated);
    }

    private static void ValidateMeasurement(
        RawDocumentProfile measurement,
        DocumentProfileOptions options)
    {
        if (measurement.Version != ContractVersion ||
            measurement.Limits == null ||
            measurement.Limits.MaxNodes != options.MaxNodes ||
            measurement.Limits.MaxDigestMaterialBytes != options.MaxDigestMaterialBytes ||
            measurement.Limits.MaxTextNodes != MaxTextNodes ||
            measurement.Limits.MaxTextCodePoints != MaxTextCodePoints ||
            measurement.Limits.MaxTitleCodePoints != MaxTitleCodePoints ||
            measurement.ShapeMaterial == null ||
            measurement.ContentMaterial == null)
        {
            throw InvalidMeasurement();
        }

        ValidateRange(measurement.NodeCount, 0, options.MaxNodes);
        ValidateRange(measurement.MaxDepth, 0, Math.Max(0, measurement.NodeCount - 1));
        ValidateRange(measurement.VisibleTextLength, 0, MaxTextCodePoints);
        ValidateRange(measurement.TitleLength, 0, MaxTitleCodePoints);
        ValidateElementCount(measurement.HeadingCount, measurement.NodeCount);
        ValidateElementCount(measurement.LinkCount, measurement.NodeCount);
        ValidateElementCount(measurement.FormCount, measurement.NodeCount);
        ValidateElementCount(measurement.InputCount, measurement.NodeCount);
        ValidateElementCount(measurement.ButtonCount, measurement.NodeCount);
        ValidateElementCount(measurement.MainCount, measurement.NodeCount);
        ValidateElementCount(measurement.ArticleCount, measurement.NodeCount);
        ValidateElementCount(measurement.SectionCount, measurement.NodeCount);
        ValidateElementCount(measurement.ListItemCount, measurement.NodeCount);
        ValidateElementCount(measurement.ScriptCount, measurement.NodeCount);
        ValidateElementCount(measurement.JsonLdCount, measurement.ScriptCount);
        ValidateElementCount(measurement.LandmarkCount, measurement.NodeCount);

        var shapeDigestMaterialBytes = Encoding.UTF8.GetByteCount(measurement.ShapeMaterial);
        var contentDigestMaterialBytes = Encoding.UTF8.GetByteCount(measurement.ContentMaterial);
        if (shapeDigestMaterialBytes > options.MaxDigestMaterialBytes ||
            contentDigestMaterialBytes > options.MaxDigestMaterialBytes)
            throw InvalidMeasurement();
    }

    private static void ValidateElementCount(int value, int nodeCount)
    {
        ValidateRange(value, 0, nodeCount);
    }

    private static void ValidateRange(int value, int minimum, int maximum)
    {
        if (value < minimum || value > maximum)
            throw InvalidMeasurement();
    }

    private static string HashMaterial(string material)
    {
        var maxBytes = Encoding.UTF8.GetByteCount(material);
        var bytes = ArrayPool<byte>.Shared.Rent(Math.Max(1, maxBytes));
        Span<byte> hash = stackalloc byte[SHA256.HashSizeInBytes];
        try
        {
            var byteCount = Encoding.UTF8.GetBytes(material, bytes);
            SHA256.HashData(bytes.AsSpan(0, byteCount), hash);
            return "sha256:" + Convert.ToHexString(hash).ToLowerInvariant();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes.AsSpan(0, maxBytes));
            ArrayPool<byte>.Shared.Return(bytes);
            CryptographicOperations.ZeroMemory(hash);
        }
    }

    private static InvalidOperationException InvalidMeasurement() =>
        new("The browser returned an invalid document profile measurement.");

    private sealed class RawDocumentProfile
    {
        public int Version { get; init; }
        public RawDocumentProfileLimits? Limits { get; init; }
        public bool TraversalTruncated { get; init; }
        public bool VisibleTextTruncated { get; init; }
        public bool TitleTruncated { get; init; }
        public int NodeCount { get; init; }
        public int MaxDepth { get; init; }
        public int VisibleTextLength { get; init; }
        public int TitleLength { get; init; }
        public int HeadingCount { get; init; }
        public int LinkCount { get; init; }
        public int FormCount { get; init; }
        public int InputCount { get; init; }
        public int ButtonCount { get; init; }
        public int MainCount { get; init; }
        public int ArticleCount { get; init; }
        public int SectionCount { get; init; }
        public int ListItemCount { get; init; }
        public int ScriptCount { get; init; }
        public int JsonLdCount { get; init; }
        public int LandmarkCount { get; init; }
        public string? ShapeMaterial { get; init; }
        public string? ContentMaterial { get; init; }
        public bool ShapeDigestMaterialTruncated { get; init; }
        public bool ContentDigestMaterialTruncated { get; init; }
    }

    private sealed class RawDocumentProfileLimits
    {
        public int MaxNodes { get; init; }
        public int MaxDigestMaterialBytes { get; init; }
        public int MaxTextNodes { get; init; }
        public int MaxTextCodePoints { get; init; }
        public int MaxTitleCodePoints { get; init; }
    }
}
