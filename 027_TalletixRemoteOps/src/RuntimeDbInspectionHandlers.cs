/*
 * Declares immutable records: one carries a store collection's name and document count, the other
 * a page of document summaries with its paging and sort settings.
 */
using System.Runtime.CompilerServices;
using Talletix.Data;
using Talletix.Scripting.Contracts;
using LiteDB;

namespace Talletix.RemoteOps;

public sealed record RemoteOpsStoreCollectionSummary(
    string Name,
    int DocumentCount);

public sealed record RemoteOpsStoreDocumentsPage(
    string Collection,
    int TotalCount,
    int Skip,
    int Take,
    bool HasMore,
    string SortBy,
    bool Ascending,
    IReadOnlyList<RemoteOpsStoreDocumentSummary> Items);
