/*
 * Declares repository contracts for app and AI settings, recent workspaces, browsing history
 * (navigation, network traffic, MCP audit entries), a keyed script document store and named script
 * queues. History stores share one shape: insert, search with skip and take, delete older than a
 * cutoff, clear and count, with the deleting calls returning an int. Queues hand out items under a
 * checkout id that later calls settle.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using LiteDB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Talletix.Data;

#region AppSettings Repository

public interface IAppSettingsRepository
{
    string Get(string key);
    /// <summary>
    /// Falls back to defaultValue, which is default(T) when omitted: 0 for int, null for a
    /// reference type.
    /// </summary>
    T Get<T>(string key, T defaultValue = default);
    void Set(string key, string value);
    void Set<T>(string key, T value);
    bool Delete(string key);
}

public interface IAiSettingsRepository
{
    AiSettings Load();
    void Save(AiSettings settings);
}

public interface IRecentWorkspacesRepository
{
    void RecordOpened(string path, string name);
    IEnumerable<RecentWorkspace> GetRecent();
    void Remove(string path);
}

#endregion

#region History

/// <summary>
/// Explicit values fix each member's integer, so reordering members or inserting one keeps existing
/// numbers.
/// </summary>
public enum NavigationType
{
    Typed = 0,
    LinkClick = 1,
    Reload = 2,
    BackForward = 3,
    Redirect = 4,
    Other = 5
}

public enum InterceptionAction
{
    Continue = 0,
    Block = 1,
    ModifyHeaders = 2,
    Mock = 3,
    Script = 4,
    Pause = 5
}

public interface INavigationHistoryRepository
{
    void Insert(NavigationEntry entry);
    IEnumerable<NavigationEntry> Search(string query, string tabId, DateTime? from, DateTime? to, int skip, int take, string sortBy = null, bool ascending = false);
    IEnumerable<NavigationEntry> GetByTab(string tabId, int skip, int take);
    /// <summary>
    /// Takes an absolute cutoff time, so a retention age must be turned into a DateTime by the
    /// caller.
    /// </summary>
    int DeleteOlderThan(DateTime cutoff);
    int Clear();
    int Count();
}

public interface INetworkTrafficRepository
{
    void Insert(NetworkTrafficEntry entry);
    void InsertBatch(IReadOnlyList<NetworkTrafficEntry> entries);
    /// <summary>
    /// Filters are strings or nullable values, and the status range takes two separate optional
    /// bounds, so either end can be left open.
    /// </summary>
    IEnumerable<NetworkTrafficEntry> Search(string urlPattern, string method, int? statusMin, int? statusMax,
        string contentType, string tabId, DateTime? from, DateTime? to, int skip, int take,
        string sortBy = null, bool ascending = false);
    NetworkTrafficEntry GetById(string id);
    int DeleteOlderThan(DateTime cutoff);
    int Clear();
    int Count();
    long GetTotalBodySize();
}

public interface IMcpAuditRepository
{
    void Insert(McpAuditEntry entry);
    IEnumerable<McpAuditEntry> Search(string toolName, string query, bool? errorsOnly, string sessionId, DateTime? from, DateTime? to, int skip, int take);
    /// <summary>
    /// The McpAuditQuery overload sits beside the flat-parameter one; Count(query) and CountBy take
    /// the same query type, so one filter can drive a page, its total and a grouped count.
    /// </summary>
    IEnumerable<McpAuditEntry> Search(McpAuditQuery query, int skip, int take);
    McpAuditEntry GetById(string id);
    int Count(McpAuditQuery query);
    IReadOnlyList<KeyValuePair<string, int>> CountBy(McpAuditQuery query, string field, int take);
    int DeleteOlderThan(DateTime cutoff);
    int Clear();
    int Count();
}

#endregion

#region Scripts

public interface IScriptStoreRepository
{
    void Upsert(string collection, string key, string jsonData);
    int UpsertMany(string collection, IReadOnlyList<StoreDocumentUpsert> documents);
    StoreDocument GetByKey(string collection, string key);
    IEnumerable<StoreDocument> List(string collection, int skip, int take, string sortBy, bool ascending);
    IEnumerable<StoreDocument> Search(string collection, string query, int skip, int take);
    IEnumerable<StoreDocument> Query(string collection, StoreDocumentQuery query);
    bool Delete(string collection, string key);
    int Count(string collection);
    int Clear(string collection);
    IEnumerable<string> GetCollections();
}

public interface IScriptQueueRepository
{
    /// <summary>
    /// Defaults: priority 1, up to 3 retries, no group key.
    /// </summary>
    void Enqueue(string name, string jsonData, int priority = 1, int maxRetries = 3, string groupKey = null);
    (string CheckoutId, QueueItem Item)? Dequeue(string name, string strategy = null);
    (string CheckoutId, QueueItem Item)? DequeueWorkflowRun(string name, string workflowRunId);
    /// <summary>
    /// Commit, Release, Defer and Abort each take the checkout id returned with an item by Dequeue,
    /// DequeueWorkflowRun or WaitForItem, so an item must be dequeued before any of them applies.
    /// </summary>
    void Commit(string checkoutId);
    void Release(string checkoutId);
    QueueDeferredItem Defer(string checkoutId, DateTimeOffset until, string reason = null);
    bool Abort(string checkoutId, string error = null);
    QueueItem Peek(string name);
    int Count(string name);
    int CountWorkflowRun(string name, string workflowRunId);
    IReadOnlyDictionary<string, int> CountByState(string name);
    void Clear(string name);
    IEnumerable<QueueItem> List(string name, int skip, int take);
    IEnumerable<QueueItem> ListWorkflowRun(string name, string workflowRunId, int skip, int take);
    IEnumerable<QueueItem> ListByState(string name, string state, int skip, int take);
    IEnumerable<string> GetQueueNames();
    IEnumerable<DeadLetterItem> GetDeadLetterItems(string name, int skip, int take);
    void RetryDeadLetterItem(string itemId);
    bool DeadLetterCheckedOutItem(string name, string checkoutId, QueueItem item, string reason);
    bool DeadLetterPendingItem(string name, QueueItem item, string reason);
    bool DeletePendingItem(string name, QueueItem item);
    QueueSchedulingStatus GetSchedulingStatus(string name);
    /// <summary>
    /// Asynchronous dequeue that waits up to timeoutMs, 30000 ms or 30 seconds by default, and can
    /// be cancelled through ct; its result has the same nullable tuple shape as Dequeue.
    /// </summary>
    Task<(string CheckoutId, QueueItem Item)?> WaitForItem(string name, int timeoutMs = 30000, string? strategy = null, CancellationToken ct = default);
}

#endregion
