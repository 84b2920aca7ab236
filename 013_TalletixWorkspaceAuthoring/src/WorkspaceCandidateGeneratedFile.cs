/*
 * Pairs a reviewed file entry with the bytes generated for it.
 */
namespace Talletix.Workspace.Authoring;

public sealed record WorkspaceCandidateGeneratedFile(WorkspaceCandidateReviewedFile Entry, byte[] Content);
