namespace Talletix.Enterprise.Node;

using System;
using Talletix.Services;

/// <summary>
/// Represents an open Node-owned API lease runtime bound to one selected workspace root.
/// </summary>
public interface INodeEnterpriseApiLeaseRuntime : IAsyncDisposable
{
    /// <summary>
    /// Gets the runtime-authored discovery certification surface.
    /// </summary>
    IExtractorCertificationService Certification { get; }
}
