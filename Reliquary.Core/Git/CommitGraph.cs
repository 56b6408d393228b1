namespace Reliquary.Core.Git;

/// <summary>
/// Topological layout for an SVG commit graph (GitHub-Desktop style): newest at the
/// top, each lane a column, children above parents. Pure functions over `git log`
/// output — the renderer just draws the nodes and edges.
/// </summary>
public static class CommitGraph
{
    public const int Window = 200;

    private sealed record Row(string Sha, List<string> Parents, string Subject, string Author, DateTimeOffset Time);

    public static CommitGraphResult Build(string logOutput, IReadOnlyDictionary<string, List<string>> tips)
    {
        var rows = Parse(logOutput);
        if (rows.Count == 0) return new CommitGraphResult([], [], 0, false);

        // Only the first Window rows are laid out; truncated tells the caller older history was
        // cut off, e.g. 250 parsed rows keep 200.
        var truncated = rows.Count > Window;
        if (truncated) rows = rows.Take(Window).ToList();

        var inWindow = rows.Select(r => r.Sha).ToHashSet();
        var bySha = rows.ToDictionary(r => r.Sha);

        // Longest path down to a non-window parent: y for a topological sort where children sit above.
        var depth = new Dictionary<string, int>();
        // Parents outside the window count as depth -1, so a commit whose parents are all outside
        // or absent gets Y 0 and each child gets one more than its deepest in-window parent.
        int Depth(string sha)
        {
            if (depth.TryGetValue(sha, out var d)) return d;
            // Setting 0 before recursing means a repeated visit to the same sha returns at once
            // instead of recursing without end.
            depth[sha] = 0; // refined after recursion (guards against cycles, which git log can't emit anyway)
            var best = -1;
            if (bySha.TryGetValue(sha, out var r))
                foreach (var p in r.Parents)
                    if (inWindow.Contains(p)) best = Math.Max(best, Depth(p));
            return depth[sha] = best + 1;
        }
        foreach (var r in rows) Depth(r.Sha);

        // Lane assignment: each commit sits in the lane that carries it; the first parent inherits
        // that lane, additional parents are added to the lowest free lane. Reusing lanes after a
        // line ends keeps the width tight.
        var laneOwner = new List<string?>();
        // Linear scan; a sha is held by at most one lane because parents already owned are skipped
        // below.
        int OwnedLane(string sha)
        {
            for (int i = 0; i < laneOwner.Count; i++) if (laneOwner[i] == sha) return i;
            return -1;
        }
        // Returns the first null slot, growing the list only when every lane is occupied, so lane
        // indices stay dense from 0.
        int LowestFree()
        {
            for (int i = 0; i < laneOwner.Count; i++) if (laneOwner[i] == null) return i;
            laneOwner.Add(null);
            return laneOwner.Count - 1;
        }
        bool AlreadyOwned(string sha) => OwnedLane(sha) >= 0;
        var lane = new Dictionary<string, int>();
        foreach (var r in rows)
        {
            // Release our slot BEFORE picking this commit's lane: LowestFree() would otherwise see
            // it as this row's own parent-holder and reinherit it, conflating a branch's start with
            // its child lane and inflating the graph width (the "two slots" effect).
            var l = OwnedLane(r.Sha);
            // A commit nobody reserved starts a new line in the lowest free lane.
            if (l >= 0) laneOwner[l] = null; else l = LowestFree();
            lane[r.Sha] = l;
            var firstInherited = false;
            foreach (var p in r.Parents)
            {
                // Parents outside the window get no lane, and a parent already carried by another
                // lane keeps that lane, so merges join an existing line.
                if (!inWindow.Contains(p) || AlreadyOwned(p)) continue;
                if (!firstInherited)
                {
                    laneOwner[l] = p; // child's own lane carries the first parent straight through
                    firstInherited = true;
                }
                else laneOwner[LowestFree()] = p;
            }
        }
        // Lane count is the highest assigned index plus one; with no rows this would be 1, but
        // empty input returns earlier.
        var maxLane = lane.Values.DefaultIfEmpty(0).Max();

        var nodes = new List<GraphNode>();
        var edges = new List<GraphEdge>();
        foreach (var r in rows)
        {
            nodes.Add(new GraphNode(r.Sha, r.Parents, r.Subject, r.Author, r.Time,
                depth[r.Sha], lane[r.Sha], tips.TryGetValue(r.Sha, out var t) ? t : []));
            foreach (var p in r.Parents)
                if (inWindow.Contains(p)) edges.Add(new GraphEdge(p, r.Sha));
        }

        // Nodes leave sorted by lane, then depth, not in log order.
        nodes = nodes.OrderBy(n => n.X).ThenBy(n => n.Y).ToList();
        return new CommitGraphResult(nodes, edges, maxLane + 1, truncated);
    }

    private static List<Row> Parse(string s)
    {
        var rows = new List<Row>();
        // Each commit is one line with fields split by NUL: sha, space-separated parents, subject,
        // author, time.
        foreach (var line in s.Split('\n'))
        {
            if (line.Length == 0) continue;
            var parts = line.Split('\0');
            // Lines with fewer than five fields are dropped rather than failing the whole parse.
            if (parts.Length < 5) continue;
            var parents = parts[1].Trim().Length == 0
                ? [] : parts[1].Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
            // An unparseable time leaves the default DateTimeOffset instead of skipping the
            // commit.
            DateTimeOffset.TryParse(parts[4], System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var t);
            rows.Add(new Row(parts[0], parents, parts[2], parts[3], t));
        }
        return rows;
    }
}
