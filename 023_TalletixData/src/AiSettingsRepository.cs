/*
 * Stores the AI settings as a single LiteDB document. The constructor opens a collection named by
 * SettingsId, and Load and Save both use that same string as the document id, so this class only
 * ever reads and writes that one record. Load copies the stored fields into an AiSettings, and
 * Save copies them back and upserts. A new setting has to be added to AiSettings, to
 * AiSettingsEntity and to both mappings, or it will not be stored.
 */
using LiteDB;
using Talletix.Actions;

namespace Talletix.Data;

public class AiSettingsRepository : IAiSettingsRepository
{
    private readonly ILiteCollection<AiSettingsEntity> _collection;
    /// <summary>
    /// Used both as the collection name and as the fixed document id.
    /// </summary>
    private const string SettingsId = "ai_settings";

    public AiSettingsRepository(SettingsDatabase db)
    {
        _collection = db.GetCollection<AiSettingsEntity>(SettingsId);
    }

    public AiSettings Load()
    {
        var entity = _collection.FindById(SettingsId);
        // Nothing has been saved yet, so every value comes from AiSettings' own initializers and
        // not from AiSettingsEntity's.
        if (entity == null) return new AiSettings();

        return new AiSettings
        {
            Enabled = entity.Enabled,
            OllamaEndpoint = entity.OllamaEndpoint,
            LlmProvider = entity.LlmProvider,
            GgufModelPath = entity.GgufModelPath,
            GgufCodeModelPath = entity.GgufCodeModelPath,
            GgufVoiceModelPath = entity.GgufVoiceModelPath,
            LlamaContextSize = entity.LlamaContextSize,
            LlamaGpuLayers = entity.LlamaGpuLayers,
            VisionModel = entity.VisionModel,
            CodeModel = entity.CodeModel,
            VoiceModel = entity.VoiceModel,
            OcrLanguage = entity.OcrLanguage
        };
    }

    public void Save(AiSettings settings)
    {
        var entity = new AiSettingsEntity
        {
            Id = SettingsId,
            Enabled = settings.Enabled,
            OllamaEndpoint = settings.OllamaEndpoint,
            LlmProvider = settings.LlmProvider,
            GgufModelPath = settings.GgufModelPath,
            GgufCodeModelPath = settings.GgufCodeModelPath,
            GgufVoiceModelPath = settings.GgufVoiceModelPath,
            LlamaContextSize = settings.LlamaContextSize,
            LlamaGpuLayers = settings.LlamaGpuLayers,
            VisionModel = settings.VisionModel,
            CodeModel = settings.CodeModel,
            VoiceModel = settings.VoiceModel,
            OcrLanguage = settings.OcrLanguage
        };

        // Upsert inserts the record on the first save and replaces the whole document on every
        // later save.
        _collection.Upsert(entity);
    }
}

/// <summary>
/// The stored shape of AiSettings. The initializers below give the value of any field that a stored
/// document lacks when LiteDB rebuilds the object.
/// </summary>
public class AiSettingsEntity
{
    /// <summary>
    /// Maps Id to the document's _id, which FindById and Upsert match on.
    /// </summary>
    [BsonId]
    public string Id { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string OllamaEndpoint { get; set; } = "http://localhost:11434";
    public string LlmProvider { get; set; } = "ollama";
    public string GgufModelPath { get; set; } = "";
    public string GgufCodeModelPath { get; set; } = "";
    public string GgufVoiceModelPath { get; set; } = "";
    /// <summary>
    /// Declared as uint, so a negative context size cannot be stored.
    /// </summary>
    public uint LlamaContextSize { get; set; } = 2048;
    public int LlamaGpuLayers { get; set; } = 20;
    public string VisionModel { get; set; } = "glm-ocr:q8_0";
    public string CodeModel { get; set; } = "deepseek-coder:1.3b";
    public string VoiceModel { get; set; } = "gemma3:4b";
    public string OcrLanguage { get; set; } = "eng";
}
