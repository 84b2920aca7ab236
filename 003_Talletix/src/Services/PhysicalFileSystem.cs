/*
 * Passes each IFileSystem call straight to the System.IO File, Directory and ZipFile methods, with
 * no checks, retries or path handling of its own, so callers see the framework's own results and
 * exceptions.
 */
using System.IO;
using System.IO.Compression;

namespace Talletix.Services;

/// <summary>
/// IFileSystem over the real disk through System.IO.
/// </summary>
public sealed class PhysicalFileSystem : IFileSystem
{
    public bool FileExists(string path) => File.Exists(path);
    public string ReadAllText(string path) => File.ReadAllText(path);
    public void WriteAllText(string path, string contents) => File.WriteAllText(path, contents);
    public bool DirectoryExists(string path) => Directory.Exists(path);
    /// <summary>
    /// Does nothing when the directory already exists.
    /// </summary>
    public void CreateDirectory(string path) => Directory.CreateDirectory(path);
    public string[] GetFiles(string directory, string searchPattern, SearchOption searchOption) =>
        Directory.GetFiles(directory, searchPattern, searchOption);
    public void FileCopy(string source, string dest, bool overwrite) => File.Copy(source, dest, overwrite);
    public string[] GetDirectories(string directory) => Directory.GetDirectories(directory);
    /// <summary>
    /// With recursive false, a directory that still has entries throws instead of being deleted.
    /// </summary>
    public void DeleteDirectory(string path, bool recursive) => Directory.Delete(path, recursive);
    public void MoveDirectory(string source, string dest) => Directory.Move(source, dest);
    /// <summary>
    /// Throws when the zip file already exists.
    /// </summary>
    public void CreateZipFromDirectory(string sourceDir, string destinationZipPath) =>
        ZipFile.CreateFromDirectory(sourceDir, destinationZipPath);
    public void ExtractZipToDirectory(string sourceZipPath, string destinationDir) =>
        ZipFile.ExtractToDirectory(sourceZipPath, destinationDir);
}
