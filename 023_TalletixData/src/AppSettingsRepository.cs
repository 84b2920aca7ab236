using LiteDB;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace Talletix.Data;

/// <summary>
/// Application settings as key/value pairs in the settings database. Typed values are stored as
/// their JSON text, so Get&lt;T&gt; reads back what Set&lt;T&gt; wrote.
/// </summary>
public class AppSettingsRepository : IAppSettingsRepository
{
    private readonly ILiteCollection<AppSettingEntry> _settings;

    public AppSettingsRepository(SettingsDatabase db)
    {
        _settings = db.GetCollection<AppSettingEntry>("app_settings");
    }

    public string? Get(string key) => _settings.FindById(key)?.Value;

    /// <summary>
    /// A missing key, or a stored value that doesn't read as T, gives defaultValue.
    /// </summary>
    public T Get<T>(string key, T defaultValue = default!)
    {
        var value = Get(key);
        if (value is null)
            return defaultValue;
        try
        {
            return JsonSerializer.Deserialize<T>(value) ?? defaultValue;
        }
        catch (System.Text.Json.JsonException) when (typeof(T) == typeof(string))
        {
            return (T)(object)value;
        }
        catch (System.Text.Json.JsonException)
        {
            return defaultValue;
        }
    }

    public void Set(string key, string value) =>
        _settings.Upsert(new AppSettingEntry { Key = key, Value = value });

    public void Set<T>(string key, T value) => Set(key, JsonSerializer.Serialize(value));

    public bool Delete(string key) => _settings.Delete(key);
}

public class AppSettingEntry
{
    [BsonId]
    public string Key { get; set; } = "";
    public string? Value { get; set; }
}
