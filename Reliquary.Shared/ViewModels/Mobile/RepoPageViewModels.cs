/*
 * Three read-only pages for one repository: a filtered pull request list, a pull request detail
 * and an issue detail. Each constructor starts LoadCommand without awaiting it, so a page begins
 * fetching as soon as it is created. Every load runs inside RunGuarded with a short-lived client.
 * It clears the page's collections and refills them from the response, then raises change
 * notifications for the computed labels that depend on the loaded data. The open actions push new
 * pages onto Shell.Nav, and those pages load themselves the same way.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Reliquary.Core;
using Reliquary.Core.Dto;
using Reliquary.Shared.Text;

namespace Reliquary.Shared.ViewModels.Mobile;

// Read-only-страницы репозитория во вкладке «Репозитории»: pull
// requests с деталью и issues с комментариями — чтение по серверу активного
// аккаунта. Как и страницы коммитов (<see cref="RepoHistoryPageViewModel"/>,
// <see cref="RepoCommitPageViewModel"/>), навигируются через общий
// <see cref="NavigationStack"/>.

/// <summary>Pull requests репозитория: фильтр открытые/влитые/закрытые/все,
/// список с переходом к <see cref="RepoPullPageViewModel"/>.</summary>
public sealed partial class RepoPullsPageViewModel : RepoPageBase
{
    /// <summary>
    /// Holds "open", "merged", "closed" or "all". StateLabel maps any other value to the open
    /// label.
    /// </summary>
    [ObservableProperty] private string _state = "open";

    public ObservableCollection<PullInfo> Pulls { get; } = new();

    public string StateLabel => State switch { "closed" => "закрытые", "merged" => "влитые", "all" => "все", _ => "открытые" };

    public RepoPullsPageViewModel(MobileShellViewModel shell, RepoInfo repo) : base(shell, repo) => LoadCommand.ExecuteAsync(null);

    [RelayCommand]
    public Task LoadAsync() => RunGuarded(async () =>
    {
        using var client = Client();
        // Captured before the await so the check after it can tell whether State changed while
        // this request was in flight.
        var state = State;
        // "all" is sent as a null filter; every other state is passed through as-is.
        var pulls = await client.PullsAsync(Repo.OwnerLogin, Repo.Name, state == "all" ? null : state);
        // A later pick has started its own load meanwhile; that answer is the one to show.
        if (state != State) return;
        Pulls.Clear();
        foreach (var pull in pulls)
        {
            Pulls.Add(pull);
        }
        // State's own notification does not cover StateLabel, so the label changes only here,
        // together with the list it describes.
        OnPropertyChanged(nameof(StateLabel));
    });

    [RelayCommand]
    public void PickState()
    {
        // Each action assigns State before starting its own load, which is what lets the
        // stale-response check in LoadAsync work.
        Shell.ShowSheet(new ActionSheetViewModel
        {
            Title = "Какие pull requests показывать",
            Actions =
            {
                new SheetAction("Открытые", () => { State = "open"; return LoadAsync(); }),
                new SheetAction("Влитые", () => { State = "merged"; return LoadAsync(); }),
                new SheetAction("Закрытые", () => { State = "closed"; return LoadAsync(); }),
                new SheetAction("Все", () => { State = "all"; return LoadAsync(); }),
            },
        });
    }

    [RelayCommand]
    public void Open(PullInfo pull) => Shell.Nav.Push(new RepoPullPageViewModel(Shell, Repo, pull.Number));
}

/// <summary>PR-деталь: описание (<see cref="MarkdownLite"/>), ветки, diff
/// и коммиты — каждый ведёт на per-commit страницу.</summary>
public sealed partial class RepoPullPageViewModel : RepoPageBase
{
    [ObservableProperty] private PullDetail? _detail;

    public int Number { get; }
    public ObservableCollection<MdBlock> BodyBlocks { get; } = new();
    public ObservableCollection<DiffLineInfo> DiffLinesList { get; } = new();
    public ObservableCollection<PullCommit> Commits { get; } = new();

    /// <summary>
    /// Until Detail is loaded, and for any unknown state, the label reads as open.
    /// </summary>
    public string StateLabel => Detail?.State switch { "merged" => "влит", "closed" => "закрыт", _ => "открыт" };

    public string Meta => Detail == null ? "" : $"{Detail.AuthorLogin} · {Detail.SourceBranch} → {Detail.TargetBranch} · {Detail.CreatedAt}";

    public bool DiffTooLarge => Detail?.DiffTooLarge ?? false;

    /// <summary>
    /// This is derived from a collection rather than from Detail, so it changes only through the
    /// explicit notification at the end of LoadAsync.
    /// </summary>
    public bool HasDiff => DiffLinesList.Count > 0;

    public RepoPullPageViewModel(MobileShellViewModel shell, RepoInfo repo, int number) : base(shell, repo)
    {
        Number = number;
        LoadCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    public Task LoadAsync() => RunGuarded(async () =>
    {
        using var client = Client();
        // The body, commits and diff below are all read from this freshly assigned Detail.
        Detail = await client.PullAsync(Repo.OwnerLogin, Repo.Name, Number);
        BodyBlocks.Clear();
        foreach (var block in MarkdownLite.Parse(Detail.Body))
        {
            BodyBlocks.Add(block);
        }
        Commits.Clear();
        foreach (var commit in Detail.Commits)
        {
            Commits.Add(commit);
        }
        DiffLinesList.Clear();
        // A null diff becomes an empty list, so HasDiff is false. DiffTooLarge is taken separately
        // from the server's flag.
        foreach (var diffLine in DiffLines.Classify(Detail.Diff ?? ""))
        {
            DiffLinesList.Add(diffLine);
        }
        // These getters read Detail or the diff list, and the generated Detail notification does
        // not reach them, so each one is raised by hand.
        OnPropertyChanged(nameof(StateLabel));
        OnPropertyChanged(nameof(Meta));
        OnPropertyChanged(nameof(DiffTooLarge));
        OnPropertyChanged(nameof(HasDiff));
    });

    [RelayCommand]
    public void OpenCommit(PullCommit commit) => Shell.Nav.Push(new RepoCommitPageViewModel(Shell, Repo, commit.Sha));
}

/// <summary>Issue-деталь: описание (<see cref="MarkdownLite"/>) и тред комментариев
/// — чтение по серверу активного аккаунта.</summary>
public sealed partial class RepoIssuePageViewModel : RepoPageBase
{
    [ObservableProperty] private IssueDetail? _detail;

    public int Number { get; }
    public ObservableCollection<MdBlock> BodyBlocks { get; } = new();
    public ObservableCollection<CommentInfo> Comments { get; } = new();

    /// <summary>
    /// Only "closed" counts as closed; a null Detail or any other state shows as open.
    /// </summary>
    public string StateLabel => Detail?.State == "closed" ? "закрыта" : "открыта";

    public string Meta => Detail == null ? "" : $"{Detail.AuthorLogin} · {Detail.CreatedAt}";

    public RepoIssuePageViewModel(MobileShellViewModel shell, RepoInfo repo, int number) : base(shell, repo)
    {
        Number = number;
        LoadCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    public Task LoadAsync() => RunGuarded(async () =>
    {
        using var client = Client();
        // As on the pull request page, the issue body is parsed into blocks and the comment thread
        // is copied in its returned order.
        Detail = await client.IssueAsync(Repo.OwnerLogin, Repo.Name, Number);
        BodyBlocks.Clear();
        foreach (var block in MarkdownLite.Parse(Detail.Body))
        {
            BodyBlocks.Add(block);
        }
        Comments.Clear();
        foreach (var comment in Detail.CommentsThread)
        {
            Comments.Add(comment);
        }
        OnPropertyChanged(nameof(StateLabel));
        OnPropertyChanged(nameof(Meta));
    });
}
