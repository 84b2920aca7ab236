/*
 * Declares Windows-only storage for named secrets and for S3, Mongo and Postgres connections.
 * Entries are added and read by name but updated and deleted by id, so a caller changing one must
 * first obtain its id.
 */
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Text.Json;

namespace Talletix.Data;

/// <summary>
/// The attribute lets the platform analyzer warn on calls from code not guarded for Windows.
/// </summary>
[SupportedOSPlatform("windows")]
public interface ISecretsService
{
    IEnumerable<Secret> GetAllSecrets();
    string GetSecretValue(string name);
    Secret GetSecretByName(string name);
    void AddSecret(string name, string value, string description = null);
    void UpdateSecret(string id, string name, string value, string description);
    void DeleteSecret(string id);
    void AddS3Connection(string name, string description, S3Connection connection);
    void UpdateS3Connection(string id, string name, string description, S3Connection connection);
    S3Connection GetS3Connection(string name);
    void AddMongoConnection(string name, string description, string connectionString);
    void UpdateMongoConnection(string id, string name, string description, string connectionString);
    string GetMongoConnectionString(string name);
    void AddPostgresConnection(string name, string description, string connectionString);
    void UpdatePostgresConnection(string id, string name, string description, string connectionString);
    string GetPostgresConnectionString(string name);
}
