/*
 * Shows one commit: the constructor starts loading its detail, and each changed file becomes a
 * CommitFileRow. A row fetches its own diff only when it is first expanded, and keeps it
 * afterwards. LoadAsync replaces the whole Files list on each run. It then raises change notices
 * for Meta, HasBody, Truncated and HasDetail, because they are computed from Detail rather than
 * stored.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Reliquary.Core.Dto;
using Reliquary.Shared.Text;

namespace Reliquary.Shared.ViewModels.Mobile;

/// <summary>One changed file of a commit, with its own diff fetched on demand.</summary>
public sealed partial class CommitFileRow : ObservableObject
{
    [ObservableProperty]
    private bool _expanded;

    public CommitFileInfo Info { get; }
    public ObservableCollection<DiffLineInfo> Lines { get; } = new();

    public CommitFileRow(CommitFileInfo info) => Info = info;

    /// <summary>
    /// Status letters not listed here, "M" among them, fall through to "•"; for example "R" shows
    /// "→".
    /// </summary>
    public string Glyph => Info.Status switch
    {
        "A" => "+",
        "D" => "−",
        "R" => "→",
        "C" => "⧉",
        "T" => "T",
        _ => "•",
    };

    /// <summary>
    /// The "old → new" form appears only when OldPath has text; a null or empty OldPath shows Path
    /// alone.
    /// </summary>
    public string Label => Info.OldPath is { Length: > 0 } old ? $"{old} → {Info.Path}" : Info.Path;

    /// <summary>
    /// Binary is checked first, so a binary file reads "двоичный" whatever HasDiff says.
    /// </summary>
    public string Counts => Info.Binary ? "двоичный" : Info.HasDiff ? $"+{Info.Additions} −{Info.Deletions}" : "дифф не показан";

    public bool CanExpand => Info.HasDiff;

    public bool IsAdded => Info.Status == "A";
    public bool IsDeleted => Info.Status == "D";
    public bool IsModified => Info.Status is "M" or "T";
    public bool Loaded { get; private set; }

    /// <summary>
    /// Replaces any earlier lines and sets Loaded, even for an empty list, so ToggleAsync never
    /// fetches that file's diff again.
    /// </summary>
    public void SetDiff(IReadOnlyList<DiffLineInfo> lines)
    {
        Lines.Clear();
        foreach (var line in lines)
            Lines.Add(line);
        Loaded = true;
    }
}

public sealed partial class RepoCommitPageViewModel : RepoPageBase
{
    [ObservableProperty]
    private CommitDetail? _detail;

    public string Sha { get; }
    /// <summary>
    /// Keeps the first 10 characters; a SHA of 10 or fewer is returned unchanged.
    /// </summary>
    public string ShortSha => Sha.Length <= 10 ? Sha : Sha[..10];

    public ObservableCollection<CommitFileRow> Files { get; } = new();

    public RepoCommitPageViewModel(MobileShellViewModel shell, RepoInfo repo, string sha) : base(shell, repo)
    {
        Sha = sha;
        // The returned task is discarded, so the constructor returns before Detail or Files are
        // filled.
        _ = LoadCommand.ExecuteAsync(null);
    }

    public string Meta => Detail is null ? "" : $"{Detail.AuthorName} · {Detail.AuthorTime}{(Detail.IsMerge ? " · слияние" : "")}";

    public bool HasBody => !string.IsNullOrEmpty(Detail?.Body);

    public bool Truncated => Detail?.Truncated == true;

    public bool HasDetail => Detail is not null;

    [RelayCommand]
    public Task LoadAsync() => RunGuarded(async () =>
    {
        using var client = Client();
        Detail = await client.CommitAsync(Repo.OwnerLogin, Repo.Name, Sha);
        Files.Clear();
        foreach (var file in Detail.Files)
            Files.Add(new CommitFileRow(file));

        // Detail was set before Files was refilled, so these notices come last, when both are
        // consistent.
        OnPropertyChanged(nameof(Meta));
        OnPropertyChanged(nameof(HasBody));
        OnPropertyChanged(nameof(Truncated));
        OnPropertyChanged(nameof(HasDetail));
    });

    [RelayCommand]
    public Task ToggleAsync(CommitFileRow row) => RunGuarded(async () =>
    {
        if (!row.CanExpand)
            return;                                                                      // binary or too big — nothing readable to show

        // Each file's diff is fetched the first time it is shown and kept for later toggles.
        if (!row.Loaded)
        {
            using var client = Client();
            var diff = await client.CommitDiffAsync(Repo.OwnerLogin, Repo.Name, Sha, row.Info.Path);
            // A binary diff still goes through SetDiff with no lines, so the row counts as loaded
            // and is not refetched.
            row.SetDiff(diff.Binary ? Array.Empty<DiffLineInfo>() : DiffLines.Classify(diff.Text));
        }

        // Runs after the fetch, so the first tap both loads and opens the diff; if the fetch
        // throws, Expanded stays as it was.
        row.Expanded = !row.Expanded;
    });

    /// <summary>The tree of this exact commit, rather than of whichever branch it happens to be on.</summary>
    [RelayCommand]
    public void OpenTree() => Shell.Nav.Push(new RepoTreePageViewModel(Shell, Repo, Sha, ""));
}
