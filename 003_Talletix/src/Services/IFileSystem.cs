/*
 * Abstracts the file and directory operations the services use, including zip packing and
 * unpacking, so that callers can work against this interface instead of static System.IO calls.
 */
using System.IO;

namespace Talletix.Services;

public interface IFileSystem
{
    bool FileExists(string path);
    string ReadAllText(string path);
    void WriteAllText(string path, string contents);
    bool DirectoryExists(string path);
    void CreateDirectory(string path);
    /// <summary>
    /// SearchOption is the System.IO enum that chooses between searching only the top directory or
    /// all subdirectories.
    /// </summary>
    string[] GetFiles(string directory, string searchPattern, SearchOption searchOption);
    void FileCopy(string source, string dest, bool overwrite);
    string[] GetDirectories(string directory);
    void DeleteDirectory(string path, bool recursive);
    void MoveDirectory(string source, string dest);
    void CreateZipFromDirectory(string sourceDir, string destinationZipPath);
    void ExtractZipToDirectory(string sourceZipPath, string destinationDir);
}
