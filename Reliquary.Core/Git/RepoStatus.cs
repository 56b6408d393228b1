/*
 * Immutable records carrying parsed repository status: per-file changes split into staged,
 * unstaged and untracked lists, plus branch metadata.
 */
namespace Reliquary.Core.Git;

public sealed record FileChange(string Path, ChangeKind Kind, char X, char Y, string? OrigPath = null)
{
    /// <summary>"старый → новый" for renames, path otherwise.</summary>
    public string Display => OrigPath is not null ? $"{OrigPath} → {Path}" : Path;
}

public sealed record RepoStatus(
    string? Branch,
    string? Upstream,
    int Ahead,
    int Behind,
    bool Detached,
    IReadOnlyList<FileChange> Staged,
    IReadOnlyList<FileChange> Unstaged,
    IReadOnlyList<FileChange> Untracked)
{
    public int StagedCount => Staged.Count;
    /// <summary>
    /// True only when all three change lists are empty; ahead/behind counts and detached state
    /// don't affect it.
    /// </summary>
    public bool Clean => Staged.Count == 0 && Unstaged.Count == 0 && Untracked.Count == 0;
}

public sealed record BranchInfo(string Name, bool IsCurrent, bool IsRemote, string? Target);
