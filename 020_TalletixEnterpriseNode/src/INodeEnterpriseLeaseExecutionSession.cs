namespace Talletix.Enterprise.Node;

using System;
using Talletix.Services;

/// <summary>
/// Represents an open Node-owned API lease execution session bound to one already-authored execution workspace root.
/// </summary>
public interface INodeEnterpriseLeaseExecutionSession : IAsyncDisposable
{
    /// <summary>
    /// Gets the runtime-owned discovery certification service for this lease workspace.
    /// </summary>
    IExtractorCertificationService Certification { get; }
}
