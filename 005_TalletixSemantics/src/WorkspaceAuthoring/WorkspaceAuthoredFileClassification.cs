namespace Talletix.Semantics.WorkspaceAuthoring;

/// <summary>How an included file of one deployable kind must be read.</summary>
public sealed record WorkspaceAuthoredFileClassification(string DeployableKind, bool RequiresUtf8Text);
