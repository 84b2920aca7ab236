/*
 * Turns remote operation calls, each carrying a JSON parameters object, into extractor
 * certification plan, start, status, cancel and evidence-export calls. Each public method first
 * rejects parameter names outside its own allowed list, then reads typed values and hands a
 * request to the certification service, turning the service's InvalidOperationException or
 * KeyNotFoundException into invalid-params errors where it catches them. Start and ExportEvidence
 * refuse to act unless confirm=true. ExportEvidence reads the workspace's certification health
 * records, builds one candidate file per run or result record, sorts and pages them, then writes
 * each as indented JSON under the evidence folder within file-count and byte budgets, pinning each
 * written operation document.
 */
using System.Linq;
using System.Text;
using System.Text.Json;
using Talletix.Data;
using Talletix.Services;

namespace Talletix.RemoteOps;

public sealed class RemoteOpsExtractorCertificationHandler
{
    /// <summary>
    /// Paging limits shared by Plan and GetStatus; the take reader is given 100 as default and 250
    /// as ceiling.
    /// </summary>
    private const int DefaultStatusTake = 100;
    private const int MaxStatusTake = 250;
    /// <summary>
    /// Export page size; MaxExportTake also caps maxFiles and is passed to the health reader as one
    /// of its limits.
    /// </summary>
    private const int DefaultExportTake = 100;
    private const int MaxExportTake = 1000;
    /// <summary>
    /// Byte budget for one export call: 5,242,880 bytes by default, at most 10,485,760, and no
    /// lower than the 1024 floor applied where maxBytes is read.
    /// </summary>
    private const int DefaultExportMaxBytes = 5 * 1024 * 1024;
    private const int MaxExportBytes = 10 * 1024 * 1024;
    private const int DefaultExportMaxSamples = 5;
    private const int MaxExportMaxSamples = 25;
    private const int DefaultExportMaxSampleBytes = 2048;
    private const int MaxExportMaxSampleBytes = 16384;
    private const int DefaultExportMaxDetailBytes = 8192;
    private const int MaxExportMaxDetailBytes = 65536;
    /// <summary>
    /// Workspace-relative folder that every exported path starts with; CombineRelative joins it
    /// with forward slashes.
    /// </summary>
    private const string EvidenceRoot = "evidence/crawler-certification";
    /// <summary>
    /// Web defaults give camelCase property names, and dropping nulls means sections switched off
    /// (inputSummary, itemSamples, failure, operationDetail) are absent from the file rather than
    /// written as null.
    /// </summary>
    private static readonly JsonSerializerOptions ExportJsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true
    };
    /// <summary>
    /// Names shared by plan and start requests; a parameter outside the method's list is rejected
    /// before any value is read.
    /// </summary>
    private static readonly string[] RunParameterNames =
    {
        "id",
        "extractorId",
        "ids",
        "extractorIds",
        "maxExtractors",
        "timeoutMs",
        "maxItems",
        "maxSamples",
        "maxSampleBytes",
        "maxEvidenceBytes",
        "maxDiagnostics",
        "maxApiConcurrency",
        "maxBrowserConcurrency",
        "mode",
        "maxPages",
        "maxSections",
        "requireTraversalComplete"
    };
    /// <summary>
    /// Plan adds paging and input payloads; skip and take page the plan here rather than in the
    /// service.
    /// </summary>
    private static readonly string[] PlanParameterNames = RunParameterNames.Concat(new[] { "skip", "take", "input", "inputs" }).ToArray();
    /// <summary>
    /// Start adds confirm and planHash but takes no paging parameters.
    /// </summary>
    private static readonly string[] StartParameterNames = RunParameterNames.Concat(new[] { "confirm", "input", "inputs", "planHash" }).ToArray();
    /// <summary>
    /// Filter, paging, budget and section switches accepted by ExportEvidence; confirm must also be
    /// present and true.
    /// </summary>
    private static readonly string[] EvidenceExportParameterNames =
    {
        "id",
        "extractorId",
        "ids",
        "extractorIds",
        "runId",
        "mode",
        "latestOnly",
        "includeLatest",
        "includeRuns",
        "includeResults",
        "skip",
        "take",
        "maxFiles",
        "maxBytes",
        "includeInputSummary",
        "includeItemSamples",
        "includeFailureDetails",
        "includeOperationDetail",
        "maxSamples",
        "maxSampleBytes",
        "maxDetailBytes",
        "staleAfterDays",
        "confirm"
    };

    /// <summary>
    /// Collaborators are set once in the constructor and never reassigned, so the handler carries
    /// no per-call state.
    /// </summary>
    private readonly IExtractorCertificationService _certification;
    private readonly IExtractorCertificationHealthService _health;
    private readonly IMcpWorkspaceServices _workspaceServices;
    private readonly IFileSystem _fileSystem;

    public RemoteOpsExtractorCertificationHandler(
        IExtractorCertificationService certification,
        IExtractorCertificationHealthService health,
        IMcpWorkspaceServices workspaceServices,
        IFileSystem fileSystem)
    {
        _certification = certification;
        _health = health;
        _workspaceServices = workspaceServices;
        _fileSystem = fileSystem;
    }

    /// <summary>
    /// The service returns the whole plan and this method pages Items itself. HasMore compares
    /// against PlannedCount: with PlannedCount 230, skip 200 and take 100 the page holds 30 items
    /// and 230 &lt; 230 is false, so HasMore is false.
    /// </summary>
    public ExtractorCertificationPlanResult Plan(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, PlanParameterNames);
        try
        {
            // The request is built inside the try, so an InvalidOperationException raised while
            // planning becomes an invalid-params error carrying the service's message.
            var result = _certification.Plan(CreatePlanRequest(parameters));
            var skip = RemoteOpsParameterReader.GetIntParam(parameters, "skip", 0, 0, 1_000_000);
            var take = RemoteOpsParameterReader.GetTakeParam(parameters, DefaultStatusTake, MaxStatusTake);
            var page = result.Items.Skip(skip).Take(take).ToArray();

            // The with-expression copies the service result and replaces only the paging fields
            // and the item slice.
            return result with
            {
                Skip = skip,
                Take = take,
                HasMore = skip + page.Length < result.PlannedCount,
                Items = page
            };
        }
        catch (InvalidOperationException ex)
        {
            throw RemoteOpsParameterReader.InvalidParams(ex.Message);
        }
    }

    public ExtractorCertificationStartResult Start(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, StartParameterNames);
        // Confirmation is checked after the name check but before any request is built, so a call
        // without confirm=true never reaches the service.
        var confirm = RemoteOpsParameterReader.GetBoolParam(parameters, "confirm", false);
        if (!confirm)
        {
            throw RemoteOpsParameterReader.InvalidParams("Starting extractor certification requires confirm=true.", new { confirm = false });
        }

        try
        {
            // The confirmed flag is passed into the request, so the service receives the same
            // value that was checked above.
            return _certification.Start(CreateStartRequest(parameters, confirm));
        }
        catch (InvalidOperationException ex)
        {
            throw RemoteOpsParameterReader.InvalidParams(ex.Message);
        }
    }

    public ExtractorCertificationRunStatusResult GetStatus(JsonElement? parameters)
    {
        // Status takes an inline allowed list; runId is required, while skip and take fall back to
        // 0 and 100.
        RemoteOpsParameterReader.RejectUnknownParams(parameters, new[] { "runId", "skip", "take" });
        var runId = RemoteOpsParameterReader.GetRequiredStringParam(parameters, "runId");
        var skip = RemoteOpsParameterReader.GetIntParam(parameters, "skip", 0, 0, 1_000_000);
        var take = RemoteOpsParameterReader.GetTakeParam(parameters, DefaultStatusTake, MaxStatusTake);
        try
        {
            // An unknown run surfaces as KeyNotFoundException, which is turned into invalid params
            // with the runId echoed in the error data.
            return _certification.GetStatus(runId, skip, take);
        }
        catch (KeyNotFoundException ex)
        {
            throw RemoteOpsParameterReader.InvalidParams(ex.Message, new { runId });
        }
    }

    public ExtractorCertificationCancelResult Cancel(JsonElement? parameters)
    {
        // extractorId is optional; with no try block here, anything the service throws on cancel
        // propagates unchanged.
        RemoteOpsParameterReader.RejectUnknownParams(parameters, new[] { "runId", "extractorId" });
        var runId = RemoteOpsParameterReader.GetRequiredStringParam(parameters, "runId");
        var extractorId = RemoteOpsParameterReader.GetStringParam(parameters, "extractorId");
        return _certification.Cancel(runId, extractorId);
    }

    /// <summary>
    /// Writes files into the open workspace, so confirmation is checked before the workspace or any
    /// records are touched.
    /// </summary>
    public RemoteOpsExtractorCertificationEvidenceExportResult ExportEvidence(JsonElement? parameters)
    {
        RemoteOpsParameterReader.RejectUnknownParams(parameters, EvidenceExportParameterNames);

        var confirm = RemoteOpsParameterReader.GetBoolParam(parameters, "confirm", false);
        if (!confirm)
        {
            throw RemoteOpsParameterReader.InvalidParams(
                "Exporting certification evidence writes workspace files and requires confirm=true.",
                new { confirm = false });
        }

        // Both the workspace and the operations repository must be open; the repository is needed
        // to pin each exported document.
        var workspace = _workspaceServices.CurrentWorkspace ?? throw RemoteOpsParameterReader.InvalidParams("Workspace is not open.");
        var operations = _workspaceServices.Operations ?? throw RemoteOpsParameterReader.InvalidParams("Operations repository is not open.");

        // A case-insensitive set, or null when no id was supplied; it filters result records only,
        // and run records are never filtered by extractor.
        var extractorIds = ReadExtractorIds(parameters)?.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var runId = RemoteOpsParameterReader.GetStringParam(parameters, "runId");
        var mode = RemoteOpsParameterReader.GetStringParam(parameters, "mode");
        var latestOnly = RemoteOpsParameterReader.GetBoolParam(parameters, "latestOnly", false);
        var includeLatest = RemoteOpsParameterReader.GetBoolParam(parameters, "includeLatest", true);
        // latestOnly forces run records out of the export whatever includeRuns says.
        var includeRuns = !latestOnly && RemoteOpsParameterReader.GetBoolParam(parameters, "includeRuns", true);
        var includeResults = RemoteOpsParameterReader.GetBoolParam(parameters, "includeResults", true);
        var skip = RemoteOpsParameterReader.GetIntParam(parameters, "skip", 0, 0, 1_000_000);
        var take = RemoteOpsParameterReader.GetTakeParam(parameters, DefaultExportTake, MaxExportTake);
        // maxFiles defaults to take, so by default it never stops the loop before the page ends;
        // it matters only when set below take.
        var maxFiles = RemoteOpsParameterReader.GetIntParam(parameters, "maxFiles", take, 1, MaxExportTake);
        var maxBytes = RemoteOpsParameterReader.GetIntParam(parameters, "maxBytes", DefaultExportMaxBytes, 1024, MaxExportBytes);
        var options = new EvidenceExportOptions(
            IncludeInputSummary: RemoteOpsParameterReader.GetBoolParam(parameters, "includeInputSummary", true),
            IncludeItemSamples: RemoteOpsParameterReader.GetBoolParam(parameters, "includeItemSamples", false),
            IncludeFailureDetails: RemoteOpsParameterReader.GetBoolParam(parameters, "includeFailureDetails", false),
            IncludeOperationDetail: RemoteOpsParameterReader.GetBoolParam(parameters, "includeOperationDetail", false),
            MaxSamples: RemoteOpsParameterReader.GetIntParam(parameters, "maxSamples", DefaultExportMaxSamples, 0, MaxExportMaxSamples),
            MaxSampleBytes: RemoteOpsParameterReader.GetIntParam(parameters, "maxSampleBytes", DefaultExportMaxSampleBytes, 128, MaxExportMaxSampleBytes),
            MaxDetailBytes: RemoteOpsParameterReader.GetIntParam(parameters, "maxDetailBytes", DefaultExportMaxDetailBytes, 128, MaxExportMaxDetailBytes));
        // An absent staleAfterDays falls back to the default options' StaleAfter in days; the int
        // cast drops any fractional day.
        var staleAfterDays = RemoteOpsParameterReader.GetNullableIntParam(parameters, "staleAfterDays", 1, 3650)
            ?? (int)ExtractorCertificationHealthReadOptions.Default.StaleAfter.TotalDays;
        // One timestamp is used for every payload's exportedAt and for the result, so all files
        // from one call agree.
        var generatedAt = DateTimeOffset.UtcNow;
        // MaxSampleBytes and MaxDetailBytes from the options go only to this reader; the payload
        // builders below apply MaxSamples themselves but no byte limits.
        var health = _health.ReadCurrentWorkspace(new ExtractorCertificationHealthReadOptions(
            TimeSpan.FromDays(staleAfterDays),
            5000,
            MaxExportTake,
            options.MaxDetailBytes,
            options.MaxSamples,
            options.MaxSampleBytes));

        // Collects notes for the caller: one per disabled section, a fixed note on what is never
        // exported, and one per path skipped in the loop below.
        var omittedSections = new List<string>();
        if (!options.IncludeInputSummary)
        {
            omittedSections.Add("Input provenance summaries were omitted; set includeInputSummary=true to export bounded input provenance.");
        }

        if (!options.IncludeItemSamples)
        {
            omittedSections.Add("Item samples were omitted; set includeItemSamples=true to export bounded samples.");
        }

        if (!options.IncludeFailureDetails)
        {
            omittedSections.Add("Failure details were omitted; set includeFailureDetails=true to export bounded diagnostics and error detail.");
        }

        if (!options.IncludeOperationDetail)
        {
            omittedSections.Add("Compact operation detail was omitted; set includeOperationDetail=true to export bounded parsed operation detail.");
        }

        omittedSections.Add("Raw operation documents, raw page content, screenshots, secrets, captured-result payloads, absolute implementation paths, and arbitrary workspace files are never exported.");

        // Runs are added before results, but the sort below sets the final order.
        var candidates = new List<EvidenceExportCandidate>();
        if (includeRuns)
        {
            candidates.AddRange(
                health.Runs
                    .Where(record => MatchesRun(record, runId, mode))
                    .Select(record => CreateRunCandidate(record, generatedAt, options)));
        }

        if (includeResults)
        {
            candidates.AddRange(
                health.Results
                    .Where(record => MatchesResult(record, extractorIds, runId, mode, latestOnly, includeLatest))
                    .Select(record => CreateResultCandidate(record, generatedAt, options)));
        }

        // The ordinal order of Kind puts "latest" before "result" before "run"; null run or
        // extractor ids sort as empty strings. A fixed order lets repeated calls with rising skip
        // walk the same sequence while the records are unchanged.
        var orderedCandidates = candidates
            .OrderBy(candidate => candidate.Kind, StringComparer.Ordinal)
            .ThenBy(candidate => candidate.RunId ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ThenBy(candidate => candidate.ExtractorId ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ThenBy(candidate => candidate.Key, StringComparer.Ordinal)
            .ToArray();

        // Paging is applied before the file and byte budgets, so a budget stop ends the page early
        // and leaves the rest for a later call.
        var selected = orderedCandidates
            .Skip(skip)
            .Take(take)
            .ToArray();
        var files = new List<RemoteOpsExtractorCertificationEvidenceExportFile>();
        long totalBytes = 0;
        string? truncatedReason = null;

        foreach (var candidate in selected)
        {
            // Checked before serializing, so the candidate that would exceed maxFiles is not
            // written.
            if (files.Count >= maxFiles)
            {
                truncatedReason = $"maxFiles {maxFiles} reached.";
                break;
            }

            // The budget is checked on the UTF-8 byte count before writing, so totalBytes never
            // exceeds maxBytes. With maxBytes 1024 and files of 700 and 400 bytes, the second
            // would make 1100, so only the first is written. A first file larger than the budget
            // means nothing is written.
            var content = JsonSerializer.Serialize(candidate.Payload, ExportJsonOptions);
            var byteCount = Encoding.UTF8.GetByteCount(content);
            if (totalBytes + byteCount > maxBytes)
            {
                truncatedReason = $"maxBytes {maxBytes} reached.";
                break;
            }

            var relativePath = candidate.RelativePath;
            // The relative path is resolved against the workspace root and normalized; a path the
            // workspace does not contain is noted and skipped without using any of the byte or
            // file budget.
            var fullPath = Path.GetFullPath(Path.Combine(workspace.RootPath, relativePath));
            if (!workspace.ContainsPath(fullPath))
            {
                omittedSections.Add($"Skipped unsafe evidence export path '{relativePath}'.");
                continue;
            }

            // Missing parent folders are created before the write.
            var parent = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrWhiteSpace(parent) && !_fileSystem.DirectoryExists(parent))
            {
                _fileSystem.CreateDirectory(parent);
            }

            // The file is written first and the source document is pinned afterwards with a note
            // naming the relative path.
            _fileSystem.WriteAllText(fullPath, content);
            operations.PinOperationDocument(candidate.Collection, candidate.Key, "Evidence exported to " + relativePath);

            totalBytes += byteCount;
            files.Add(new RemoteOpsExtractorCertificationEvidenceExportFile(
                candidate.Kind,
                candidate.Collection,
                candidate.Key,
                relativePath,
                byteCount,
                candidate.RunId,
                candidate.ExtractorId));
        }

        // More remains when a budget stopped the loop or written files do not reach the end of the
        // candidates; skipped unsafe paths count as unwritten, so they keep hasMore true.
        var hasMore = truncatedReason is not null || skip + files.Count < orderedCandidates.Length;
        // Workspace name and path come from the health read when it supplies them, else from the
        // open workspace. The remaining count is candidates minus skip minus written, never below
        // zero: 12 candidates, skip 5 and 4 written leave 3.
        return new RemoteOpsExtractorCertificationEvidenceExportResult(
            health.WorkspaceName ?? workspace.Name,
            health.WorkspacePath ?? workspace.RootPath,
            true,
            health.StoreOpen,
            generatedAt,
            orderedCandidates.Length,
            files.Count,
            Math.Max(0, orderedCandidates.Length - skip - files.Count),
            files.Count,
            totalBytes,
            hasMore,
            truncatedReason,
            files,
            omittedSections);
    }

    /// <summary>
    /// Every limit is read as a nullable int within a fixed range, so an absent parameter reaches
    /// the service as null. These ranges are literals here and separate from the export constants
    /// above.
    /// </summary>
    private static ExtractorCertificationPlanRequest CreatePlanRequest(JsonElement? parameters)
    {
        return new ExtractorCertificationPlanRequest(
            ExtractorIds: ReadExtractorIds(parameters),
            Mode: RemoteOpsParameterReader.GetStringParam(parameters, "mode"),
            MaxExtractors: RemoteOpsParameterReader.GetNullableIntParam(parameters, "maxExtractors", 1, 500),
            TimeoutMs: RemoteOpsParameterReader.GetNullableIntParam(parameters, "timeoutMs", 1000, 300000),
            MaxItems: RemoteOpsParameterReader.GetNullableIntParam(parameters, "maxItems", 0, 5000),
            MaxSamples: RemoteOpsParameterReader.GetNullableIntParam(parameters, "maxSamples", 0, 25),
            MaxSampleBytes: RemoteOpsParameterReader.GetNullableIntParam(parameters, "maxSampleBytes", 128, 16384),
            MaxEvidenceBytes: RemoteOpsParameterReader.GetNullableIntParam(parameters, "maxEvidenceBytes", 128, 32768),
            MaxDiagnostics: RemoteOpsParameterReader.GetNullableIntParam(parameters, "maxDiagnostics", 1, 1000),
            MaxApiConcurrency: RemoteOpsParameterReader.GetNullableIntParam(parameters, "maxApiConcurrency", 1, 8),
            MaxBrowserConcurrency: RemoteOpsParameterReader.GetNullableIntParam(parameters, "maxBrowserConcurrency", 1, 2),
            MaxPages: RemoteOpsParameterReader.GetNullableIntParam(parameters, "maxPages", 0, 1000),
            MaxSections: RemoteOpsParameterReader.GetNullableIntParam(parameters, "maxSections", 0, 1000),
            RequireTraversalComplete: ReadNullableBool(parameters, "requireTraversalComplete"),
            Input: ReadElement(parameters, "input"),
            Inputs: ReadElement(parameters, "inputs"));
    }

    /// <summary>
    /// Same limits and ranges as the plan request, plus the checked confirm flag and an optional
    /// planHash; Provenance is always null from this path.
    /// </summary>
    private static ExtractorCertificationStartRequest CreateStartRequest(JsonElement? parameters, bool confirm)
    {
        return new ExtractorCertificationStartRequest(
            ExtractorIds: ReadExtractorIds(parameters),
            Mode: RemoteOpsParameterReader.GetStringParam(parameters, "mode"),
            Confirm: confirm,
            MaxExtractors: RemoteOpsParameterReader.GetNullableIntParam(parameters, "maxExtractors", 1, 500),
            TimeoutMs: RemoteOpsParameterReader.GetNullableIntParam(parameters, "timeoutMs", 1000, 300000),
            MaxItems: RemoteOpsParameterReader.GetNullableIntParam(parameters, "maxItems", 0, 5000),
            MaxSamples: RemoteOpsParameterReader.GetNullableIntParam(parameters, "maxSamples", 0, 25),
            MaxSampleBytes: RemoteOpsParameterReader.GetNullableIntParam(parameters, "maxSampleBytes", 128, 16384),
            MaxEvidenceBytes: RemoteOpsParameterReader.GetNullableIntParam(parameters, "maxEvidenceBytes", 128, 32768),
            MaxDiagnostics: RemoteOpsParameterReader.GetNullableIntParam(parameters, "maxDiagnostics", 1, 1000),
            MaxApiConcurrency: RemoteOpsParameterReader.GetNullableIntParam(parameters, "maxApiConcurrency", 1, 8),
            MaxBrowserConcurrency: RemoteOpsParameterReader.GetNullableIntParam(parameters, "maxBrowserConcurrency", 1, 2),
            MaxPages: RemoteOpsParameterReader.GetNullableIntParam(parameters, "maxPages", 0, 1000),
            MaxSections: RemoteOpsParameterReader.GetNullableIntParam(parameters, "maxSections", 0, 1000),
            RequireTraversalComplete: ReadNullableBool(parameters, "requireTraversalComplete"),
            Input: ReadElement(parameters, "input"),
            Inputs: ReadElement(parameters, "inputs"),
            Provenance: null,
            PlanHash: RemoteOpsParameterReader.GetStringParam(parameters, "planHash"));
    }

    /// <summary>
    /// Merges id, extractorId, ids and extractorIds, trims each value, drops blanks and removes
    /// case-insensitive duplicates keeping the first spelling. Example: id " A " with ids ["a","B"]
    /// gives ["A","B"]. Returns null rather than an empty array when nothing remains.
    /// </summary>
    private static IReadOnlyList<string>? ReadExtractorIds(JsonElement? parameters)
    {
        var values = new List<string>();
        AddString(values, RemoteOpsParameterReader.GetStringParam(parameters, "id"));
        AddString(values, RemoteOpsParameterReader.GetStringParam(parameters, "extractorId"));
        values.AddRange(RemoteOpsParameterReader.GetStringArrayParam(parameters, "ids"));
        values.AddRange(RemoteOpsParameterReader.GetStringArrayParam(parameters, "extractorIds"));

        var normalized = values
            .Select(value => value.Trim())
            .Where(value => value.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return normalized.Length == 0 ? null : normalized;
    }

    /// <summary>
    /// Returns a clone so the element stays usable after the caller's JSON document is disposed;
    /// explicit JSON null is treated as absent.
    /// </summary>
    private static JsonElement? ReadElement(JsonElement? parameters, string name)
    {
        var paramsObject = RemoteOpsParameterReader.GetParamsObject(parameters);
        if (paramsObject is null ||
            !paramsObject.Value.TryGetProperty(name, out var value) ||
            value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        return value.Clone();
    }

    /// <summary>
    /// Absent or null gives null; only JSON true or false is accepted, so a string such as "true"
    /// or a number fails with the parameter name in the error data.
    /// </summary>
    private static bool? ReadNullableBool(JsonElement? parameters, string name)
    {
        var paramsObject = RemoteOpsParameterReader.GetParamsObject(parameters);
        if (paramsObject is null ||
            !paramsObject.Value.TryGetProperty(name, out var value) ||
            value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        return value.ValueKind switch
        {
            JsonValueKind.True or JsonValueKind.False => value.GetBoolean(),
            _ => throw RemoteOpsParameterReader.InvalidParams($"Parameter '{name}' must be a boolean.", new { parameter = name })
        };
    }

    /// <summary>
    /// Skips null and whitespace-only values; values are added untrimmed and trimmed later in
    /// ReadExtractorIds.
    /// </summary>
    private static void AddString(List<string> values, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            values.Add(value);
        }
    }

    /// <summary>
    /// A blank runId or mode filter matches every run; set filters compare case-insensitively.
    /// </summary>
    private static bool MatchesRun(ExtractorCertificationRunRecord record, string? runId, string? mode)
    {
        return (string.IsNullOrWhiteSpace(runId) || string.Equals(record.RunId, runId, StringComparison.OrdinalIgnoreCase)) &&
               (string.IsNullOrWhiteSpace(mode) || string.Equals(record.Mode, mode, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Checks the extractor set first, then the latest-collection switches, then run id and mode. A
    /// record lacking an extractor id fails any extractor filter. latestOnly with
    /// includeLatest=false matches no result at all.
    /// </summary>
    private static bool MatchesResult(
        ExtractorCertificationResultRecord record,
        IReadOnlySet<string>? extractorIds,
        string? runId,
        string? mode,
        bool latestOnly,
        bool includeLatest)
    {
        if (extractorIds is { Count: > 0 })
        {
            if (string.IsNullOrWhiteSpace(record.ExtractorId) || !extractorIds.Contains(record.ExtractorId!))
            {
                return false;
            }
        }

        var latest = string.Equals(record.Collection, "extractor-certification-latest", StringComparison.OrdinalIgnoreCase);
        if (latestOnly && !latest)
        {
            return false;
        }

        if (!includeLatest && latest)
        {
            return false;
        }

        return (string.IsNullOrWhiteSpace(runId) || string.Equals(record.RunId, runId, StringComparison.OrdinalIgnoreCase)) &&
               (string.IsNullOrWhiteSpace(mode) || string.Equals(record.Mode, mode, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Writes to runs/&lt;run id&gt;/run.json under the evidence root, using the record key when
    /// the run id is blank, so the run file shares its folder with that run's result files.
    /// </summary>
    private static EvidenceExportCandidate CreateRunCandidate(
        ExtractorCertificationRunRecord record,
        DateTimeOffset exportedAt,
        EvidenceExportOptions options)
    {
        var relativePath = CombineRelative(EvidenceRoot, "runs", SafeSegment(TrimToNull(record.RunId) ?? record.Key), "run.json");
        // An empty array rather than null keeps the diagnostics property in the file, since null
        // properties are dropped when serialized.
        var failureDetails = options.IncludeFailureDetails
            ? record.Diagnostics
            : Array.Empty<ExtractorCertificationDiagnostic>();
        // The anonymous object is serialized later in ExportEvidence; operationDetail repeats the
        // record's descriptive fields without diagnostics or input summary.
        var payload = new
        {
            schema = "talletix.extractorCertificationEvidence.run.v1",
            exportedAt,
            collection = "extractor-certification-runs",
            key = record.Key,
            runId = record.RunId,
            certificationSchema = record.Schema,
            record.Mode,
            record.SourceKind,
            record.Origin,
            record.PipelineRunId,
            record.PipelineId,
            record.PipelineStageId,
            record.PlanHash,
            record.EligibleForExtractorLatest,
            record.LatestRollupReason,
            record.StartedAt,
            record.FinishedAt,
            inputSummary = options.IncludeInputSummary ? record.InputSummary : null,
            requested = record.Requested,
            countsByStatus = record.CountsByStatus,
            countsByHealthState = record.CountsByHealthState,
            exportPaths = record.ExportPaths,
            diagnostics = failureDetails,
            operationDetail = options.IncludeOperationDetail
                ? new
                {
                    record.Schema,
                    record.RunId,
                    record.Mode,
                    record.SourceKind,
                    record.Origin,
                    record.PipelineRunId,
                    record.PipelineId,
                    record.PipelineStageId,
                    record.PlanHash,
                    record.EligibleForExtractorLatest,
                    record.LatestRollupReason,
                    record.StartedAt,
                    record.FinishedAt,
                    requested = record.Requested,
                    countsByStatus = record.CountsByStatus,
                    countsByHealthState = record.CountsByHealthState,
                    exportPaths = record.ExportPaths
                }
                : null
        };

        // ExtractorId stays null for runs, so run candidates sort by run id and then key.
        return new EvidenceExportCandidate(
            Kind: "run",
            Collection: "extractor-certification-runs",
            Key: record.Key,
            RelativePath: relativePath,
            Payload: payload,
            RunId: record.RunId,
            ExtractorId: null);
    }

    /// <summary>
    /// A record is treated as latest when its collection is "extractor-certification-latest" in any
    /// case. Latest records go to latest/&lt;extractor&gt;.json; others go to
    /// runs/&lt;run&gt;/results/&lt;extractor&gt;.json, with "unknown-run" when the run id is blank
    /// and the record key when the extractor id is blank.
    /// </summary>
    private static EvidenceExportCandidate CreateResultCandidate(
        ExtractorCertificationResultRecord record,
        DateTimeOffset exportedAt,
        EvidenceExportOptions options)
    {
        var latest = string.Equals(record.Collection, "extractor-certification-latest", StringComparison.OrdinalIgnoreCase);
        var extractorId = TrimToNull(record.ExtractorId) ?? record.Key;
        var runId = TrimToNull(record.RunId);
        var relativePath = latest
            ? CombineRelative(EvidenceRoot, "latest", SafeSegment(extractorId) + ".json")
            : CombineRelative(EvidenceRoot, "runs", SafeSegment(runId ?? "unknown-run"), "results", SafeSegment(extractorId) + ".json");
        // The schema string and the file location both follow the latest flag, so a reader can
        // tell the two kinds apart from either.
        var payload = new
        {
            schema = latest
                ? "talletix.extractorCertificationEvidence.latest.v1"
                : "talletix.extractorCertificationEvidence.result.v1",
            exportedAt,
            collection = record.Collection,
            key = record.Key,
            certificationSchema = record.Schema,
            runId = record.RunId,
            extractorId = record.ExtractorId,
            record.Mode,
            record.SourceKind,
            record.Origin,
            record.PipelineRunId,
            record.PipelineId,
            record.PipelineStageId,
            record.EligibleForExtractorLatest,
            record.LatestRollupReason,
            record.Status,
            record.HealthState,
            record.StartedAt,
            record.FinishedAt,
            record.TestedAt,
            record.ValidatedAt,
            record.BrokenAt,
            record.InconclusiveAt,
            itemCount = record.ItemCount,
            actionNeeded = record.ActionNeeded,
            errorClass = record.ErrorClass,
            errorMessage = record.ErrorMessage,
            itemSampleCount = record.ItemSamples.Count,
            inputSummary = options.IncludeInputSummary ? record.InputSummary : null,
            itemSamples = options.IncludeItemSamples ? record.ItemSamples.Take(options.MaxSamples).ToArray() : null,
            evidenceSummary = record.EvidenceSummary,
            discoveryStage = record.DiscoveryStage,
            linkedStages = record.LinkedStages,
            failure = options.IncludeFailureDetails
                ? new
                {
                    record.ActionNeeded,
                    record.ErrorClass,
                    record.ErrorMessage,
                    diagnostics = record.Diagnostics
                }
                : null,
            diagnostics = options.IncludeFailureDetails
                ? record.Diagnostics
                : Array.Empty<ExtractorCertificationDiagnostic>(),
            operationDetail = options.IncludeOperationDetail
                ? new
                {
                    record.Schema,
                    record.RunId,
                    record.ExtractorId,
                    record.Mode,
                    record.SourceKind,
                    record.Origin,
                    record.PipelineRunId,
                    record.PipelineId,
                    record.PipelineStageId,
                    record.EligibleForExtractorLatest,
                    record.LatestRollupReason,
                    record.Status,
                    record.HealthState,
                    discoveryStage = record.DiscoveryStage,
                    linkedStages = record.LinkedStages,
                    record.StartedAt,
                    record.FinishedAt,
                    record.TestedAt,
                    record.ValidatedAt,
                    record.BrokenAt,
                    record.InconclusiveAt,
                    itemCount = record.ItemCount
                }
                : null
        };

        // Kind, run id and extractor id are copied onto the candidate for sorting and for the
        // returned file list.
        return new EvidenceExportCandidate(
            Kind: latest ? "latest" : "result",
            Collection: record.Collection,
            Key: record.Key,
            RelativePath: relativePath,
            Payload: payload,
            RunId: record.RunId,
            ExtractorId: record.ExtractorId);
    }

    /// <summary>
    /// Trims slashes from each part's ends, turns backslashes into forward slashes and drops empty
    /// parts. Example: ("evidence/crawler-certification", "latest", "x.json") gives
    /// "evidence/crawler-certification/latest/x.json".
    /// </summary>
    private static string CombineRelative(params string[] parts)
    {
        return string.Join("/", parts.Select(part => part.Trim('/').Replace('\\', '/')).Where(part => part.Length > 0));
    }

    /// <summary>
    /// Keeps letters, digits, '-', '.' and '_' and replaces every other character with '_',
    /// stopping at 120 characters. Example: " run 7/a " trims to "run 7/a" and becomes "run_7_a".
    /// An input that trims to nothing yields "unknown". char.IsLetterOrDigit also accepts non-ASCII
    /// letters.
    /// </summary>
    private static string SafeSegment(string value)
    {
        var builder = new StringBuilder(Math.Min(value.Length, 120));
        var trimmed = value.Trim();
        for (var index = 0; index < trimmed.Length; index++)
        {
            var ch = trimmed[index];
            if (char.IsLetterOrDigit(ch) || ch is '-' or '.' or '_')
            {
                builder.Append(ch);
            }
            else
            {
                builder.Append('_');
            }

            if (builder.Length >= 120)
            {
                break;
            }
        }

        return builder.Length == 0 ? "unknown" : builder.ToString();
    }

    /// <summary>
    /// Whitespace-only becomes null so callers can fall back with ??; other values are trimmed.
    /// </summary>
    private static string? TrimToNull(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// MaxSamples is applied by the result payload builder; MaxSampleBytes and MaxDetailBytes are
    /// used only as health read options.
    /// </summary>
    private sealed record EvidenceExportOptions(
        bool IncludeInputSummary,
        bool IncludeItemSamples,
        bool IncludeFailureDetails,
        bool IncludeOperationDetail,
        int MaxSamples,
        int MaxSampleBytes,
        int MaxDetailBytes);

    /// <summary>
    /// Payload holds the anonymous object to serialize; Kind, RunId, ExtractorId and Key set the
    /// export order.
    /// </summary>
    private sealed record EvidenceExportCandidate(
        string Kind,
        string Collection,
        string Key,
        string RelativePath,
        object Payload,
        string? RunId,
        string? ExtractorId);
}
