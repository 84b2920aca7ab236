namespace Talletix.Data;

/// <summary>
/// Recommended LLM models based on available hardware.
/// </summary>
public static class RecommendedModels
{
    /// <summary>
    /// Gets recommended models based on available VRAM (in MB).
    /// </summary>
    public static (string visionModel, string codeModel) GetRecommendedModels(long vramMB)
    {
        // Required ~4GB for vision + code models together
        const long requiredVram = 4000;

        // The highest tier must be checked first, since the next branch would also accept 8000 and
        // above. Example: 6144 MB gives ("qwen2.5-vl:7b", "deepseek-coder:6.7b"). Zero or negative
        // input falls through to the smallest pair.
        if (vramMB >= 8000)
        {
            // 8GB+: Use larger models
            return ("qwen3-vl:8b", "deepseek-coder:6.7b");
        }
        else if (vramMB >= requiredVram)
        {
            // 4GB+: Use standard models
            return ("qwen2.5-vl:7b", "deepseek-coder:6.7b");
        }
        else
        {
            // <4GB: Use smaller models (fallback, may be slow)
            return ("qwen2.5-vl:7b", "deepseek-coder:1.3b");
        }
    }

    /// <summary>
    /// Recommended models as arrays.
    /// Format: (Name, Description, SizeEstimate)
    /// </summary>
    public static readonly (string Name, string Description, string SizeEstimate)[] VisionModels =
    {
        ("glm-ocr:q8_0", "GLM OCR, optimized for text extraction", "~2.5 GB"),
        ("qwen2.5-vl:7b", "Stable, good balance", "~5.5 GB"),
        ("qwen2.5-vl:3b", "Fast, good for basic analysis", "~2.3 GB"),
        ("qwen3-vl:8b", "More accurate, may loop on complex tasks", "~5.5 GB"),
        ("deepseek-ocr", "Specialized for text extraction", "~2.0 GB"),
        ("minicpm-v", "Lightweight vision model", "~3.0 GB"),
        ("llava:7b", "Alternative vision model", "~4.7 GB"),
    };

    /// <summary>
    /// The first entry matches the default CodeModel on AiSettingsEntity. SizeEstimate is display
    /// text and cannot be compared with vramMB.
    /// </summary>
    public static readonly (string Name, string Description, string SizeEstimate)[] CodeModels =
    {
        ("deepseek-coder:1.3b", "Fast, good for simple tasks", "~0.8 GB"),
        ("deepseek-coder:6.7b", "More capable, slower", "~4.1 GB"),
        ("codellama:7b", "Alternative code model", "~3.8 GB"),
    };

    /// <summary>
    /// The first entry matches the default VoiceModel on AiSettingsEntity.
    /// </summary>
    public static readonly (string Name, string Description, string SizeEstimate)[] VoiceModels =
    {
        ("gemma3:4b", "Reliable JSON output, good for voice commands", "~3.3 GB"),
        ("gemma3:1b", "Faster, lighter alternative", "~1.0 GB"),
        ("qwen2.5:3b", "Good instruction following", "~2.0 GB"),
    };
}
