/*
 * Keeps a graph of flow nodes and directed edges. Nodes are looked up by id without regard to case
 * through a private map that stays in step with the public node list. Edges are skipped when the
 * same pair of node objects is already linked. X and Y are filled in later by layout code.
 */
using System.Collections.Generic;
using System.Linq;
using Talletix.Data;

namespace Talletix.Panels;

public class FlowNode
{
    public string Id { get; }
    public FlowNodeType Type { get; }
    public string Label { get; }
    public string? Tooltip { get; set; }
    public string? FilePath { get; set; }
    public bool IsGlobal { get; set; }
    public bool IsMissing { get; set; }
    public WorkflowFlowQueueEvidence? LedgerEvidence { get; set; }

    // Layout positions (set during layout)
    public double X { get; set; }
    public double Y { get; set; }

    public FlowNode(string id, FlowNodeType type, string label)
    {
        Id = id;
        Type = type;
        Label = label;
    }
}

public class FlowEdge
{
    public FlowNode From { get; }
    public FlowNode To { get; }

    public FlowEdge(FlowNode from, FlowNode to)
    {
        From = from;
        To = to;
    }
}

public class FlowGraph
{
    public WorkflowFlowLedgerEvidence? LedgerEvidence { get; set; }

    public List<FlowNode> Nodes { get; } = [];
    public List<FlowEdge> Edges { get; } = [];

    /// <summary>
    /// Ids that differ only in case, such as "Step" and "step", map to one node.
    /// </summary>
    private readonly Dictionary<string, FlowNode> _nodeMap = new(StringComparer.OrdinalIgnoreCase);

    public FlowNode GetOrAddNode(string id, FlowNodeType type, string label)
    {
        // The first call for an id decides its type and label; later calls with the same id get
        // that node back unchanged, whatever type or label they pass.
        if (_nodeMap.TryGetValue(id, out var existing))
            return existing;

        var node = new FlowNode(id, type, label);
        Nodes.Add(node);
        _nodeMap[id] = node;
        return node;
    }

    public void AddEdge(FlowNode from, FlowNode to)
    {
        // Each call scans every edge and compares node references, so the same pair added twice
        // gives one edge while A→B and B→A stay separate.
        if (!Edges.Any(e => e.From == from && e.To == to))
            Edges.Add(new FlowEdge(from, to));
    }
}
