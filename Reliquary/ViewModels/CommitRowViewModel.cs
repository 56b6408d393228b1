/*
 * Exposes a GraphNode's fields as display strings for one row of commit history, with the lane
 * taken from the node's Y.
 */
using Reliquary.Core.Git;

namespace Reliquary.ViewModels;

/// Строка истории коммитов.
public sealed class CommitRowViewModel
{
    public GraphNode Node { get; }

    public CommitRowViewModel(GraphNode n) => Node = n;

    public string Sha => Node.Sha;
    public string ShortSha => Node.Sha.Length > 9 ? Node.Sha[..9] : Node.Sha;
    public int Lane => Node.Y;
    public string Subject => Node.Subject;
    public string Author => Node.AuthorName;

    /// <summary>
    /// A default timestamp shows blank instead of a formatted default date.
    /// </summary>
    public string When => Node.AuthorTime == default
        ? ""
        : Node.AuthorTime.LocalDateTime.ToString("yyyy-MM-dd HH:mm");

    public string Tips => Node.BranchTips.Count == 0 ? "" : string.Join(", ", Node.BranchTips);
    public bool HasTips => Node.BranchTips.Count > 0;
}
