/*
 * Decides whether this node may run an enterprise lease. Lease-only checks run first:
 * capabilities, execution family and expiry, compared against the node's launch options. Next, the
 * materializer prepares the lease's workspace revision, and the extractor catalog is loaded from
 * that revision to project a qualification for the leased extractor. When the lease carries a
 * data-product output binding, the bound pipeline and schema files are read from inside the
 * materialized root and verified against the revision closure. PreflightAsync flattens the outcome
 * into a public result, while PreflightForExecutionAsync hands the revision, descriptor, family
 * and pipeline plan to execution.
 */
using Talletix.Enterprise.Bundles;
using Talletix.Data;
using Talletix.Node;
using Talletix.Services;
using Talletix.Semantics.Catalog;
using Talletix.Semantics.Execution;
using Talletix.Semantics.Extractors;
using Talletix.Semantics.Pipelines;

namespace Talletix.Enterprise.Node
{
    /// <summary>Confirms that the exact materialized workspace revision contains the lease's extractor, target scopes, and enabled execution family.</summary>
    public sealed class NodeEnterpriseLeaseExecutionPreflightService
    {
        /// <summary>
        /// Supplies the node's advertised capability set and the per-family enable switches for
        /// "api" and "browser" leases.
        /// </summary>
        private readonly EnterpriseNodeLaunchOptions _launchOptions;
        private readonly NodeEnterpriseExactClosureMaterializationService _materializer;
        private readonly NodeActivityLogService _activity;
        public NodeEnterpriseLeaseExecutionPreflightService(EnterpriseNodeLaunchOptions launchOptions, NodeEnterpriseExactClosureMaterializationService materializer, NodeActivityLogService activity) { _launchOptions = launchOptions; _materializer = materializer; _activity = activity; }
        /// <summary>
        /// Passes requireExecutionEnabled as false, so a supported family that this node has
        /// switched off still passes here. On acceptance the revision key is built from the root
        /// envelope's tenant, workspace and revision ids, and the result also reports the catalog
        /// issue count and whether materialization was an idempotent replay.
        /// </summary>
        public async Task<NodeEnterpriseLeaseExecutionPreflightResult> PreflightAsync(EnterpriseLeaseGrant lease, CancellationToken cancellationToken = default)
        {
            NodeEnterpriseLeaseExecutionPreflightOpenResult opened = await PreflightForExecutionAsync(lease, cancellationToken, false).ConfigureAwait(false);
            if (!opened.Accepted || opened.Preflight is null) return RejectedResult(opened.FailureCode ?? "execution-preflight-failed");
            NodeEnterpriseLeaseExecutionPreflight preflight = opened.Preflight;
            NodeEnterpriseMaterializedWorkspaceRevision revision = preflight.MaterializedRevision;
            return new NodeEnterpriseLeaseExecutionPreflightResult(true, null, new WorkspaceRevisionKey(revision.RootEnvelope.Root.TenantId, revision.RootEnvelope.Root.WorkspaceId, revision.RootEnvelope.Root.RevisionId), revision.Closure.RevisionRootSha256, preflight.Descriptor.Id, preflight.ExecutionFamily, preflight.Descriptor.ImplementationKind, preflight.Descriptor.Language, preflight.DiagnosticCount, revision.IdempotentReplay);
        }
        /// <summary>
        /// Returns the first failing code. Capability, family and expiry checks need only the
        /// lease, so a malformed or expired lease is rejected before any workspace revision is
        /// prepared.
        /// </summary>
        internal async Task<NodeEnterpriseLeaseExecutionPreflightOpenResult> PreflightForExecutionAsync(EnterpriseLeaseGrant lease, CancellationToken cancellationToken = default, bool requireExecutionEnabled = true)
        {
            string? capabilityFailure = ValidateCapabilities(lease);
            if (capabilityFailure is not null) return Reject(capabilityFailure);
            // A family must be known to EnterpriseExecutionFamilies in every case; the node's
            // enable switch is consulted only when requireExecutionEnabled is true.
            if (!EnterpriseExecutionFamilies.IsSupported(lease.ExecutionFamily) || (requireExecutionEnabled && !ExecutionFamilyEnabled(lease.ExecutionFamily))) return Reject("execution-family-not-enabled");
            // The comparison is inclusive, so a lease whose expiry equals the current UTC time is
            // already rejected.
            if (lease.ExpiresAt <= DateTimeOffset.UtcNow) return Reject("lease-expired");
            NodeEnterpriseExactClosureMaterializationResult materialized = await _materializer.PrepareLeaseAsync(lease, cancellationToken).ConfigureAwait(false);
            if (!materialized.Accepted || materialized.Workspace is null) return Reject(materialized.FailureCode ?? "materialization-failed");
            NodeEnterpriseMaterializedWorkspaceRevision revision = materialized.Workspace;
            DateTimeOffset? rootNotAfter = revision.RootEnvelope.Root.NotAfter;
            // The revision must stay valid for the whole lease, and a null NotAfter sets no limit.
            // For example, NotAfter 10:00 against a lease expiring at 10:30 is rejected, while
            // equal times pass.
            if (rootNotAfter.HasValue && rootNotAfter.Value < lease.ExpiresAt)
                return Reject("workspace-revision-expires-before-lease");
            // The catalog is read from the materialized root through a physical file system.
            Workspace workspace = new(revision.RootPath, new PhysicalFileSystem());
            ExtractorDescriptorLoadResult descriptors = new ExtractorDescriptorManifestRepository().Load(workspace);
            if (!descriptors.Exists) return Reject("extractor-catalog-missing");
            if (descriptors.HasErrors) return Reject("extractor-catalog-invalid");
            // Matching is ordinal and exact. No match yields null, but two catalog entries with
            // the lease's id make SingleOrDefault throw.
            ExtractorDescriptorRecord? descriptor = descriptors.Extractors.SingleOrDefault(item => string.Equals(item.Id, lease.ExtractorId, StringComparison.Ordinal));
            // An empty family stands in when the descriptor is missing; the facts passed below are
            // null in that case anyway.
            string family = descriptor is null ? string.Empty : Talletix.Data.ExtractorExecutionFamilyResolver.Resolve(descriptor);
            // The projector compares lease-side values with facts from the descriptor. The
            // implementation counts only when its path is both safe and existing. Target domains
            // that fail normalization are dropped, and the rest are normalized, deduplicated
            // case-insensitively (the first spelling wins) and sorted ordinally. For instance,
            // "A.com" and "a.com" collapse to one entry.
            ExtractorRevisionWorkQualification qualification = ExtractorRevisionWorkQualificationProjector.Project(new ExtractorRevisionWorkQualificationInput(
                lease.ExtractorId,
                lease.ExecutionFamily,
                lease.TargetDomain,
                lease.RequiredCapabilities,
                lease.OutputBinding is not null,
                descriptor is null ? null : new ExtractorRevisionExecutionFacts(
                    descriptor.Id,
                    descriptor.Enabled,
                    descriptor.Certifiable,
                    descriptor.ImplementationPathIsSafe && descriptor.ImplementationPathExists,
                    family,
                    (IReadOnlyList<string>)descriptor.TargetDomains
                        .Where(domain => CampaignTargetDomain.TryNormalize(domain, out _))
                        .Select(CampaignTargetDomain.NormalizeOrEmpty)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(domain => domain, StringComparer.Ordinal)
                        .ToArray(),
                    descriptor.LinkedCertificationRefs.Count > 0)));
            // The projector's own failure code takes precedence over the generic fallback.
            if (!qualification.Accepted) return Reject(qualification.FailureCode ?? "extractor-revision-invalid");
            // The descriptor is checked again even after an accepted projection, because the
            // returned preflight needs a non-null descriptor.
            if (descriptor is null) return Reject("extractor-not-found");

            DataProductPipelinePlan? dataProductPipelinePlan = null;
            // Without an output binding the pipeline plan stays null and no artifact files are
            // read.
            if (lease.OutputBinding is not null)
            {
                Talletix.Enterprise.Bundles.DataProductArtifactBindingVerification binding = await VerifyDataProductBindingAsync(revision, lease, cancellationToken).ConfigureAwait(false);
                // Acceptance alone is not enough; a plan must also be present for execution to
                // use.
                if (!binding.Accepted || binding.PipelinePlan is null)
                    return Reject(binding.FailureCode ?? "data-product-binding-invalid");
                dataProductPipelinePlan = binding.PipelinePlan;
            }
            _activity.Info("Enterprise exact workspace-revision closure passed constrained extractor execution preflight.", "Enterprise");
            // The catalog's issue count becomes the preflight's diagnostic count.
            return new(true, null, new(revision, descriptor, family, descriptors.Issues.Count, dataProductPipelinePlan));
        }
        /// <summary>
        /// Only IO, access and argument errors become a "data-product-artifact-mismatch" rejection
        /// carrying the exception message, including the path-escape error from ResolveBoundFile.
        /// Any other exception propagates to the caller.
        /// </summary>
        private static async Task<Talletix.Enterprise.Bundles.DataProductArtifactBindingVerification> VerifyDataProductBindingAsync(NodeEnterpriseMaterializedWorkspaceRevision revision, Talletix.Semantics.Execution.EnterpriseLeaseGrant lease, CancellationToken cancellationToken)
        {
            // The null-forgiving operator relies on the single caller invoking this only when
            // OutputBinding is set.
            Talletix.Semantics.Execution.EnterpriseDataProductOutputBinding binding = lease.OutputBinding!;
            // Any validation problem rejects before a file is touched.
            if (binding.Validate().Count > 0)
                return Talletix.Enterprise.Bundles.DataProductArtifactBindingVerification.Reject("data-product-artifact-mismatch", "The lease data-product output binding is invalid.");
            try
            {
                string pipelinePath = ResolveBoundFile(revision.RootPath, binding.PipelineArtifact.Path);
                string schemaPath = ResolveBoundFile(revision.RootPath, binding.RecordSchemaArtifact.Path);
                byte[] planBytes = await File.ReadAllBytesAsync(pipelinePath, cancellationToken).ConfigureAwait(false);
                byte[] schemaBytes = await File.ReadAllBytesAsync(schemaPath, cancellationToken).ConfigureAwait(false);
                return Talletix.Enterprise.Bundles.DataProductArtifactBindingVerifier.VerifyExactClosure(
                    revision.Closure,
                    new Talletix.Enterprise.Bundles.EnterpriseArtifactBinding(lease.ExtractorId, binding.RecordSchemaRevisionId, binding.PipelineArtifact, binding.RecordSchemaArtifact),
                    planBytes,
                    schemaBytes);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
            {
                return Talletix.Enterprise.Bundles.DataProductArtifactBindingVerification.Reject("data-product-artifact-mismatch", "The materialized data-product artifacts could not be verified: " + exception.Message);
            }
        }
        /// <summary>
        /// Resolves a forward-slash relative path under the root and throws if the result lands
        /// outside it. Comparing against the root plus a separator stops sibling matches: for root
        /// /w/rev, the path /w/rev2/x fails. It also means a path that resolves to the root itself
        /// fails. Case is ignored only on Windows.
        /// </summary>
        private static string ResolveBoundFile(string rootPath, string relativePath)
        {
            string root = Path.GetFullPath(rootPath);
            string combined = Path.GetFullPath(Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)));
            string rootWithSeparator = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
            if (!combined.StartsWith(rootWithSeparator, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                throw new ArgumentException("The signed data-product artifact path escapes the materialized revision.");
            return combined;
        }
        /// <summary>
        /// Returns null when every rule holds, otherwise the first failing code. All capability
        /// names are compared ordinally.
        /// </summary>
        private string? ValidateCapabilities(EnterpriseLeaseGrant lease)
        {
            // The null-conditional access turns a null lease into "lease-invalid" instead of an
            // exception.
            if (lease?.RequiredCapabilities is null) return "lease-invalid";
            // The target domain must already be in normalized form; a value that normalizes to
            // something different is rejected.
            if (!CampaignTargetDomain.TryNormalize(lease.TargetDomain, out string? normalizedDomain) || !string.Equals(lease.TargetDomain, normalizedDomain, StringComparison.Ordinal))
                return "target-domain-invalid";
            if (lease.Input is { } input && EnterpriseWorkInput.Validate(input).Count > 0)
                return "caller-input-invalid";
            HashSet<string> requiredCapabilities = lease.RequiredCapabilities.ToHashSet(StringComparer.Ordinal);
            // The required set must resolve to a certification mode; the mode itself is discarded
            // here.
            if (!EnterpriseExtractorCertificationCapabilities.TryResolveMode(requiredCapabilities, out _))
                return "work-capability-contract-missing";
            // Browser leases must additionally require both browser capabilities.
            if (string.Equals(lease.ExecutionFamily, "browser", StringComparison.Ordinal)
                && (!requiredCapabilities.Contains("headed-browser-v1")
                    || !requiredCapabilities.Contains("browser-domain-policy-v1")))
                return "work-capability-contract-missing";
            // The check works in both directions: supplied input without "caller-input-v1", or
            // that capability without input, both fail.
            if (lease.Input.HasValue != requiredCapabilities.Contains("caller-input-v1"))
                return "caller-input-capability-mismatch";
            HashSet<string> nodeCapabilities = _launchOptions.EnterpriseCapabilities.ToHashSet(StringComparer.Ordinal);
            // Every capability the lease requires must be advertised by the node; extra node
            // capabilities are allowed.
            return requiredCapabilities.IsSubsetOf(nodeCapabilities) ? null : "node-capability-mismatch";
        }
        /// <summary>
        /// Only "api" and "browser" have switches; any other family counts as disabled.
        /// </summary>
        private bool ExecutionFamilyEnabled(string executionFamily) => string.Equals(executionFamily, "api", StringComparison.Ordinal) ? _launchOptions.EnterpriseApiLeaseExecutionEnabled : string.Equals(executionFamily, "browser", StringComparison.Ordinal) && _launchOptions.EnterpriseBrowserLeaseExecutionEnabled;
        /// <summary>
        /// Every rejection on the execution path is logged as a warning carrying its code.
        /// </summary>
        private NodeEnterpriseLeaseExecutionPreflightOpenResult Reject(string code) { _activity.Warn($"Enterprise lease execution preflight rejected ({code}).", "Enterprise"); return new(false, code, null); }
        /// <summary>
        /// A rejected public result carries only the code, with zero diagnostics and no replay
        /// flag.
        /// </summary>
        private static NodeEnterpriseLeaseExecutionPreflightResult RejectedResult(string code) => new(false, code, null, null, null, null, null, null, 0, false);
    }

    /// <summary>
    /// Pairs an accepted flag with either a failure code or a session; the factory's rejections
    /// never carry a session.
    /// </summary>
    public sealed record NodeEnterpriseLeaseExecutionSessionOpenResult(bool Accepted, string? FailureCode, INodeEnterpriseLeaseExecutionSession? Session);
}
