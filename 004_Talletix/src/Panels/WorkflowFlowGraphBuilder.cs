/*
 * Builds a graph showing how a workspace's triggers, tools and views reach scripts, how scripts
 * enqueue work into queues, and how queues feed workers, then places the nodes in columns. Build
 * is the only entry point: it adds nodes for the active workflow first, then workspace-global
 * nodes, with each Add method creating nodes through GetOrAddNode using IDs made from role, scope
 * and name, so repeated references merge into one node. Once all nodes exist, script usage
 * analysis and ledger evidence are added to tooltips and node properties. ComputeLayout runs last
 * because it needs the final set of nodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Talletix.Data;
using Talletix.Models;
using Talletix.Scripting;
using Talletix.Services;

namespace Talletix.Panels
{
    /// <summary>
    /// Scans the current workspace and builds a FlowGraph that visualizes
    /// the execution flow: triggers/tools/views -> scripts -> queues -> workers.
    ///
    /// Node IDs use the pattern:  {role}:{name}  (scope is "g" for workspace-global, "w" for workflow)
    ///   trigger:{scope}:{event}:{script}
    ///   worker:{scope}:{queueName}
    ///   view:{scope}:{viewName}
    ///   tool:{scope}:{toolName}
    ///   script:{absolutePath}   (lowercased)
    ///   queue:{queueName}       (lowercased)
    ///
    /// Stable IDs let nodes that are referenced more than once be deduplicated.
    /// </summary>
    public static class WorkflowFlowGraphBuilder
    {
        /// <summary>
        /// Build the full flow graph from current workspace state.
        /// </summary>
        public static FlowGraph Build(
            Workspace workspace,
            WorkflowDefinition activeWorkflow,
            string activeWorkflowPath,
            ScriptEventDispatcher eventDispatcher,
            IQueueWorkerService workerService,
            WorkspaceToolRegistry toolRegistry,
            Dictionary<string, QueueViewConfig> viewConfigs,
            WorkflowFlowLedgerEvidence ledgerEvidence = null)
        {
            // A null workspace returns an empty graph without ledger evidence attached, rather
            // than throwing.
            var graph = new FlowGraph();
            if (workspace == null) return graph;
            graph.LedgerEvidence = ledgerEvidence;

            // Holds only the workflow's script paths, so they can be merged with the workspace
            // scripts for the usage analysis further down.
            var scriptFiles = new List<string>();

            // ── Workflow-scoped nodes (only for active workflow) ──
            if (activeWorkflow != null && activeWorkflowPath != null)
            {
                // Workflow nodes are added before global ones. Trigger, worker, view and tool IDs
                // carry a "w" or "g" scope, so the same name in both scopes stays as two nodes.
                // Script and queue IDs carry no scope, so a script or queue used in both scopes
                // ends up as a single shared node.
                AddTriggers(graph, eventDispatcher?.WorkflowTriggers, activeWorkflowPath, isGlobal: false);
                AddWorkers(graph, workerService?.WorkflowDefinitions, activeWorkflowPath, isGlobal: false);
                AddViews(graph, workspace.GetWorkflowViewFiles(activeWorkflow.Name).ToList(), viewConfigs, activeWorkflowPath, isGlobal: false);
                AddTools(graph, toolRegistry?.WorkflowToolDefinitions, activeWorkflowPath, isGlobal: false);

                // Collect workflow script files
                var wfScripts = workspace.GetWorkflowScriptFiles(activeWorkflow.Name).ToList();
                scriptFiles.AddRange(wfScripts);
                // Passing the workflow folder as the base only affects how the scanned scripts are
                // resolved. The files in wfScripts are used as given.
                AddScriptQueueEdges(graph, wfScripts, activeWorkflowPath);
            }

            // ── Workspace-global nodes ──
            var wsScriptFiles = workspace.GetScriptFiles().ToList();

            // Global nodes use the workspace root both to resolve relative script paths and to
            // point nodes at its events.json, queues.json and tools.json.
            AddTriggers(graph, eventDispatcher?.GlobalTriggers, workspace.RootPath, isGlobal: true);
            AddWorkers(graph, workerService?.GlobalDefinitions, workspace.RootPath, isGlobal: true);
            AddViews(graph, workspace.GetViewFiles().ToList(), viewConfigs, workspace.RootPath, isGlobal: true);
            AddTools(graph, toolRegistry?.GlobalTools, workspace.RootPath, isGlobal: true);
            // AddScriptQueueEdges marks the scripts it creates as non-global. A workspace script
            // found only by this scan is therefore not flagged global unless a global trigger,
            // tool or view also refers to it.
            AddScriptQueueEdges(graph, wsScriptFiles, workspace.RootPath);

            // Null services are replaced with empty arrays and a null viewConfigs with an empty
            // dictionary. The analyzer therefore always receives collections, and it sees scripts
            // from both scopes together.
            var usage = ScriptUsageAnalyzer.Analyze(new ScriptUsageAnalysisInput
            {
                WorkspaceRootPath = workspace.RootPath,
                ActiveWorkflowPath = activeWorkflowPath,
                ScriptFiles = wsScriptFiles
                    .Concat(scriptFiles)
                    .ToList(),
                GlobalWorkers = workerService?.GlobalDefinitions ?? Array.Empty<WorkerPoolDefinition>(),
                WorkflowWorkers = workerService?.WorkflowDefinitions ?? Array.Empty<WorkerPoolDefinition>(),
                GlobalTriggers = eventDispatcher?.GlobalTriggers ?? Array.Empty<EventTrigger>(),
                WorkflowTriggers = eventDispatcher?.WorkflowTriggers ?? Array.Empty<EventTrigger>(),
                GlobalTools = toolRegistry?.GlobalTools ?? Array.Empty<WorkspaceToolDefinition>(),
                WorkflowTools = toolRegistry?.WorkflowToolDefinitions ?? Array.Empty<WorkspaceToolDefinition>(),
                ViewConfigs = viewConfigs ?? new Dictionary<string, QueueViewConfig>(),
                Catalogs = LoadScriptCatalogSources(workspace, activeWorkflowPath)
            });
            // Usage text is added only to script tooltips. Ledger evidence reads the "Queue:" line
            // from worker tooltips, so running usage first does not disturb that lookup.
            ApplyScriptUsage(graph, usage);
            ApplyLedgerEvidence(graph, ledgerEvidence);

            // ── Layout ──
            ComputeLayout(graph);

            return graph;
        }

        /// <summary>
        /// Collects at most two catalogs, the workspace root's scripts.json and, if a workflow path
        /// is set, the workflow's own. Each catalog uses its own folder as the base for its
        /// relative entries.
        /// </summary>
        private static IReadOnlyList<ScriptUsageCatalogSource> LoadScriptCatalogSources(Workspace workspace, string activeWorkflowPath)
        {
            var catalogs = new List<ScriptUsageCatalogSource>();

            AddScriptCatalogIfPresent(catalogs, System.IO.Path.Combine(workspace.RootPath, "scripts.json"), workspace.RootPath);
            if (!string.IsNullOrWhiteSpace(activeWorkflowPath))
            {
                AddScriptCatalogIfPresent(catalogs, System.IO.Path.Combine(activeWorkflowPath, "scripts.json"), activeWorkflowPath);
            }

            return catalogs;
        }

        /// <summary>
        /// Any exception while loading a catalog, such as a missing or malformed file, is swallowed
        /// and that catalog is skipped. A null result is skipped the same way.
        /// </summary>
        private static void AddScriptCatalogIfPresent(List<ScriptUsageCatalogSource> catalogs, string catalogPath, string basePath)
        {
            try
            {
                var catalog = ScriptUsageAnalyzer.LoadCatalogFile(catalogPath, basePath);
                if (catalog != null)
                    catalogs.Add(catalog);
            }
            catch
            {
                // Flow rendering continues without catalog data.
            }
        }

        // ── Add trigger nodes: trigger -> script ──
        private static void AddTriggers(FlowGraph graph, IReadOnlyList<EventTrigger> triggers, string basePath, bool isGlobal)
        {
            // A null list, either from an absent dispatcher or from no triggers, adds nothing.
            if (triggers == null) return;

            foreach (var t in triggers)
            {
                // The ID combines scope, event and script, so two triggers with the same event and
                // script in one scope share a node. The last trigger's tooltip wins, for example
                // when two url-match triggers with different patterns point at the same script.
                string triggerId = $"trigger:{(isGlobal ? "g" : "w")}:{t.Event}:{t.Script}";
                // Only url-match triggers that have a pattern get a second label line. A
                // 45-character pattern shows its first 29 characters followed by "…".
                string triggerLabel = t.Event == "url-match" && t.Pattern != null
                    ? t.Event + "\n" + Truncate(t.Pattern, 30)
                    : t.Event;
                var triggerNode = graph.GetOrAddNode(triggerId, FlowNodeType.Trigger, triggerLabel);
                triggerNode.Tooltip = t.Event == "url-match" ? "Pattern: " + t.Pattern : t.Event;
                triggerNode.FilePath = System.IO.Path.Combine(basePath, "events.json");
                triggerNode.IsGlobal = isGlobal;

                // Resolve script path
                string scriptAbsPath = System.IO.Path.GetFullPath(
                    System.IO.Path.Combine(basePath, t.Script));
                // GetFullPath normalizes the combined path, so "./a.js" and "a.js" under the same
                // base resolve to one script ID.
                var scriptNode = GetOrAddScriptNode(graph, scriptAbsPath, basePath, isGlobal);

                graph.AddEdge(triggerNode, scriptNode);

                // external-queue: also add the source script node
                if (t.Event == "external-queue" && !string.IsNullOrEmpty(t.Source))
                {
                    // An external-queue trigger that names a Source also links to that source
                    // script, giving the trigger two outgoing edges.
                    string sourceScriptAbs = System.IO.Path.GetFullPath(
                        System.IO.Path.Combine(basePath, t.Source));
                    var sourceNode = GetOrAddScriptNode(graph, sourceScriptAbs, basePath, isGlobal);
                    graph.AddEdge(triggerNode, sourceNode);
                }
            }
        }

        // ── Add worker nodes: queue -> worker ──
        private static void AddWorkers(FlowGraph graph, IReadOnlyList<WorkerPoolDefinition> definitions, string basePath, bool isGlobal)
        {
            if (definitions == null) return;

            foreach (var def in definitions)
            {
                // The label shows only the worker script's file name, while the tooltip keeps the
                // configured relative path.
                string workerScriptName = System.IO.Path.GetFileName(def.Script);
                // Worker IDs are keyed by queue, not by script. Two definitions for the same queue
                // in one scope merge into one node, and the later definition's tooltip is kept.
                string workerId = $"worker:{(isGlobal ? "g" : "w")}:{def.Queue}";
                var workerNode = graph.GetOrAddNode(workerId, FlowNodeType.Worker,
                    "Worker\n" + workerScriptName);
                // ExtractWorkerQueueName reads the "Queue:" line back out of this text to attach
                // ledger evidence. Both this tooltip and the missing-script variant must keep that
                // line.
                workerNode.Tooltip = $"Queue: {def.Queue}\nConcurrency: {def.Concurrency}\nScript: {def.Script}";
                workerNode.FilePath = System.IO.Path.Combine(basePath, "queues.json");
                workerNode.IsGlobal = isGlobal;

                // Check for missing script file
                string scriptAbsPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(basePath, def.Script));
                // Existence is checked on the resolved absolute path. When the file is absent, the
                // tooltip is rewritten so the not-found message comes first.
                if (!System.IO.File.Exists(scriptAbsPath))
                {
                    workerNode.IsMissing = true;
                    workerNode.Tooltip = $"Script not found: {def.Script}\nQueue: {def.Queue}\nConcurrency: {def.Concurrency}";
                }

                // Queue -> Worker edge
                var queueNode = GetOrAddQueueNode(graph, def.Queue);
                // Queue IDs are lowercased, so this queue node is the same node that script
                // enqueue scans point to.
                graph.AddEdge(queueNode, workerNode);
            }
        }

        // ── Add view nodes: view -> queue, view -> script ──
        private static void AddViews(FlowGraph graph, List<string> viewFiles, Dictionary<string, QueueViewConfig> viewConfigs, string basePath, bool isGlobal)
        {
            foreach (var viewPath in viewFiles)
            {
                // The file name without its extension serves as both the node ID and the lookup
                // key into viewConfigs. Files like "a.json" and "a.xml" in one scope would share a
                // node.
                string viewName = System.IO.Path.GetFileNameWithoutExtension(viewPath);
                string viewId = $"view:{(isGlobal ? "g" : "w")}:{viewName}";
                var viewNode = graph.GetOrAddNode(viewId, FlowNodeType.View, viewName);
                viewNode.Tooltip = "View: " + viewName;
                viewNode.FilePath = viewPath;
                viewNode.IsGlobal = isGlobal;

                // A view with no matching config still appears, as a node with no edges.
                if (viewConfigs != null && viewConfigs.TryGetValue(viewName, out var config))
                {
                    // Default queue
                    if (!string.IsNullOrEmpty(config.DefaultQueue))
                    {
                        var queueNode = GetOrAddQueueNode(graph, config.DefaultQueue);
                        graph.AddEdge(viewNode, queueNode);
                    }

                    // View actions with script targets
                    foreach (var action in config.Actions
                        .Concat(config.Review?.Buttons ?? Enumerable.Empty<QueueViewAction>()))
                    {
                        // Actions and review buttons are treated alike, and entries without a
                        // script are skipped. A relative script resolves against the config's own
                        // BasePath when one is set, otherwise against the scope's base.
                        if (!string.IsNullOrEmpty(action.Script))
                        {
                            string scriptAbs = System.IO.Path.GetFullPath(
                                System.IO.Path.Combine(config.BasePath ?? basePath, action.Script));
                            var scriptNode = GetOrAddScriptNode(graph, scriptAbs, basePath, isGlobal);
                            graph.AddEdge(viewNode, scriptNode);
                        }
                    }
                }
            }
        }

        // ── Add tool nodes: tool -> script ──
        private static void AddTools(FlowGraph graph, IReadOnlyList<WorkspaceToolDefinition> tools, string basePath, bool isGlobal)
        {
            if (tools == null) return;

            foreach (var tool in tools)
            {
                // Tool IDs are keyed by name, so tools with the same name in one scope merge and
                // the later description wins.
                string toolId = $"tool:{(isGlobal ? "g" : "w")}:{tool.Name}";
                var toolNode = graph.GetOrAddNode(toolId, FlowNodeType.Tool, tool.Name);
                toolNode.Tooltip = "Tool: " + tool.Name + "\n" + tool.Description;
                toolNode.FilePath = System.IO.Path.Combine(basePath, "tools.json");
                toolNode.IsGlobal = isGlobal;

                // A tool without a script appears as a standalone node.
                if (!string.IsNullOrEmpty(tool.Script))
                {
                    string scriptAbs = System.IO.Path.GetFullPath(
                        System.IO.Path.Combine(tool.BasePath ?? basePath, tool.Script));
                    var scriptNode = GetOrAddScriptNode(graph, scriptAbs, basePath, isGlobal);
                    graph.AddEdge(toolNode, scriptNode);
                }
            }
        }

        // ── Scan script files for queue.enqueue() calls → script -> queue edges ──
        private static readonly Regex EnqueueRegex = new Regex(
            @"g\.queue\.enqueue\s*\(\s*[""'](\w+)[""']",
            RegexOptions.Compiled);

        /// <summary>
        /// EnqueueRegex only matches a quoted word-character name as the first argument.
        /// g.queue.enqueue("orders", x) yields "orders", while a variable argument or a name like
        /// "my-queue" is not matched. The scan is plain text, so matching calls inside script
        /// comments also produce edges.
        /// </summary>
        private static void AddScriptQueueEdges(FlowGraph graph, List<string> scriptFiles, string basePath)
        {
            foreach (var scriptPath in scriptFiles)
            {
                try
                {
                    // Missing files are skipped, and read errors fall through to the empty catch,
                    // so one bad file never stops the scan.
                    if (!System.IO.File.Exists(scriptPath)) continue;
                    string content = System.IO.File.ReadAllText(scriptPath);
                    var matches = EnqueueRegex.Matches(content);
                    // A script node is created only when there is at least one match. Scripts with
                    // no enqueue calls and no other references never appear in the graph.
                    if (matches.Count > 0)
                    {
                        var scriptNode = GetOrAddScriptNode(graph, scriptPath, basePath, false);
                        foreach (System.Text.RegularExpressions.Match m in matches)
                        {
                            string queueName = m.Groups[1].Value;
                            var queueNode = GetOrAddQueueNode(graph, queueName);
                            graph.AddEdge(scriptNode, queueNode);
                        }
                    }
                }
                catch { /* non-fatal */ }
            }
        }

        // ── Node factories (normalize IDs for deduplication) ──

        private static FlowNode GetOrAddScriptNode(FlowGraph graph, string absolutePath, string basePath, bool isGlobal)
        {
            // Normalize to lowercase for ID matching (Windows paths are case-insensitive)
            string id = "script:" + absolutePath.ToLowerInvariant();

            // Short label: just filename
            string label = System.IO.Path.GetFileName(absolutePath);

            // Lowercasing makes C:\A.js and c:\a.js one node. FilePath is overwritten on every
            // call, so it keeps the casing of the most recent reference.
            var node = graph.GetOrAddNode(id, FlowNodeType.Script, label);
            node.FilePath = absolutePath;
            // Once any reference marks a script global, it stays global. Later workflow or scan
            // references cannot reset it.
            if (!node.IsGlobal) node.IsGlobal = isGlobal; // global wins
            // The tooltip is only set for missing files. Existing scripts keep whatever tooltip
            // they had, often none, until usage text is added.
            if (!System.IO.File.Exists(absolutePath))
            {
                node.IsMissing = true;
                node.Tooltip = "File not found: " + absolutePath;
            }
            return node;
        }

        private static FlowNode GetOrAddQueueNode(FlowGraph graph, string queueName)
        {
            // "Orders" and "orders" share one node. The tooltip is rewritten on each call with the
            // casing of the latest reference.
            string id = "queue:" + queueName.ToLowerInvariant();
            var node = graph.GetOrAddNode(id, FlowNodeType.Queue, queueName);
            node.Tooltip = "Queue: " + queueName;
            return node;
        }

        private static void ApplyLedgerEvidence(FlowGraph graph, WorkflowFlowLedgerEvidence evidence)
        {
            if (evidence == null) return;

            foreach (var node in graph.Nodes)
            {
                // Queue nodes use their label as the evidence key, and worker nodes use the name
                // parsed from their tooltip. Every other node type gets null and is skipped.
                string queueName = node.Type == FlowNodeType.Queue
                    ? node.Label
                    : node.Type == FlowNodeType.Worker
                        ? ExtractWorkerQueueName(node.Tooltip)
                        : null;

                if (queueName != null && evidence.Queues.TryGetValue(queueName, out var queueEvidence))
                    node.LedgerEvidence = queueEvidence;
            }
        }

        private static void ApplyScriptUsage(FlowGraph graph, IReadOnlyDictionary<string, ScriptUsageInfo> usage)
        {
            // Only script nodes are considered, and GetOrAddScriptNode always sets their FilePath.
            foreach (var node in graph.Nodes.Where(node => node.Type == FlowNodeType.Script && !string.IsNullOrWhiteSpace(node.FilePath)))
            {
                var info = ScriptUsageAnalyzer.GetInfo(usage, node.FilePath);
                // Scripts the analyzer assigns no roles to keep their tooltip unchanged.
                if (info == null || info.Roles.Count == 0) continue;

                var usageLine = "Usage: " + info.BadgeText;
                if (!string.IsNullOrWhiteSpace(info.TooltipText))
                    usageLine += "\n" + info.TooltipText;

                // Usage text is appended after a blank line, for example a missing-file message
                // followed by "\n\nUsage: …". A script with no tooltip gets the usage text alone.
                node.Tooltip = string.IsNullOrWhiteSpace(node.Tooltip)
                    ? usageLine
                    : node.Tooltip + "\n\n" + usageLine;
            }
        }

        /// <summary>
        /// Returns the trimmed text after the first line starting with "Queue:", ignoring case. For
        /// "Queue: orders\nConcurrency: 2" it returns "orders"; with no such line it returns null.
        /// </summary>
        private static string ExtractWorkerQueueName(string tooltip)
        {
            if (string.IsNullOrWhiteSpace(tooltip))
                return null;

            foreach (var line in tooltip.Split('\n'))
            {
                if (line.StartsWith("Queue:", StringComparison.OrdinalIgnoreCase))
                    return line.Substring("Queue:".Length).Trim();
            }

            return null;
        }

        // ── Helpers ──

        private static string Truncate(string s, int max) => s.Length > max ? s.Substring(0, max - 1) + "…" : s;

        // ── Layout: 4 columns (triggers+tools+views | scripts | queues | workers) ──
        private static void ComputeLayout(FlowGraph graph)
        {
            // An empty graph gets no layout.
            if (graph.Nodes.Count == 0) return;

            // Assign columns by type
            var colMap = new Dictionary<FlowNodeType, int>
            {
                { FlowNodeType.Trigger, 0 },
                { FlowNodeType.Tool, 0 },
                { FlowNodeType.View, 0 },
                { FlowNodeType.Script, 1 },
                { FlowNodeType.Queue, 2 },
                { FlowNodeType.Worker, 3 },
            };

            // Group by column
            var columns = new Dictionary<int, List<FlowNode>>();
            foreach (var node in graph.Nodes)
            {
                // Every node type must be present in colMap, because the indexer throws for a
                // missing key.
                int col = colMap[node.Type];
                if (!columns.ContainsKey(col)) columns[col] = new List<FlowNode>();
                columns[col].Add(node);
            }

            // Sort each column: workflow-specific first, then workspace-global, each group by type then label
            foreach (var col in columns.Values)
                col.Sort((a, b) =>
                {
                    // False sorts before true, so workflow nodes come first. Ordering by type then
                    // matters only in column 0, where triggers, tools and views are grouped by
                    // their enum order.
                    int globalCmp = a.IsGlobal.CompareTo(b.IsGlobal); // false < true → workflow first
                    if (globalCmp != 0) return globalCmp;
                    // within the same scope group, sort by type then label
                    int typeCmp = a.Type.CompareTo(b.Type);
                    if (typeCmp != 0) return typeCmp;
                    return string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase);
                });

            const double colWidth = 190;
            const double rowHeight = 64;
            const double padding = 20;

            // X comes from the column index, not from how many columns exist. With no scripts at
            // all, queues still sit at x = 20 + 2 × 190 = 400, leaving a gap.
            foreach (var kvp in columns.Keys.OrderBy(k => k).ToList())
            {
                var nodes = columns[kvp];
                double x = padding + kvp * colWidth;
                for (int i = 0; i < nodes.Count; i++)
                {
                    nodes[i].X = x;
                    // Rows are 64 apart from a top padding of 20, so the third node in a column (i
                    // = 2) sits at y = 148.
                    nodes[i].Y = padding + i * rowHeight;
                }
            }
        }
    }
}
