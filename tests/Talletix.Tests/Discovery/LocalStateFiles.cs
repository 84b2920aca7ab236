using Talletix.Enterprise.DiscoveryWorker;

namespace Talletix.Tests.Discovery;

/// <summary>
/// Plain-filesystem worker state files for tests on Linux, where the node's protected Windows
/// storage does not exist: directories and empty database files are created as asked and reads
/// are bounded.
/// </summary>
internal sealed class LocalStateFiles : IWorkerStateFiles
{
    public void PrepareDatabase(string directory, string database)
    {
        Directory.CreateDirectory(directory);
        if (!File.Exists(database)) File.WriteAllBytes(database, []);
    }
    public void PrepareDirectory(string path) => Directory.CreateDirectory(path);
    public void ValidateDirectory(string path) { if (!Directory.Exists(path)) throw new InvalidDataException(path); }
    public void ValidateOwnedFile(string path) { if (!File.Exists(path)) throw new InvalidDataException(path); }
    public byte[] ReadPrivate(string path, int maximumBytes) => ReadPublic(path, maximumBytes);
    public byte[] ReadPublic(string path, int maximumBytes) =>
        new FileInfo(path).Length <= maximumBytes ? File.ReadAllBytes(path) : throw new InvalidDataException(path);
    public void MoveDirectory(string source, string target) => Directory.Move(source, target);
    public void DeleteDirectory(string path) => Directory.Delete(path, true);
    public void SyncDirectory(string path) { }
}

/// <summary>A temporary directory removed with everything under it.</summary>
internal sealed class TemporaryDirectory : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("talletix-discovery-").FullName;
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}
