/*
 * Stores named secrets through SecretsRepository; generic secrets and the four kinds of connection
 * differ only by their Type string. Every add and update goes through Add or Update, which check
 * the name with RequireFreeName, trim it, let a callback write the value and then persist the
 * secret. The typed getters go through GetTyped, so a name resolves only when its type matches.
 * Elasticsearch connections are stored as a small JSON object, and an update merges it with the
 * stored object so that blank credentials keep their old values.
 */
using System.Runtime.Versioning;

namespace Talletix.Data;

/// <summary>
/// Named secrets kept encrypted with Windows data protection in the secrets LiteDB file.
/// Connection entries are secrets of their own Type ("s3", "mongodb", "postgres", "elasticsearch") holding the
/// connection as the secret value.
/// </summary>
[SupportedOSPlatform("windows")]
public class SecretsService : ISecretsService, IDisposable
{
    private const string S3Type = "s3";
    private const string MongoType = "mongodb";
    private const string PostgresType = "postgres";
    private const string ElasticsearchType = "elasticsearch";
    private readonly SecretsRepository _repository;

    public SecretsService(string dbPath)
    {
        _repository = new SecretsRepository(dbPath);
    }

    public IEnumerable<Secret> GetAllSecrets() => _repository.GetAll();

    /// <summary>
    /// Returns the decrypted value of a secret of any type, connections included; returns null when
    /// the name is unknown.
    /// </summary>
    public string? GetSecretValue(string name) => _repository.GetByName(name)?.GetDecryptedValue();

    public Secret? GetSecretByName(string name) => _repository.GetByName(name);

    public void AddSecret(string name, string value, string? description = null) =>
        Add(name, description, "generic", secret => secret.SetValue(value));

    public void UpdateSecret(string id, string name, string value, string description) =>
        Update(id, name, description, secret => secret.SetValue(value));

    public void DeleteSecret(string id) => _repository.Delete(id);

    public void AddS3Connection(string name, string description, S3Connection connection) =>
        Add(name, description, S3Type, secret => secret.SetStructuredValue(connection));

    public void UpdateS3Connection(string id, string name, string description, S3Connection connection) =>
        Update(id, name, description, secret => secret.SetStructuredValue(connection));

    public S3Connection? GetS3Connection(string name) =>
        GetTyped(name, S3Type)?.GetDecryptedValueAs<S3Connection>();

    public void AddMongoConnection(string name, string description, string connectionString) =>
        Add(name, description, MongoType, secret => secret.SetValue(connectionString));

    public void UpdateMongoConnection(string id, string name, string description, string connectionString) =>
        Update(id, name, description, secret => secret.SetValue(connectionString));

    public string? GetMongoConnectionString(string name) => GetTyped(name, MongoType)?.GetDecryptedValue();

    public void AddPostgresConnection(string name, string description, string connectionString) =>
        Add(name, description, PostgresType, secret => secret.SetValue(connectionString));

    public void UpdatePostgresConnection(string id, string name, string description, string connectionString) =>
        Update(id, name, description, secret => secret.SetValue(connectionString));

    public string? GetPostgresConnectionString(string name) => GetTyped(name, PostgresType)?.GetDecryptedValue();

    /// <summary>
    /// A null name becomes empty, which RequireFreeName rejects with ArgumentException. There is no
    /// previous JSON here, so an empty API key or password is stored empty.
    /// </summary>
    public void AddElasticsearchConnection(string? name, string? description, string? url, string? apiKey,
        string? username, string? password, bool skipCertificateValidation) =>
        Add(name ?? "", description, ElasticsearchType, secret => secret.SetValue(
            ElasticsearchConfig(url, apiKey, username, password, skipCertificateValidation, null)));

    /// <summary>An empty API key or password keeps the stored one, which the edit dialog never shows.</summary>
    public void UpdateElasticsearchConnection(string id, string? name, string? description, string? url, string? apiKey,
        string? username, string? password, bool skipCertificateValidation) =>
        Update(id, name ?? "", description, secret => secret.SetValue(
            ElasticsearchConfig(url, apiKey, username, password, skipCertificateValidation, secret.GetDecryptedValue())));

    public void Dispose() => _repository.Dispose();

    /// <summary>The connection as the JSON the Elasticsearch dialog reads back: url, apiKey or username/password, skipCertificateValidation.</summary>
    private static string ElasticsearchConfig(string? url, string? apiKey, string? username, string? password, bool skip, string? previousJson)
    {
        // Only the apiKey and password entries of the previous object are read later. A missing or
        // unparsable previous value leaves this dictionary empty, so the merge falls back to empty
        // strings.
        var previous = new Dictionary<string, string>();
        try { if (!string.IsNullOrEmpty(previousJson)) previous = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(previousJson)!.ToDictionary(kv => kv.Key, kv => kv.Value?.ToString() ?? ""); }
        catch (System.Text.Json.JsonException) { }

        var config = new Dictionary<string, object?> { ["url"] = url ?? "", ["skipCertificateValidation"] = skip };
        // An API key, even an empty one, wins over username and password, which are then dropped.
        // With neither given, only url and skipCertificateValidation are kept. For example, stored
        // {"apiKey":"k1"} updated with apiKey "" writes apiKey k1 again.
        if (apiKey != null)
            config["apiKey"] = apiKey.Length > 0 ? apiKey : previous.GetValueOrDefault("apiKey", "");
        else if (username != null)
        {
            config["username"] = username;
            config["password"] = string.IsNullOrEmpty(password) ? previous.GetValueOrDefault("password", "") : password;
        }
        return System.Text.Json.JsonSerializer.Serialize(config);
    }

    private void Add(string name, string? description, string type, Action<Secret> setValue)
    {
        // The name check runs before the secret is built, so a blank or taken name throws without
        // writing anything.
        RequireFreeName(name, null);
        var secret = new Secret { Name = name.Trim(), Type = type, Description = description ?? string.Empty };
        setValue(secret);
        _repository.Insert(secret);
    }

    private void Update(string id, string name, string? description, Action<Secret> setValue)
    {
        // The id is looked up before the name check, so a missing id is reported as not found even
        // when the name is also invalid.
        var secret = _repository.GetById(id)
            ?? throw new InvalidOperationException($"Secret '{id}' was not found.");
        // Passing its own id lets a secret keep its current name on update, while a clash with any
        // other secret's name still throws.
        RequireFreeName(name, id);
        secret.Name = name.Trim();
        secret.Description = description ?? string.Empty;
        // The callback runs after the name and description change but before the value is
        // replaced, so the Elasticsearch update still reads the old decrypted value inside it.
        setValue(secret);
        _repository.Update(secret);
    }

    private void RequireFreeName(string name, string? excludeId)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Secret name is required.", nameof(name));
        if (_repository.NameExists(name.Trim(), excludeId))
            throw new InvalidOperationException($"A secret named '{name.Trim()}' already exists.");
    }

    /// <summary>
    /// A secret of that name but another type is not returned, so a generic secret can't be read
    /// as a connection by mistake.
    /// </summary>
    private Secret? GetTyped(string name, string type)
    {
        var secret = _repository.GetByName(name);
        // The type comparison ignores case, so a stored "S3" still matches the "s3" type.
        return secret is not null && string.Equals(secret.Type, type, StringComparison.OrdinalIgnoreCase) ? secret : null;
    }
}
