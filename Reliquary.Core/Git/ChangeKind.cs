namespace Reliquary.Core.Git;

/// <summary>Which side of the index a change is on. A file changed on both sides produces two records.</summary>
public enum ChangeKind
{
    Staged,
    Unstaged,
    /// <summary>
    /// Untracked files come only as this kind, never paired with Staged or Unstaged.
    /// </summary>
    Untracked,
}
