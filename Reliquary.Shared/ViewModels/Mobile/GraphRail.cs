using Reliquary.Core.Dto;

namespace Reliquary.Shared.ViewModels.Mobile;

/// Turns a `GraphResponse` into the lane rows the native UIs share: the server lays
/// the DAG out on lanes (`GraphNodeInfo.Y`), so the layout here is pure presentation —
/// which lanes of other commits' edges cross each row.
public static class GraphRail
{
    public static IReadOnlyList<GraphRow> Layout(GraphResponse g)
    {
        // Higher X comes first, so rows run from the largest X down; equal X is ordered by lane.
        var rows = g.Nodes.OrderByDescending(n => n.X).ThenBy(n => n.Y).ToList();
        // Shas are assumed unique; a repeated sha maps to its last row.
        var rowOf = new Dictionary<string, int>(rows.Count);
        for (var i = 0; i < rows.Count; i++)
            rowOf[rows[i].Sha] = i;
        // A SortedSet keeps each row's crossing lanes left to right and merges edges sharing a
        // lane.
        var passing = new List<SortedSet<int>>(rows.Count);
        var outgoing = new List<List<int>>(rows.Count);
        var incoming = new bool[rows.Count];
        for (var i = 0; i < rows.Count; i++)
        {
            passing.Add([]);
            outgoing.Add([]);
        }

        // Each edge spans from its `To` row down to its `From` row, cutting every row in
        // between on the `From` node's lane; that lane also starts as the `To` row's
        // outgoing path and marks the `From` row as reached from above.
        foreach (var e in g.Edges)
        {
            // Edges naming a node outside this response, or not running downward (From above or at
            // To), are skipped.
            if (!rowOf.TryGetValue(e.From, out var from)
                || !rowOf.TryGetValue(e.To, out var to)
                || from <= to)
                continue;
            // The edge is drawn on the From node's lane, e.g. To at row 2, From at row 5 on lane
            // 1: row 2 gets outgoing 1, rows 3 and 4 get passing 1, row 5 is marked incoming.
            var lane = rows[from].Y;
            outgoing[to].Add(lane);
            incoming[from] = true;
            for (var i = to + 1; i < from; i++)
                passing[i].Add(lane);
        }

        // At least one lane, so an empty or zero count from the server still gives a drawable
        // width.
        var lanes = Math.Max(1, g.Lanes);
        var result = new List<GraphRow>(rows.Count);
        for (var i = 0; i < rows.Count; i++)
            result.Add(new GraphRow(rows[i], i, lanes, passing[i].ToList(), outgoing[i], incoming[i]));
        return result;
    }
}
