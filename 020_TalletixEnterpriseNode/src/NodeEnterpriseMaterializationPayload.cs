/*
 * Holds a batch id, when it was observed, and the raw extractor JSON.
 */
using System;
using System.Text.Json;

namespace Talletix.Enterprise.Node;

internal sealed record NodeEnterpriseMaterializationPayload(
    string BatchId,
    DateTimeOffset ObservedAt,
    JsonElement ExtractorOutput);
