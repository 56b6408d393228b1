/*
 * Wraps a BranchInfo for binding in a branch list; ShortTarget keeps the first 9 characters of the
 * target, and shorter targets are shown whole.
 */
using Reliquary.Core.Git;

namespace Reliquary.ViewModels;

/// Строка списка веток.
public sealed class BranchRowViewModel
{
    public BranchInfo Info { get; }

    public BranchRowViewModel(BranchInfo i) => Info = i;

    public string Name => Info.Name;
    public bool IsCurrent => Info.IsCurrent;
    public bool IsRemote => Info.IsRemote;

    public string ShortTarget => Info.Target.Length > 9 ? Info.Target[..9] : Info.Target;
}
