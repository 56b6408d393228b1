/*
 * Lists a revision's commits in pages of PageSize. The constructor requests the first page, and
 * each LoadMoreAsync call appends the next page. It asks from offset _skip and then advances that
 * offset by the number of commits received.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Reliquary.Core.Dto;

namespace Reliquary.Shared.ViewModels.Mobile;

/// <summary>
/// The commits of one revision, loaded a page at a time; each further page is requested on demand.
/// </summary>
public sealed partial class RepoHistoryPageViewModel : RepoPageBase
{
    public const int PageSize = 50;

    [ObservableProperty]
    private bool _hasMore;

    /// <summary>
    /// Number of commits already appended, used as the server offset for the next page.
    /// </summary>
    private int _skip;

    public string Rev { get; }

    public ObservableCollection<CommitInfo> Commits { get; } = new();

    public RepoHistoryPageViewModel(MobileShellViewModel shell, RepoInfo repo, string rev) : base(shell, repo)
    {
        Rev = rev;
        _ = LoadMoreCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    public Task LoadMoreAsync() => RunGuarded(async () =>
    {
        using var client = Client();
        var page = await client.CommitsAsync(Repo.OwnerLogin, Repo.Name, Rev, _skip, PageSize);

        foreach (var commit in page)
            Commits.Add(commit);

        _skip += page.Count;
        // A short page ends paging: for 120 commits the pages are 50, 50 and 20. With exactly 100,
        // the second page is full, so one more call returns 0 and sets HasMore false.
        HasMore = page.Count == PageSize;
    });

    [RelayCommand]
    public void Open(CommitInfo commit) => Shell.Nav.Push(new RepoCommitPageViewModel(Shell, Repo, commit.Sha));
}
