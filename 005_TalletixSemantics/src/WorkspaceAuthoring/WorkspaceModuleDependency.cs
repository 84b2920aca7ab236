namespace Talletix.Semantics.WorkspaceAuthoring;

/// <summary>A module reference resolved to the workspace path it names; Specifier is the text as written.</summary>
public sealed record WorkspaceModuleDependency(string Path, string Specifier);
