namespace Reliquary.Shared.ViewModels.Mobile;

/// One row of the revision graph as the native UIs draw it: the commit's diamond sits on
/// the lane its column `Y` names, and `Passing` names the lanes of other commits' edges
/// that cross this row.
public sealed class GraphRow
{
    /// <summary>
    /// Passing and Outgoing are kept as given; Layout passes Passing sorted ascending and without
    /// duplicates.
    /// </summary>
    public GraphRow(
        Reliquary.Core.Dto.GraphNodeInfo node,
        int index,
        int lanes,
        IReadOnlyList<int> passing,
        IReadOnlyList<int> outgoing,
        bool incoming)
    {
        Node = node;
        Index = index;
        Lanes = lanes;
        Passing = passing;
        Outgoing = outgoing;
        Incoming = incoming;
    }

    public Reliquary.Core.Dto.GraphNodeInfo Node { get; }

    /// Position in the laid-out list.
    public int Index { get; }

    /// Lane columns in the layout.
    public int Lanes { get; }

    /// This commit's lane (its column `Y`).
    public int Lane => Node.Y;

    /// Other commits' edges crossing this row: their lanes, left to right.
    public IReadOnlyList<int> Passing { get; }

    /// Lanes of the edges that leave this node's diamond down to a lower row.
    public IReadOnlyList<int> Outgoing { get; }

    /// An edge reaches this diamond from a row above.
    public bool Incoming { get; }

    /// <summary>
    /// Tip names joined with commas; empty when the commit carries no branch tips.
    /// </summary>
    public string Tips => string.Join(", ", Node.BranchTips);
    public bool HasTips => Node.BranchTips.Count > 0;
    /// <summary>
    /// Author and time as one subtitle line separated by a middle dot.
    /// </summary>
    public string Sub => $"{Node.AuthorName} · {Node.AuthorTime}";
}
