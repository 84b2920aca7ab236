/*
 * Holds an acceptance flag, a failure code and a list of source IDs, each paired with a table
 * hash.
 */
namespace Talletix.Enterprise.Bundles;

public sealed record DataProductSourceIdentityResolution(
    bool Accepted,
    string FailureCode,
    IReadOnlyList<(string SourceId, string TableHash)> Sources);
