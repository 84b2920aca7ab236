/*
 * Persists Secret objects in a LiteDB collection named "secrets" with a unique index on Name,
 * stamps timestamps on write, and finds secrets by id or name; values arrive already encrypted by
 * Secret itself.
 */
using System.Runtime.Versioning;
using LiteDB;

namespace Talletix.Data;

[SupportedOSPlatform("windows")]
public class SecretsRepository : IDisposable
{
    private readonly LiteDatabase _db;
    private readonly ILiteCollection<Secret> _secrets;
    private bool _disposed;

    public SecretsRepository(string dbPath)
    {
        _db = new LiteDatabase(dbPath);
        _secrets = _db.GetCollection<Secret>("secrets");
        _secrets.EnsureIndex(x => x.Name, true); // Unique index on Name
    }

    /// <summary>
    /// Internal constructor for controlled cross-repository sharing.
    /// </summary>
    internal SecretsRepository(LiteDatabase db)
    {
        _db = db;
        _secrets = _db.GetCollection<Secret>("secrets");
        _secrets.EnsureIndex(x => x.Name, true);
    }

    public void Insert(Secret secret)
    {
        // Both timestamps are overwritten on insert, and a second secret with an existing Name is
        // rejected by the unique index.
        secret.CreatedAt = DateTime.UtcNow;
        secret.UpdatedAt = DateTime.UtcNow;
        _secrets.Insert(secret);
    }

    public bool Update(Secret secret)
    {
        secret.UpdatedAt = DateTime.UtcNow;
        // Replaces the stored document with the given object, so CreatedAt is whatever the caller
        // passes; returns false if the Id is not found.
        return _secrets.Update(secret);
    }

    public bool Delete(string id)
    {
        return _secrets.Delete(id);
    }

    public Secret? GetById(string id)
    {
        return _secrets.FindById(id);
    }

    public Secret? GetByName(string name)
    {
        return _secrets.FindOne(x => x.Name == name);
    }

    public IEnumerable<Secret> GetAll()
    {
        return _secrets.FindAll();
    }

    public bool NameExists(string name, string? excludeId = null)
    {
        // Pass the edited secret's Id as excludeId so renaming it does not count itself; with
        // null, any secret of that name counts.
        return _secrets.Exists(x => x.Name == name && x.Id != excludeId);
    }

    public void Dispose()
    {
        if (!_disposed)
        {
            _db?.Dispose();
            _disposed = true;
        }
    }
}
