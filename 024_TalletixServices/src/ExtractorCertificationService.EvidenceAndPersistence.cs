/*
 * Decides whether extractor output carries page or source evidence and collects selector strings
 * from it. It also picks error classes and messages for results, size-bounds JSON evidence, and
 * builds tool arguments and input summaries by merging per-item defaults with explicit inputs.
 * Runs are saved to and restored from the workspace operations repository. Shared state is the
 * _runs map, each run's Sync lock guarding Items and Materials, and _operationsSync around
 * repository writes. PersistInitialBatch writes the batch row before any work item, and
 * rehydration rebuilds a run from those rows before restarting it.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Talletix.Data;
using Talletix.Scripting;
using Talletix.Scripting.Contracts;

namespace Talletix.Services;

public sealed partial class ExtractorCertificationService : IExtractorCertificationService
{
	/// <summary>
	/// Accepts a case-insensitive "sha256:" prefix followed by exactly 64 hex digits of either
	/// case; a null value, a 63-digit hash or a non-hex character all return false.
	/// </summary>
	private static bool IsSha256Digest(string value)
	{
		if (value is null || !value.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase))
		{
			return false;
		}
		var hash = value["sha256:".Length..];
		return hash.Length == 64 && hash.All(Uri.IsHexDigit);
	}

	/// <summary>
	/// An explicit evidence element wins first; otherwise the nested page/source observation
	/// element is checked, then the root object's own properties. A root that isn't an object
	/// counts only through the explicit evidence.
	/// </summary>
	private static bool HasCertificationEvidence(JsonElement root, JsonElement? evidence)
	{
		if (HasEvidenceMarkers(evidence))
		{
			return true;
		}
		if (root.ValueKind != JsonValueKind.Object)
		{
			return false;
		}

		return HasEvidenceMarkers(ReadElement(root, "page", "source", "sourcePage", "observation", "observed"))
			|| HasEvidenceMarkers(root);
	}

	/// <summary>
	/// A non-empty array, non-blank string, positive Int32 or true counts; false, JSON null, zero,
	/// negative, fractional or out-of-Int32 numbers do not. An object needs a marker-named property
	/// somewhere inside it.
	/// </summary>
	private static bool HasEvidenceMarkers(JsonElement? element)
	{
		if (element is null)
		{
			return false;
		}

		return element.Value.ValueKind switch
		{
			JsonValueKind.Object => ObjectHasEvidenceMarkers(element.Value),
			JsonValueKind.Array => element.Value.GetArrayLength() > 0,
			JsonValueKind.String => !string.IsNullOrWhiteSpace(element.Value.GetString()),
			JsonValueKind.Number => element.Value.TryGetInt32(out var count) && count > 0,
			JsonValueKind.True => true,
			_ => false
		};
	}

	/// <summary>
	/// A property counts only when its name looks like a marker and its value is positive. Objects
	/// under other names are searched recursively, but arrays under other names are not:
	/// {"meta":{"resultCount":3}} is true, while {"items":[{"matched":true}]} is false.
	/// </summary>
	private static bool ObjectHasEvidenceMarkers(JsonElement element)
	{
		foreach (var property in element.EnumerateObject())
		{
			if (IsEvidenceMarkerName(property.Name) && EvidenceMarkerValueIsPositive(property.Value))
			{
				return true;
			}
			if (property.Value.ValueKind == JsonValueKind.Object && ObjectHasEvidenceMarkers(property.Value))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Uses the same per-kind rules as HasEvidenceMarkers for a marker property's value, so
	/// "noResults": true counts and "noResults": false does not.
	/// </summary>
	private static bool EvidenceMarkerValueIsPositive(JsonElement value)
	{
		return value.ValueKind switch
		{
			JsonValueKind.True => true,
			JsonValueKind.Number => value.TryGetInt32(out var count) && count > 0,
			JsonValueKind.String => !string.IsNullOrWhiteSpace(value.GetString()),
			JsonValueKind.Array => value.GetArrayLength() > 0,
			JsonValueKind.Object => ObjectHasEvidenceMarkers(value),
			_ => false
		};
	}

	/// <summary>
	/// Underscores and hyphens are removed and case is folded, so "matched_selectors",
	/// "Result-Count" and "emptyState" all match. Because this is substring matching, names such as
	/// "elementCount" or "unmatched" also match.
	/// </summary>
	private static bool IsEvidenceMarkerName(string name)
	{
		var normalized = name.Replace("_", string.Empty, StringComparison.Ordinal)
			.Replace("-", string.Empty, StringComparison.Ordinal)
			.ToLowerInvariant();
		return normalized.Contains("matched", StringComparison.Ordinal)
			|| normalized.Contains("selector", StringComparison.Ordinal)
			|| normalized.Contains("element", StringComparison.Ordinal)
			|| normalized.Contains("container", StringComparison.Ordinal)
			|| normalized.Contains("sourcecount", StringComparison.Ordinal)
			|| normalized.Contains("candidatecount", StringComparison.Ordinal)
			|| normalized.Contains("resultcount", StringComparison.Ordinal)
			|| normalized.Contains("noresults", StringComparison.Ordinal)
			|| normalized.Contains("emptystate", StringComparison.Ordinal);
	}

	/// <summary>
	/// Gathers from the evidence element, then from the observed page element, then from root
	/// properties with selector-like names. Results are trimmed, kept only at 1 to
	/// AbsoluteMaxExtractors characters, and deduplicated case-sensitively in first-seen order. At
	/// most MaxSamples of them are returned.
	/// </summary>
	private static IReadOnlyList<string> CollectPageEvidenceSelectors(JsonElement root, JsonElement? evidence)
	{
		var selectors = new List<string>();
		if (evidence is not null)
		{
			CollectPageEvidenceSelectors(evidence.Value, null, selectors);
		}
		if (root.ValueKind == JsonValueKind.Object)
		{
			var observed = ReadElement(root, "page", "source", "sourcePage", "observation", "observed");
			if (observed is not null)
			{
				CollectPageEvidenceSelectors(observed.Value, null, selectors);
			}
			foreach (var property in root.EnumerateObject())
			{
				if (IsSelectorEvidenceName(property.Name))
				{
					CollectPageEvidenceSelectors(property.Value, property.Name, selectors);
				}
			}
		}

		// Distinct removes repeats such as a selector reached both through the observed element
		// and through its own root property.
		return selectors
			.Select(selector => selector.Trim())
			.Where(selector => selector.Length is > 0 and <= AbsoluteMaxExtractors)
			.Distinct(StringComparer.Ordinal)
			.Take(MaxSamples)
			.ToArray();
	}

	/// <summary>
	/// A string is collected only when its immediate property name is selector-like. Arrays pass
	/// that context to their string items, but object items restart with no context and rely on
	/// their own property names. Top-level calls pass null, so a bare string is ignored, and
	/// numbers and booleans are never collected.
	/// </summary>
	private static void CollectPageEvidenceSelectors(JsonElement element, string? propertyName, List<string> selectors)
	{
		var selectorContext = propertyName is not null && IsSelectorEvidenceName(propertyName);
		switch (element.ValueKind)
		{
			case JsonValueKind.String when selectorContext:
				AddSelectorEvidence(element.GetString(), selectors);
				break;
			case JsonValueKind.Array:
				foreach (var item in element.EnumerateArray())
				{
					if (item.ValueKind == JsonValueKind.String && selectorContext)
					{
						AddSelectorEvidence(item.GetString(), selectors);
					}
					else if (item.ValueKind == JsonValueKind.Object)
					{
						CollectPageEvidenceSelectors(item, null, selectors);
					}
				}
				break;
			case JsonValueKind.Object:
				foreach (var property in element.EnumerateObject())
				{
					CollectPageEvidenceSelectors(property.Value, property.Name, selectors);
				}
				break;
		}
	}

	private static void AddSelectorEvidence(string? selector, List<string> selectors)
	{
		var trimmed = TrimToNull(selector);
		if (trimmed is null)
		{
			return;
		}
		selectors.Add(trimmed);
	}

	/// <summary>
	/// Stricter than IsEvidenceMarkerName. "selector" may appear anywhere, while other names must
	/// match exactly or end with "element" or "container". "matchedElement" and "resultContainer"
	/// qualify; "elementCount" and "resultCount" do not.
	/// </summary>
	private static bool IsSelectorEvidenceName(string name)
	{
		var normalized = name.Replace("_", string.Empty, StringComparison.Ordinal)
			.Replace("-", string.Empty, StringComparison.Ordinal)
			.ToLowerInvariant();
		return normalized.Contains("selector", StringComparison.Ordinal)
			|| normalized == "matchedselectors"
			|| normalized == "matchedselector"
			|| normalized == "emptystate"
			|| normalized == "emptyelement"
			|| normalized.EndsWith("element", StringComparison.Ordinal)
			|| normalized.EndsWith("container", StringComparison.Ordinal);
	}

	/// <summary>
	/// Precedence runs: explicit class, the traversal class when health is inconclusive, a page
	/// mismatch on an empty result, then an empty result without evidence when inconclusive.
	/// Otherwise the status doubles as the class only for broken health. Example: itemCount 0, page
	/// match required but not matched, health "healthy" gives "page_evidence_not_matched". A null
	/// itemCount never equals 0, so it skips both empty checks.
	/// </summary>
	private static string? ResolveResultErrorClass(
		string? errorClass,
		string status,
		string health,
		int? itemCount,
		bool hasEvidence,
		PageEvidenceInspection pageEvidence,
		TraversalEvidenceInspection traversalEvidence)
	{
		if (!string.IsNullOrWhiteSpace(errorClass))
		{
			return errorClass;
		}
		if (traversalEvidence.ErrorClass is not null && health == "inconclusive")
		{
			return traversalEvidence.ErrorClass;
		}
		if (itemCount == 0 && pageEvidence.RequiresPageMatch && !pageEvidence.Matched)
		{
			return "page_evidence_not_matched";
		}
		if (itemCount == 0 && !hasEvidence && health == "inconclusive")
		{
			return "empty_without_evidence";
		}
		return health == "broken" ? status : null;
	}

	/// <summary>
	/// Follows the same order as ResolveResultErrorClass so each class pairs with its message.
	/// Broken health with no other cause gets a class from the status but a null message.
	/// </summary>
	private static string? ResolveResultErrorMessage(
		string? errorMessage,
		int? itemCount,
		bool hasEvidence,
		PageEvidenceInspection pageEvidence,
		TraversalEvidenceInspection traversalEvidence,
		string health)
	{
		if (!string.IsNullOrWhiteSpace(errorMessage))
		{
			return errorMessage;
		}
		if (traversalEvidence.ErrorMessage is not null && health == "inconclusive")
		{
			return traversalEvidence.ErrorMessage;
		}
		if (itemCount == 0 && pageEvidence.RequiresPageMatch && !pageEvidence.Matched)
		{
			return pageEvidence.Inspected
				? "Extractor returned selector evidence, but none of the selectors matched the active page."
				: "Extractor returned selector evidence, but the active page could not be inspected.";
		}
		return itemCount == 0 && !hasEvidence && health == "inconclusive"
			? "Extractor returned no items without page/source evidence. Empty pages must report matched selectors, observed elements, result-container evidence, or a no-results marker."
			: null;
	}

	/// <summary>
	/// Compares the UTF-8 byte count of the raw JSON with MaxSampleBytes when itemSpecificLimit is
	/// set, else with MaxEvidenceBytes. Under the limit, a clone is returned that doesn't depend on
	/// the source document. Over it, the element is replaced by an object carrying a truncated
	/// flag, the original byte count and a preview cut by TruncateUtf16 at the limit.
	/// </summary>
	private JsonElement BoundElement(JsonElement element, ExtractorCertificationPlanItem item, bool itemSpecificLimit = false)
	{
		var limit = itemSpecificLimit ? item.MaxSampleBytes : item.MaxEvidenceBytes;
		var raw = element.GetRawText();
		var rawBytes = Encoding.UTF8.GetByteCount(raw);
		if (rawBytes <= limit)
		{
			return element.Clone();
		}
		return JsonSerializer.SerializeToElement(new
		{
			truncated = true,
			originalBytes = rawBytes,
			preview = TruncateUtf16(raw, limit)
		}, JsonOptions).Clone();
	}

	/// <summary>
	/// An empty or null list gives null. One value is serialized on its own and several become a
	/// JSON array, so a single 5 gives 5 while 5 and "a" give [5,"a"].
	/// </summary>
	private static JsonElement? CreatePayloadElement(IReadOnlyList<object?> returnValues)
	{
		if (returnValues is null || returnValues.Count == 0)
		{
			return null;
		}
		var payload = returnValues.Count == 1
			? ToJsonSafeValue(returnValues[0])
			: returnValues.Select(ToJsonSafeValue).ToArray();
		return JsonSerializer.SerializeToElement(payload, JsonOptions).Clone();
	}

	/// <summary>
	/// Most limits come from the plan item, but MaxDiagnostics comes from the run-wide plan limits.
	/// The input is the merged effective input, not the raw request input.
	/// </summary>
	private string CreateToolArgsJson(
		CertificationRunState state,
		ExtractorCertificationPlanItem item,
		string tabId)
	{
		var effectiveInput = ResolveInputForExtractor(state, item);
		var payload = new Dictionary<string, object?>
		{
			["origin"] = "extractorCertification",
			["mode"] = item.Mode,
			["runId"] = state.RunId,
			["extractorId"] = item.ExtractorId,
			["tabId"] = tabId,
			["executionFamily"] = item.ExecutionFamily,
			["limits"] = new
			{
				item.MaxItems,
				item.MaxSamples,
				item.MaxSampleBytes,
				item.MaxEvidenceBytes,
				state.Plan.Limits.MaxDiagnostics,
				item.MaxPages,
				item.MaxSections,
				item.RequireTraversalComplete
			},
			["input"] = effectiveInput
		};
		return JsonSerializer.Serialize(payload, JsonOptions);
	}

	/// <summary>
	/// With no defaults, the explicit input is returned as is, possibly null. With no explicit
	/// input, the defaults are used. A non-object explicit input, including a JSON null entry,
	/// replaces the defaults entirely. Two objects merge shallowly with explicit keys winning:
	/// defaults {url:A, slug:s} plus explicit {url:B} give {url:B, slug:s}.
	/// </summary>
	private static JsonElement? ResolveInputForExtractor(CertificationRunState state, ExtractorCertificationPlanItem item)
	{
		var explicitInput = ResolveExplicitInputForExtractor(state, item);
		var defaultInput = CreateDefaultInput(item);
		if (defaultInput is null)
		{
			return explicitInput;
		}
		if (explicitInput is null)
		{
			return defaultInput.Value.Clone();
		}
		if (explicitInput.Value.ValueKind != JsonValueKind.Object)
		{
			return explicitInput.Value.Clone();
		}

		var merged = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
		foreach (var property in defaultInput.Value.EnumerateObject())
		{
			merged[property.Name] = property.Value.Clone();
		}
		foreach (var property in explicitInput.Value.EnumerateObject())
		{
			merged[property.Name] = property.Value.Clone();
		}
		return JsonSerializer.SerializeToElement(merged, JsonOptions).Clone();
	}

	/// <summary>
	/// A per-extractor entry in Inputs, keyed by the exact ExtractorId with case-sensitive lookup,
	/// wins over the shared Input. When Inputs is an object without that key, or isn't an object,
	/// the shared Input is used.
	/// </summary>
	private static JsonElement? ResolveExplicitInputForExtractor(CertificationRunState state, ExtractorCertificationPlanItem item)
	{
		if (state.Inputs is { ValueKind: JsonValueKind.Object } inputs &&
			inputs.TryGetProperty(item.ExtractorId, out var extractorInput))
		{
			return extractorInput.Clone();
		}
		return state.Input?.Clone();
	}

	/// <summary>
	/// Only non-blank url, companyName and slug defaults are included. When none is set the result
	/// is null, so the explicit input passes through unmerged.
	/// </summary>
	private static JsonElement? CreateDefaultInput(ExtractorCertificationPlanItem item)
	{
		var payload = new Dictionary<string, string>(StringComparer.Ordinal);
		if (!string.IsNullOrWhiteSpace(item.DefaultUrl))
		{
			payload["url"] = item.DefaultUrl;
		}
		if (!string.IsNullOrWhiteSpace(item.DefaultCompanyName))
		{
			payload["companyName"] = item.DefaultCompanyName;
		}
		if (!string.IsNullOrWhiteSpace(item.DefaultSlug))
		{
			payload["slug"] = item.DefaultSlug;
		}
		return payload.Count == 0
			? null
			: JsonSerializer.SerializeToElement(payload, JsonOptions).Clone();
	}

	/// <summary>
	/// Default, explicit and effective inputs are resolved separately so the summary can show each
	/// one and where each field came from. url tries several alternate property names, while
	/// entryUrl prefers portal names over url.
	/// </summary>
	private static JsonElement? CreateInputSummary(
		CertificationRunState state,
		ExtractorCertificationPlanItem item)
	{
		var defaultInput = CreateDefaultInput(item);
		var explicitInput = ResolveExplicitInputForExtractor(state, item);
		var effectiveInput = ResolveInputForExtractor(state, item);
		var inputSignature = CreateInputSignature(item.ExtractorId, effectiveInput);
		var url = ReadString(effectiveInput, "url", "sourceUrl", "pageUrl", "sourcePortalUrl");
		var companyName = ReadString(effectiveInput, "companyName", "company", "sourceLabel");
		var slug = ReadString(effectiveInput, "slug", "companySlug");
		var entryUrl = ReadString(effectiveInput, "sourcePortalUrl", "portalUrl", "url", "sourceUrl", "pageUrl");
		var inputDiagnostics = new List<string>();
		// A missing URL is only recorded as a diagnostic; the summary is still produced.
		if (string.IsNullOrWhiteSpace(url))
		{
			inputDiagnostics.Add("Final effective input does not contain a URL.");
		}
		var payload = new
		{
			schemaVersion = "talletix.extractorCertification.inputSummary.v1",
			extractorId = item.ExtractorId,
			extractor = new
			{
				item.ExtractorId,
				item.Label,
				sourcePath = item.SourcePath,
				item.Profile,
				source = new
				{
					item.SourceKind,
					item.SourceUrl,
					item.SourceLabel
				},
				workflowName = item.WorkflowName,
				workerQueueName = item.WorkerQueueName
			},
			defaultInput = SanitizeJsonValue(defaultInput),
			explicitInput = SanitizeJsonValue(explicitInput),
			effectiveInput = SanitizeJsonValue(effectiveInput),
			inputFieldSources = CreateInputFieldSources(defaultInput, explicitInput, effectiveInput),
			url,
			sourceUrl = url,
			pageUrl = url,
			companyName,
			slug,
			entryUrl,
			workflowName = item.WorkflowName,
			workerQueueName = item.WorkerQueueName,
			inputSignature,
			diagnostics = inputDiagnostics,
			containsSecret = false
		};
		// The pulled-out fields are passed alongside the full element so BoundInputSummary can
		// rebuild a smaller summary from them.
		return BoundInputSummary(JsonSerializer.SerializeToElement(payload, JsonOptions).Clone(), item, url, companyName, slug, entryUrl, inputSignature, inputDiagnostics);
	}

	/// <summary>
	/// A run-level snapshot of provenance, the selected extractor ids in plan order, and the
	/// sanitized shared and per-extractor inputs. Unlike the per-item summary, it isn't passed
	/// through a size bound.
	/// </summary>
	private static JsonElement? CreateRunInputSummary(CertificationRunState state)
	{
		var payload = new
		{
			schemaVersion = "talletix.extractorCertification.runInputSummary.v1",
			runId = state.RunId,
			mode = state.Plan.Mode,
			sourceKind = state.Provenance.SourceKind,
			provenanceOrigin = state.Provenance.Origin,
			pipelineRunId = state.Provenance.PipelineRunId,
			pipelineId = state.Provenance.PipelineId,
			pipelineStageId = state.Provenance.PipelineStageId,
			selectedExtractorIds = state.Plan.Items.Select(item => item.ExtractorId).ToArray(),
			input = SanitizeJsonValue(state.Input),
			inputs = SanitizeJsonValue(state.Inputs),
			itemCount = state.Plan.Items.Count,
			limits = state.Plan.Limits,
			containsSecret = false
		};
		return JsonSerializer.SerializeToElement(payload, JsonOptions).Clone();
	}

	/// <summary>
	/// Each active run is cancelled before _runs is cleared, so background tasks of dropped states
	/// are signalled to stop. Runs are then restored from the repository now in use.
	/// </summary>
	private void HandleWorkspaceServicesChanged()
	{
		foreach (var state in _runs.Values)
		{
			state.Cancellation.Cancel();
		}
		_runs.Clear();
		RehydrateResumableRuns();
	}

	private void RehydrateResumableRuns()
	{
		var repository = _workspaceServices.Operations;
		if (repository is null)
		{
			return;
		}
		// Passes 1000 as the listing limit. An exception from one record, such as the invalid-plan
		// InvalidDataException, propagates and leaves later records unrestored.
		var records = repository.ListResumableCertificationBatches(1000);
		foreach (var record in records)
		{
			TryRehydrateRun(record.RunId, resume: true, out _);
		}
	}

	/// <summary>
	/// A missing repository or record returns false. An unreadable plan throws, a missing
	/// provenance falls back to Standalone, and blank stored inputs become null.
	/// </summary>
	private bool TryRehydrateRun(string runId, bool resume, out CertificationRunState? state)
	{
		state = null;
		var repository = _workspaceServices.Operations;
		if (repository is null)
		{
			return false;
		}
		var record = repository.GetCertificationBatch(runId);
		if (record is null)
		{
			return false;
		}
		var plan = JsonSerializer.Deserialize<ExtractorCertificationPlanResult>(record.PlanJson, JsonOptions)
			?? throw new InvalidDataException($"Certification batch '{runId}' has no valid plan snapshot.");
		var provenance = JsonSerializer.Deserialize<ExtractorCertificationProvenance>(record.ProvenanceJson, JsonOptions)
			?? ExtractorCertificationProvenance.Standalone;
		var input = ParseStoredElement(record.InputJson);
		var inputs = ParseStoredElement(record.InputsJson);
		var restored = new CertificationRunState(
			runId,
			plan,
			input,
			inputs,
			provenance,
			record.StartedAt)
		{
			State = record.State,
			FinishedAt = record.FinishedAt
		};
		// Only the first 1000 work items (offset 0) are read back.
		var page = repository.ListCertificationWorkItems(runId, 0, 1000);
		foreach (var row in page.Items)
		{
			var status = JsonSerializer.Deserialize<ExtractorCertificationRunItemStatus>(row.StatusJson, JsonOptions);
			if (status is null)
			{
				continue;
			}
			// Items stored as running are put back to queued, with task, tab, finish time and
			// errors cleared; the attempt count is kept.
			if (status.State == "running")
			{
				status = status with
				{
					State = "queued",
					TaskId = null,
					TabId = null,
					FinishedAt = null,
					ErrorClass = null,
					ErrorMessage = null
				};
			}
			restored.Items[row.ExtractorId] = status;
			if (!string.IsNullOrWhiteSpace(row.MaterialJson))
			{
				var material = JsonSerializer.Deserialize<CertificationResultMaterial>(row.MaterialJson, JsonOptions);
				if (material is not null)
				{
					restored.Materials[row.ExtractorId] = material;
				}
			}
		}
		if (record.CancellationRequested)
		{
			restored.Cancellation.Cancel();
		}
		// If this run id is already registered, the existing state is returned and the restored
		// copy is discarded without being started.
		if (!_runs.TryAdd(runId, restored))
		{
			state = _runs[runId];
			return true;
		}
		state = restored;
		// Only a newly registered, non-terminal run is restarted, and only when resume is true. A
		// stored cancellation request first switches it to cancelling.
		if (resume && !IsTerminalRunState(restored.State))
		{
			if (restored.Cancellation.IsCancellationRequested)
			{
				restored.State = "cancelling";
			}
			restored.BackgroundTask = Task.Run(() => RunCertificationAsync(restored));
		}
		return true;
	}

	/// <summary>
	/// The root is cloned so it outlives the disposed document; malformed JSON throws
	/// JsonException.
	/// </summary>
	private static JsonElement? ParseStoredElement(string? json)
	{
		if (string.IsNullOrWhiteSpace(json))
		{
			return null;
		}

		using var document = JsonDocument.Parse(json);
		return document.RootElement.Clone();
	}

	/// <summary>
	/// Expects state.Items to already hold a status for every plan item, because PersistWorkItem
	/// reads each one by id.
	/// </summary>
	private void PersistInitialBatch(CertificationRunState state)
	{
		PersistBatch(state);
		foreach (var item in state.Plan.Items)
		{
			PersistWorkItem(state, item);
		}
	}

	private void PersistBatch(CertificationRunState state)
	{
		var repository = _workspaceServices.Operations;
		// A run whose plan workspace is not the current workspace never writes, so a run left from
		// another workspace can't touch this store.
		if (repository is null || !OwnsCurrentWorkspace(state))
		{
			return;
		}
		lock (_operationsSync)
		{
			repository.UpsertCertificationBatch(new ExtractorCertificationBatchUpsert
			{
				RunId = state.RunId,
				State = state.State,
				PlanJson = JsonSerializer.Serialize(state.Plan, JsonOptions),
				InputJson = state.Input?.GetRawText(),
				InputsJson = state.Inputs?.GetRawText(),
				ProvenanceJson = JsonSerializer.Serialize(state.Provenance, JsonOptions),
				CancellationRequested = state.Cancellation.IsCancellationRequested,
				StartedAt = state.StartedAt,
				FinishedAt = state.FinishedAt
			});
		}
	}

	/// <summary>
	/// Status and material are read together under state.Sync, then written under _operationsSync,
	/// so the per-run lock isn't held during repository I/O. MaterialJson is null when no material
	/// is recorded.
	/// </summary>
	private void PersistWorkItem(CertificationRunState state, ExtractorCertificationPlanItem item)
	{
		var repository = _workspaceServices.Operations;
		if (repository is null || !OwnsCurrentWorkspace(state))
		{
			return;
		}
		ExtractorCertificationRunItemStatus status;
		CertificationResultMaterial? material;
		lock (state.Sync)
		{
			status = state.Items[item.ExtractorId];
			state.Materials.TryGetValue(item.ExtractorId, out material);
		}
		lock (_operationsSync)
		{
			repository.UpsertCertificationWorkItem(new ExtractorCertificationWorkItemUpsert
			{
				RunId = state.RunId,
				ExtractorId = item.ExtractorId,
				Ordinal = FindPlanItemOrdinal(state.Plan.Items, item.ExtractorId),
				ExecutionFamily = item.ExecutionFamily,
				State = status.State,
				Attempt = status.Attempt,
				PlanItemJson = JsonSerializer.Serialize(item, JsonOptions),
				StatusJson = JsonSerializer.Serialize(status, JsonOptions),
				MaterialJson = material is null ? null : JsonSerializer.Serialize(material, JsonOptions),
				TaskId = status.TaskId,
				TabId = status.TabId,
				StartedAt = status.StartedAt,
				FinishedAt = status.FinishedAt
			});
		}
	}

	/// <summary>
	/// The path comparison is case-insensitive. A null plan path with no current workspace also
	/// counts as owning, since both sides are null.
	/// </summary>
	private bool OwnsCurrentWorkspace(CertificationRunState state)
		=> string.Equals(
			state.Plan.WorkspacePath,
			_workspaceServices.CurrentWorkspace?.RootPath,
			StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// The id search is case-insensitive. An id not in the plan gets int.MaxValue, which is past
	/// every real index.
	/// </summary>
	private static int FindPlanItemOrdinal(IReadOnlyList<ExtractorCertificationPlanItem> items, string extractorId)
	{
		for (var index = 0; index < items.Count; index++)
		{
			if (string.Equals(items[index].ExtractorId, extractorId, StringComparison.OrdinalIgnoreCase))
			{
				return index;
			}
		}
		return int.MaxValue;
	}

	private static bool IsTerminalRunState(string state)
		=> state is "completed" or "failed" or "cancelled";

	/// <summary>
	/// "blocked" ends an item but is not one of the terminal run states.
	/// </summary>
	private static bool IsTerminalItemState(string state)
		=> state is "completed" or "failed" or "cancelled" or "blocked";

	private static bool IsExtractorCancelled(CertificationRunState state, string extractorId)
	{
		lock (state.Sync)
		{
			return state.CancelledExtractorIds.Contains(extractorId);
		}
	}

	/// <summary>
	/// A null taskId or tabId keeps the previous value, so each can be set separately. The change
	/// is persisted after state.Sync is released. First throws when the id is missing from the
	/// plan.
	/// </summary>
	private void UpdateItemExecutionResources(
		CertificationRunState state,
		string extractorId,
		string? taskId,
		string? tabId)
	{
		lock (state.Sync)
		{
			var current = state.Items[extractorId];
			state.Items[extractorId] = current with
			{
				TaskId = taskId ?? current.TaskId,
				TabId = tabId ?? current.TabId
			};
		}
		var item = state.Plan.Items.First(planItem =>
			string.Equals(planItem.ExtractorId, extractorId, StringComparison.OrdinalIgnoreCase));
		PersistWorkItem(state, item);
	}
}
