/*
 * Backup scope; the default value of the enum is FullWorkspace.
 */
namespace Talletix.Services;

public enum WorkspaceBackupScope
{
    FullWorkspace,
    ManagedFiles,
}
