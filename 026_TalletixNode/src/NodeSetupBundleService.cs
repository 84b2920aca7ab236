/*
 * Imports a JSON setup bundle into the node's saved settings in two steps. PreviewImport parses
 * and checks the bundle and layers each supplied field onto a save request copied from the current
 * settings. It records per-field changes, warnings and errors, so nothing is written yet. Apply
 * saves that request only when the preview has no errors, then builds a summary and a restart
 * reason. ExportControlNodeRecordJson works in the other direction: it describes this node from
 * its saved settings and live status. All JSON is read and written through the one shared options
 * instance.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talletix.Node;

public sealed partial class NodeSetupBundleService
{
    public const int SchemaVersion = 1;
    public const string Kind = "talletix-node-setup";

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching on read. Nulls are
    /// left out on write, and comments and trailing commas are accepted on read. The same options
    /// parse bundles, re-serialize them for the preview and write the export.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    private readonly NodeSettingsService _settings;
    private readonly NodeStatusService _status;

    public NodeSetupBundleService(NodeSettingsService settings, NodeStatusService status)
    {
        _settings = settings;
        _status = status;
    }

    /// <summary>
    /// Empty, unparsable or null JSON returns at once with that single error. A wrong schemaVersion
    /// or kind is only recorded, and processing continues so the preview still lists the field
    /// changes. The preview succeeds only when no error was added anywhere.
    /// </summary>
    public NodeSetupBundlePreview PreviewImport(string json)
    {
        var current = _settings.Load();
        // The request starts as a copy of the current settings, so any field the bundle omits
        // keeps its saved value.
        var request = NodeSettingsService.CreateSaveRequest(current);
        var changes = new List<NodeSetupBundlePreviewChange>();
        var warnings = new List<string>();
        var errors = new List<string>();

        if (string.IsNullOrWhiteSpace(json))
        {
            errors.Add("Setup bundle JSON is required.");
            return CreatePreview(errors, warnings, changes, request, null);
        }

        NodeSetupBundleDto? bundle;
        try
        {
            bundle = JsonSerializer.Deserialize<NodeSetupBundleDto>(json, JsonOptions);
        }
        catch (JsonException ex)
        {
            errors.Add("Setup bundle JSON is invalid: " + ex.Message);
            return CreatePreview(errors, warnings, changes, request, null);
        }

        if (bundle is null)
        {
            errors.Add("Setup bundle JSON is empty.");
            return CreatePreview(errors, warnings, changes, request, null);
        }

        // A missing schemaVersion counts as 0 and therefore fails this check.
        if ((bundle.SchemaVersion ?? 0) != SchemaVersion)
        {
            errors.Add("Setup bundle schemaVersion must be " + SchemaVersion.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".");
        }

        if (!string.Equals(bundle.Kind, Kind, StringComparison.Ordinal))
        {
            errors.Add("Setup bundle kind must be 'talletix-node-setup'.");
        }

        // Each lambda reassigns the captured request with one field replaced, so applied fields
        // accumulate in order. Observer URL passes false because it has no launch override to
        // respect.
        ApplyOptionalString("Observer URL", current.ObserverUrl, bundle.ObserverUrl, false, changes, value => request = request with { ObserverUrl = value.Trim() });

        if (bundle.Node is not null)
        {
            ApplyOptionalString("Node name", current.NodeName, bundle.Node.Name, current.LaunchOverrides.NodeName, changes, value => request = request with { NodeName = value.Trim() });
            ApplyOptionalString("Node role", current.NodeRole, bundle.Node.Role, current.LaunchOverrides.NodeRole, changes, value => request = request with { NodeRole = value.Trim() });
        }

        if (bundle.RemoteOps is not null)
        {
            // A null Enabled means the bundle left this setting alone, so nothing is compared or
            // recorded.
            if (bundle.RemoteOps.Enabled.HasValue)
            {
                ApplyValue("Remote Ops enabled", current.RemoteOpsEnabled, bundle.RemoteOps.Enabled.Value, current.LaunchOverrides.RemoteOpsEnabled, changes, value => request = request with { RemoteOpsEnabled = value });
            }

            ApplyOptionalString("Remote Ops bind address", current.RemoteOpsBindAddress, bundle.RemoteOps.BindAddress, current.LaunchOverrides.RemoteOpsBindAddress, changes, value => request = request with { RemoteOpsBindAddress = value.Trim() });

            if (bundle.RemoteOps.Port.HasValue)
            {
                ApplyValue("Remote Ops port", current.RemoteOpsPort, bundle.RemoteOps.Port.Value, current.LaunchOverrides.RemoteOpsPort, changes, value => request = request with { RemoteOpsPort = value });
            }

            ApplyOptionalString("Remote Ops policy mode", current.RemoteOpsPolicyMode, bundle.RemoteOps.PolicyMode, false, changes, value => request = request with { RemoteOpsPolicyMode = value.Trim() });
        }

        if (bundle.Workspace is not null)
        {
            if (bundle.Workspace.AutoOpen.HasValue)
            {
                // Auto-open is treated as launch-controlled whenever the workspace path override
                // is set, the same flag used for the path below.
                ApplyValue("Startup workspace auto-open", current.StartupWorkspaceEnabled, bundle.Workspace.AutoOpen.Value, current.LaunchOverrides.WorkspacePath, changes, value => request = request with { StartupWorkspaceEnabled = value });
            }

            ApplyOptionalString("Startup workspace path", current.StartupWorkspacePath, bundle.Workspace.Path, current.LaunchOverrides.WorkspacePath, changes, value => request = request with { StartupWorkspacePath = value.Trim() });
        }

        // This runs on the merged request, so an invalid mode is reported whether it came from the
        // bundle or was already saved. The comparison is case-sensitive, so "ReadOnly" fails.
        if (!IsValidPolicyMode(request.RemoteOpsPolicyMode))
        {
            errors.Add("Remote Ops policy mode must be readOnly, standard, or full.");
        }

        errors.AddRange(_settings.Validate(request));
        // Port checks come last because they need the final merged endpoint values.
        AddPortDiagnostics(current, request, warnings, errors);
        return CreatePreview(errors, warnings, changes, request, bundle);
    }

    public NodeSetupBundleApplyResult Apply(NodeSetupBundlePreview preview)
    {
        if (!preview.Success)
        {
            // A failed preview is never saved; its joined errors become the summary.
            return new NodeSetupBundleApplyResult(false, preview.Errors, preview.Warnings, false, string.Join(Environment.NewLine, preview.Errors), null);
        }

        var result = _settings.Save(preview.SaveRequest);
        // A restart reason is built only when the save reports that a restart is needed.
        var restartReason = result.RestartRequired ? CreateRestartReason(preview) : null;
        return new NodeSetupBundleApplyResult(result.Success, result.Errors, preview.Warnings, result.RestartRequired, CreateApplySummary(result, preview, restartReason), restartReason);
    }

    public string ExportControlNodeRecordJson()
    {
        var current = _settings.Load();
        var status = _status.GetSnapshot();
        // Prefers the URL the running host actually uses, and falls back to the URL derived from
        // settings.
        var baseUrl = status.RemoteOpsRunning ? status.RemoteOpsUrl : current.RemoteOpsUrl;
        // Blank role and workflow become null so the serializer omits them. The workspace name
        // prefers the live value, then the last folder of the startup path.
        var dto = new ControlNodeRecordDto
        {
            Id = Slugify(current.NodeName, current.NodeId),
            Name = current.NodeName,
            BaseUrl = baseUrl,
            Role = string.IsNullOrWhiteSpace(current.NodeRole) ? null : current.NodeRole,
            ExpectedWorkspace = status.WorkspaceName ?? WorkspaceNameFromPath(current.StartupWorkspacePath),
            ExpectedWorkflow = string.IsNullOrWhiteSpace(status.ActiveWorkflowName) ? null : status.ActiveWorkflowName,
            Enabled = true,
            ControlEnabled = true
        };

        return JsonSerializer.Serialize(dto, JsonOptions);
    }

    private NodeSetupBundlePreview CreatePreview(IReadOnlyList<string> errors, IReadOnlyList<string> warnings, IReadOnlyList<NodeSetupBundlePreviewChange> changes, NodeSettingsSaveRequest request, NodeSetupBundleDto? bundle)
    {
        // The bundle is re-serialized from the DTO, so the preview shows a normalized form:
        // unknown properties dropped, nulls omitted, indented. Duplicate warnings are removed by
        // ordinal comparison.
        var bundleJson = bundle is null ? string.Empty : JsonSerializer.Serialize(bundle, JsonOptions);
        return new NodeSetupBundlePreview(errors.Count == 0, errors.ToArray(), warnings.Distinct(StringComparer.Ordinal).ToArray(), changes.ToArray(), bundleJson, request);
    }

    private void AddPortDiagnostics(NodeSettingsSnapshot current, NodeSettingsSaveRequest request, List<string> warnings, List<string> errors)
    {
        // The bind address is compared case-insensitively, so changing only its letter case does
        // not count as an endpoint change.
        var endpointChanged = current.RemoteOpsEnabled != request.RemoteOpsEnabled
                              || !string.Equals(current.RemoteOpsBindAddress, request.RemoteOpsBindAddress, StringComparison.OrdinalIgnoreCase)
                              || current.RemoteOpsPort != request.RemoteOpsPort;

        if (!endpointChanged || !request.RemoteOpsEnabled)
        {
            return;
        }

        // If the host is already listening at exactly the target URL, the port is in use by this
        // node itself, so only a warning is given.
        var status = _status.GetSnapshot();
        // If building the URL fails, the value is null and the already-listening shortcut is
        // skipped, falling through to the port check.
        var targetUrl = TryBuildRemoteOpsUrl(request.RemoteOpsBindAddress, request.RemoteOpsPort);
        if (targetUrl is not null && status.RemoteOpsRunning && string.Equals(status.RemoteOpsUrl, targetUrl, StringComparison.OrdinalIgnoreCase))
        {
            warnings.Add("This node is already listening at " + targetUrl + ".");
            return;
        }

        var portCheck = _settings.CheckRemoteOpsPort(request.RemoteOpsBindAddress, request.RemoteOpsPort);
        // An available port still adds its message as a warning, so the preview reports what was
        // checked.
        if (portCheck.Available)
        {
            warnings.Add(portCheck.Message);
            return;
        }

        if (request.RemoteOpsEnabled)
        {
            errors.Add(portCheck.Message);
        }
        else
        {
            warnings.Add(portCheck.Message);
        }
    }

    /// <summary>
    /// A null import means the property was absent, and no change row is produced. An empty string
    /// is not null, so it is trimmed and applied like any other value.
    /// </summary>
    private static void ApplyOptionalString(string field, string current, string? imported, bool controlled, List<NodeSetupBundlePreviewChange> changes, Action<string> apply)
    {
        if (imported is null)
        {
            return;
        }

        var normalized = imported.Trim();
        ApplyValue(field, current, normalized, controlled, changes, apply);
    }

    /// <summary>
    /// Controlled fields always get a skipped row with WillApply false, even when the values match,
    /// and apply is never called for them. Uncontrolled fields get a row only when the value
    /// differs, but apply runs regardless. For example, a current port of 5000 and an imported 5000
    /// add no row but reassign the same value.
    /// </summary>
    private static void ApplyValue<T>(string field, T current, T imported, bool controlled, List<NodeSetupBundlePreviewChange> changes, Action<T> apply)
    {
        var changed = !EqualityComparer<T>.Default.Equals(current, imported);
        var currentText = FormatValue(current);
        var importedText = FormatValue(imported);
        if (controlled)
        {
            changes.Add(new NodeSetupBundlePreviewChange(field, currentText, importedText, false, "Skipped because this value is controlled by launch arguments."));
            return;
        }

        if (changed)
        {
            changes.Add(new NodeSetupBundlePreviewChange(field, currentText, importedText, true));
        }

        apply(imported);
    }

    private static bool IsValidPolicyMode(string mode)
    {
        return string.Equals(mode, "readOnly", StringComparison.Ordinal)
               || string.Equals(mode, "standard", StringComparison.Ordinal)
               || string.Equals(mode, "full", StringComparison.Ordinal);
    }

    private static string CreateApplySummary(NodeSettingsSaveResult result, NodeSetupBundlePreview preview, string? restartReason)
    {
        if (!result.Success)
        {
            return string.Join(Environment.NewLine, result.Errors);
        }

        // Only rows that will apply are counted, and duplicate field names are collapsed.
        var appliedFields = preview.Changes
            .Where(change => change.WillApply)
            .Select(change => change.Field)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // For example, applied "Node name" and "Remote Ops port" give "Applied 2 setting
        // change(s): Node name, Remote Ops port."
        var summary = appliedFields.Length switch
        {
            0 => "No setting changes were needed.",
            _ => "Applied " + appliedFields.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + " setting change(s): " + string.Join(", ", appliedFields) + "."
        };

        if (result.RestartRequired)
        {
            return summary + " Restart Talletix Node before relying on the new setup. " + restartReason;
        }

        return summary + " No restart is required.";
    }

    /// <summary>
    /// The reason is chosen from the field-name prefixes of the applied rows. Remote Ops wins over
    /// Startup when both are present, and the generic text covers any other field.
    /// </summary>
    private static string CreateRestartReason(NodeSetupBundlePreview preview)
    {
        var appliedFields = preview.Changes.Where(change => change.WillApply).Select(change => change.Field).ToArray();
        if (appliedFields.Any(field => field.StartsWith("Remote Ops", StringComparison.Ordinal)))
        {
            return "Remote Ops endpoint changes take effect when the Hosted API starts again.";
        }

        if (appliedFields.Any(field => field.StartsWith("Startup", StringComparison.Ordinal)))
        {
            return "Startup settings take effect on the next Node launch.";
        }

        return "One or more saved settings only take effect after restart.";
    }

    /// <summary>
    /// Any exception from the URL builder is turned into null, so the diagnostics never throw from
    /// here.
    /// </summary>
    private static string? TryBuildRemoteOpsUrl(string bindAddress, int port)
    {
        try
        {
            return NodeSettingsService.BuildRemoteOpsUrl(bindAddress, port);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// DirectoryInfo.Name gives the last path segment, for example "alpha" from a path ending in
    /// "work/alpha". Paths that make the constructor throw yield null.
    /// </summary>
    private static string? WorkspaceNameFromPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        try
        {
            return new DirectoryInfo(path).Name;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// For example, "  Lab Node #2 " is trimmed and lowercased, giving "lab-node--2" after mapping
    /// non-alphanumerics to '-'. Splitting on '-' and dropping empty parts then gives "lab-node-2".
    /// Input made only of punctuation ends empty, and the unmodified fallback is returned.
    /// </summary>
    private static string Slugify(string name, string fallback)
    {
        var source = (string.IsNullOrWhiteSpace(name) ? fallback : name).Trim();
        var chars = source.ToLowerInvariant().Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray();
        var text = string.Join("-", new string(chars).Split('-', StringSplitOptions.RemoveEmptyEntries));
        return string.IsNullOrWhiteSpace(text) ? fallback : text;
    }

    /// <summary>
    /// Every property is nullable so a property the JSON omits can be told apart from one it
    /// supplies. Under the web naming policy the top-level keys are schemaVersion, kind,
    /// observerUrl, remoteOps, node and workspace.
    /// </summary>
    private sealed class NodeSetupBundleDto
    {
        public int? SchemaVersion { get; set; }
        public string? Kind { get; set; }
        public string? ObserverUrl { get; set; }
        public NodeSetupBundleRemoteOpsDto? RemoteOps { get; set; }
        public NodeSetupBundleIdentityDto? Node { get; set; }
        public NodeSetupBundleWorkspaceDto? Workspace { get; set; }
    }

    private sealed class NodeSetupBundleRemoteOpsDto
    {
        public bool? Enabled { get; set; }
        public string? BindAddress { get; set; }
        public int? Port { get; set; }
        public string? PolicyMode { get; set; }
    }

    private sealed class NodeSetupBundleIdentityDto
    {
        public string? Name { get; set; }
        public string? Role { get; set; }
    }

    private sealed class NodeSetupBundleWorkspaceDto
    {
        public bool? AutoOpen { get; set; }
        public string? Path { get; set; }
    }

    /// <summary>
    /// Id, Name and BaseUrl default to empty rather than null, so they are always written even when
    /// the ignore-null rule drops the optional fields.
    /// </summary>
    private sealed class ControlNodeRecordDto
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string BaseUrl { get; set; } = string.Empty;
        public string? Role { get; set; }
        public string? ExpectedWorkspace { get; set; }
        public string? ExpectedWorkflow { get; set; }
        public bool Enabled { get; set; }
        public bool ControlEnabled { get; set; }
    }
}
