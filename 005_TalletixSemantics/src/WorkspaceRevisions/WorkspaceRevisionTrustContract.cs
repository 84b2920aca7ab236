/*
 * Schema identifier and bounds on trusted key count and public key text size for revision trust.
 */
namespace Talletix.Semantics.WorkspaceRevisions;

public static class WorkspaceRevisionTrustContract
{
    public const string SchemaDiscriminator = "talletix.enterprise.workspace-revision-trust.mvp";
    public const int MaximumKeys = 32;
    public const int MaximumPublicKeyTextUtf8Bytes = 1_024;
}
