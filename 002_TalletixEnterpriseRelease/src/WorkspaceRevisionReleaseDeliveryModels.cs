namespace Talletix.Enterprise.Release;

/// <summary>A compact, schema-versioned review summary for a revision release.</summary>
public sealed record WorkspaceRevisionReleaseReviewSummary(
	string Schema,
	string SelectedPackingStrategy,
	long LogicalFileCount,
	long ExpandedBytes,
	long DependencyCount,
	long GeneratedFileCount,
	long UnresolvedDependencyCount,
	long CatalogArtifactCount,
	long CatalogStoredBytes,
	long ContentPackCount,
	long ContentPackStoredBytes,
	long StandaloneBlobCount,
	long StandaloneBlobStoredBytes,
	int ModeledClosureCount,
	int LargestModeledClosureFiles,
	long LargestModeledClosureBytes,
	long PathSortedModeledFetchedBytes,
	long SemanticLocalModeledFetchedBytes,
	decimal PathSortedMaximumAmplificationRatio,
	decimal SemanticLocalMaximumAmplificationRatio,
	int PolicyFailureCount,
	int SafetyFailureCount);

/// <summary>The externally provided local publication result.</summary>
public sealed record WorkspaceRevisionReleaseBuildResult(string PublishedDirectory, string RootSha256, WorkspaceRevisionReleaseReviewSummary Summary);
