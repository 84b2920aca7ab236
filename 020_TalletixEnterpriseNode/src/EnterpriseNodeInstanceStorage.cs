/*
 * Resolves and reserves the on-disk data directory for one Node instance. ResolvePath maps the
 * default root and an optional instance name to a full path. Acquire creates that directory and
 * opens a lock file inside it with no sharing. The open FileStream is the reservation: another
 * open of the same lock file fails while this object lives, and Dispose releases it. Link checks
 * run both before and after directory creation, and the lock file itself is checked too.
 */
using System.Linq;
using System.IO;

namespace Talletix.Enterprise.Node;

/// <summary>
/// Owns the mutable Node app-data partition and holds an exclusive ownership lock on it.
/// </summary>
public sealed class EnterpriseNodeInstanceStorage : IDisposable
{
    /// <summary>
    /// Kept open for the object's lifetime only to hold the exclusive lock; nothing is read or
    /// written through it.
    /// </summary>
    private readonly FileStream _ownership;

    private EnterpriseNodeInstanceStorage(string path, FileStream ownership)
    {
        AppDataPath = path;
        _ownership = ownership;
    }

    /// <summary>Resolved file-system partition for this Node app identity.</summary>
    public string AppDataPath { get; }

    /// <summary>The single source of truth for default and named-instance storage.</summary>
    public static string ResolvePath(string defaultRoot, string? instanceName)
    {
        // Validating first means only lowercase letters, digits and hyphens reach Path.Combine, so
        // a name cannot add separators or ".." segments.
        ValidateInstanceName(instanceName);
        if (!Path.IsPathFullyQualified(defaultRoot))
        {
            throw new ArgumentException("The Enterprise Node storage root must be absolute.");
        }

        var normalizedRoot = Path.GetFullPath(defaultRoot);
        // Example: root "/data/node" with name "alpha" gives
        // "/data/node/instances/instance-alpha"; a null name uses the normalized root itself.
        return instanceName is null
            ? normalizedRoot
            : Path.Combine(normalizedRoot, "instances", "instance-" + instanceName);
    }

    /// <summary>Creates and exclusively reserves the resolved Node storage.</summary>
    public static EnterpriseNodeInstanceStorage Acquire(string defaultRoot, string? instanceName)
    {
        var path = ResolvePath(defaultRoot, instanceName);
        // The first check covers components that already exist; the second runs after
        // CreateDirectory so newly created components are also checked.
        RejectLinks(path);
        Directory.CreateDirectory(path);
        RejectLinks(path);
        var lockPath = Path.Combine(path, ".host-instance.lock");
        // The lock file itself must not be a link either, since the stream below would follow it.
        if (File.Exists(lockPath)
            && (File.GetAttributes(lockPath) & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("Enterprise Node instance ownership must not traverse a link.");
        }
        try
        {
            // FileShare.None makes this open throw IOException while any other handle has the file
            // open. OpenOrCreate accepts an existing lock file, because only the open handle
            // matters, not the contents.
            var ownership = new FileStream(
                lockPath, FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
            return new EnterpriseNodeInstanceStorage(path, ownership);
        }
        catch (IOException exception)
        {
            // Any IOException, including one not caused by a competing owner, is rethrown with
            // this message and kept as the inner exception.
            throw new IOException(
                "The Enterprise Node instance storage is already in use or unavailable. Choose another instance or stop its owner before retrying.",
                exception);
        }
    }

    /// <summary>Rejects instance names that are not 1–48 lowercase letters, digits or internal hyphens.</summary>
    internal static void ValidateInstanceName(string? name)
    {
        // Null means the default instance and passes. "a-1" and "a--b" pass. "-a", "a-", "A", an
        // empty string and any 49-character name fail.
        if (name is not null && (name.Length is < 1 or > 48
            || name[0] == '-' || name[^1] == '-'
            || name.Any(character =>
                (!char.IsAsciiLetterLower(character) && !char.IsAsciiDigit(character)
                    && character != '-'))))
        {
            throw new ArgumentException("--enterprise-instance must be 1–48 lowercase letters, digits or internal hyphens.");
        }
    }

    private static void RejectLinks(string path)
    {
        // Walks from the target up to the root, where Parent becomes null. Directories that do not
        // exist are skipped.
        for (var directory = new DirectoryInfo(path); directory is not null; directory = directory.Parent)
        {
            if (directory.Exists && (directory.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("Enterprise Node instance storage must not traverse links.");
            }
        }
    }

    /// <summary>Releases the advisory ownership lock without deleting durable data.</summary>
    public void Dispose() => _ownership.Dispose();
}
