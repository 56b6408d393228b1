/*
 * Immutable records carrying commit metadata, a positioned commit graph of nodes and SHA-to-SHA
 * edges, and per-file changes bundled into a commit card.
 */
namespace Reliquary.Core.Git;

public sealed record CommitInfo(
    string Sha,
    string AuthorName,
    string AuthorEmail,
    string Subject,
    string Body,
    DateTimeOffset AuthorTime,
    IReadOnlyList<string> Parents)
{
    /// <summary>
    /// A 40-character SHA yields its first 10 characters, while a SHA of 10 or fewer characters is
    /// returned whole, so slicing never runs past the end.
    /// </summary>
    public string ShortSha => Sha.Length <= 10 ? Sha : Sha[..10];
}

public sealed record GraphNode(
    string Sha,
    IReadOnlyList<string> Parents,
    string Subject,
    string AuthorName,
    DateTimeOffset AuthorTime,
    int X,
    int Y,
    IReadOnlyList<string> BranchTips);

public sealed record GraphEdge(string FromSha, string ToSha);

public sealed record CommitGraphResult(
    IReadOnlyList<GraphNode> Nodes,
    IReadOnlyList<GraphEdge> Edges,
    int Lanes,
    bool HasOlder);

public sealed record CommitFileChange(
    string Path,
    string? OldPath,
    char Status,
    bool Binary,
    string DiffText);

public sealed record CommitCard(
    CommitInfo Commit,
    IReadOnlyList<CommitFileChange> Files,
    bool IsMerge);
