using Talletix.Services;
using System;
using System.Linq;
using System.Text.Json;

namespace Talletix.RemoteOps;

/// <summary>
/// Handles remote operation requests related to operational telemetry.
/// </summary>
public sealed class RemoteOpsTelemetryHandler
{
	private readonly IOperationalTelemetryService _telemetry;
	private readonly IOperationalTelemetryEventBuffer _events;

	/// <summary>
	/// Initializes a new instance of the <see cref="RemoteOpsTelemetryHandler"/> class.
	/// </summary>
	/// <param name="telemetry">Telemetry counter service used by the handler.</param>
	/// <param name="events">Operational event buffer used by the handler.</param>
	public RemoteOpsTelemetryHandler(
		IOperationalTelemetryService telemetry,
		IOperationalTelemetryEventBuffer events)
	{
		_telemetry = telemetry;
		_events = events;
	}

	/// <summary>
	/// Returns a point-in-time snapshot of active in-memory operational telemetry counters.
	/// </summary>
	public OperationalTelemetryMetricsSnapshot GetMetrics()
		=> _telemetry.GetMetricsSnapshot();

	/// <summary>
	/// Returns recent operational events from the configured in-memory event buffer.
	/// </summary>
	/// <param name="parameters">Optional query parameters for events such as 'afterSequence', 'eventTypes', 'categories', 'severities', 'since', and 'take'.</param>
	public OperationalTelemetryRecentEventsPage GetRecentEvents(JsonElement? parameters)
	{
		// Names are checked before any value is read, so a misspelled parameter fails the request
		// instead of being silently ignored.
		RemoteOpsParameterReader.RejectUnknownParams(parameters,
		[
			"afterSequence",
			"take",
			"eventTypes",
			"categories",
			"severities",
			"since"
		]);

		// Take defaults to 100 and is bounded by the buffer's own MaxPageSize.
		return _events.GetRecent(new OperationalTelemetryEventQuery(
			AfterSequence: GetNullableLongParam(parameters, "afterSequence", minValue: 0),
			Take: RemoteOpsParameterReader.GetTakeParam(parameters, defaultValue: 100, maxValue: _events.MaxPageSize),
			EventTypes: RemoteOpsParameterReader.GetStringArrayParam(parameters, "eventTypes"),
			Categories: RemoteOpsParameterReader.GetStringArrayParam(parameters, "categories"),
			Severities: RemoteOpsParameterReader.GetStringArrayParam(parameters, "severities"),
			Since: GetDateTimeOffsetParam(parameters, "since")));
	}

	/// <summary>
	/// Returns a read-only summary of the active operational event buffer configuration and current contents.
	/// </summary>
	public OperationalTelemetryEventBufferSummary GetEventsSummary()
		=> _events.GetSummary();
	private static long? GetNullableLongParam(JsonElement? parameters, string name, long minValue)
	{
		var paramsObject = RemoteOpsParameterReader.GetParamsObject(parameters);

		if (paramsObject == null
			|| !paramsObject.Value.TryGetProperty(name, out var property))
		{
			return null;
		}

		// An explicit JSON null means the same as leaving the parameter out.
		if (property.ValueKind == JsonValueKind.Null)
		{
			return null;
		}

		// TryGetInt64 fails for fractional values such as 1.5 and for numbers outside the long
		// range. Those get the integer error instead of being truncated or wrapped.
		if (property.ValueKind != JsonValueKind.Number
			|| !property.TryGetInt64(out var value))
		{
			throw RemoteOpsParameterReader.InvalidParams(
				$"Parameter '{name}' must be an integer.",
				new { name });
		}

		// With minValue 0, an afterSequence of 0 is accepted and -1 is rejected.
		if (value < minValue)
		{
			throw RemoteOpsParameterReader.InvalidParams(
				$"Parameter '{name}' must be greater than or equal to {minValue}.",
				new { name, minValue });
		}

		return value;
	}

	private static DateTimeOffset? GetDateTimeOffsetParam(JsonElement? parameters, string name)
	{
		var value = RemoteOpsParameterReader.GetStringParam(parameters, name);

		if (value == null)
		{
			return null;
		}

		if (DateTimeOffset.TryParse(value, out var parsed))
		{
			// A string without an offset is parsed in the server's local time zone. The result is
			// converted to UTC so time comparisons don't depend on the caller's offset.
			return parsed.ToUniversalTime();
		}

		throw RemoteOpsParameterReader.InvalidParams(
			$"Parameter '{name}' must be an ISO-8601 date/time string.",
			new { name });
	}
}
