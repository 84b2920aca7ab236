using LiteDB;

namespace Talletix.Data;

/// <summary>
/// AI and local-model settings; the defaults are those used before anything was saved.
/// </summary>
public class AiSettings
{
    public bool Enabled { get; set; } = true;
    public string OllamaEndpoint { get; set; } = "http://localhost:11434";
    public string LlmProvider { get; set; } = "ollama";
    public string GgufModelPath { get; set; } = "";
    public string GgufCodeModelPath { get; set; } = "";
    public string GgufVoiceModelPath { get; set; } = "";
    public uint LlamaContextSize { get; set; } = 2048;
    public int LlamaGpuLayers { get; set; } = 20;
    public string VisionModel { get; set; } = "glm-ocr:q8_0";
    public string CodeModel { get; set; } = "deepseek-coder:1.3b";
    public string VoiceModel { get; set; } = "gemma3:4b";
    public string OcrLanguage { get; set; } = "eng";
}

/// <summary>
/// A recently opened workspace; the path is its identity.
/// </summary>
public class RecentWorkspace
{
    [BsonId]
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
    public DateTime LastOpened { get; set; }
}

/// <summary>
/// S3 endpoint credentials kept as a structured secret.
/// </summary>
public class S3Connection
{
    public string Endpoint { get; set; } = "";
    public string AccessKey { get; set; } = "";
    public string SecretKey { get; set; } = "";
    public string? Region { get; set; }
    public string? SessionToken { get; set; }
}
