using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Reliquary.Core;
using Reliquary.Core.Dto;

namespace Reliquary.Shared.ViewModels.Mobile;

// --- Commits -----------------------------------------------------------------------------------

public sealed partial class RepoGraphPageViewModel : RepoPageBase
{
    [ObservableProperty]
    private string? _branch;

    [ObservableProperty]
    private GraphResponse? _graph;

    [ObservableProperty]
    private int _skip;

    /// <summary>
    ///     Creates the commit graph of <paramref name="repo"/> and starts loading its first page.
    /// </summary>
    /// <param name="shell">The owner app-shell.</param>
    /// <param name="repo">Opened repository.</param>
    public RepoGraphPageViewModel(MobileShellViewModel shell, RepoInfo repo)
        : base(shell, repo)
    {
        // The load starts without being awaited, so the page appears at once and fills in later.
        LoadCommand.ExecuteAsync(null);
    }

    /// <inheritdoc cref="GraphResponse.HasOlder" />
    public bool HasOlder => Graph?.HasOlder == true;

    /// <summary>
    ///     Whether the current page is not the one with the newest commits.
    /// </summary>
    public bool HasNewer => Skip > 0;

    /// <summary>
    ///     The branch shown on the toolbar.
    /// </summary>
    public string BranchLabel => Branch ?? "все ветки";

    /// <summary>
    ///     The rows of the current page, with their lane placement already computed (see
    ///     <see cref="GraphRail" />).
    /// </summary>
    public ObservableCollection<GraphRow> Rows { get; } = [];

    /// <summary>
    ///     Reloads the current page.
    /// </summary>
    [RelayCommand]
    public Task LoadAsync() => RunGuarded(async () =>
    {
        // The client is disposed once the page has loaded.
        using var c = Client();
        Graph = await c.GraphAsync(Repo.OwnerLogin, Repo.Name, Branch, Skip);
        // The rows are replaced only after the request succeeds, so a failed load keeps the
        // previous page on screen.
        Rows.Clear();
        foreach (var row in GraphRail.Layout(Graph)) Rows.Add(row);
        // These are computed from Graph and Skip, so the view only sees their new values when
        // notified after each load.
        OnPropertyChanged(nameof(HasOlder));
        OnPropertyChanged(nameof(HasNewer));
        OnPropertyChanged(nameof(BranchLabel));
    });

    /// <summary>
    ///     Opens the selected commit.
    /// </summary>
    [RelayCommand]
    public void Open(GraphRow row) =>
        Shell.Nav.Push(new RepoCommitPageViewModel(Shell, Repo, row.Node.Sha));

    /// <summary>
    ///     Moves down the history, away from the newest commit.
    /// </summary>
    [RelayCommand]
    public Task OlderAsync()
    {
        if (Graph is not { HasOlder: true }) return Task.CompletedTask;
        // Skip counts commits from the newest one, so each step moves by the page size the server
        // reported; for example, with a Limit of 50, Skip goes 0, 50, 100. The step starts from
        // the page on screen, so a step whose load failed is not counted twice.
        Skip = Graph.Skip + Graph.Limit;
        return LoadAsync();
    }

    /// <summary>
    ///     Back towards the newest commit.
    /// </summary>
    [RelayCommand]
    public Task NewerAsync()
    {
        if (Skip == 0) return Task.CompletedTask;
        // Never goes below zero, so a page shorter than Limit still returns to the newest commits.
        // Before any page has loaded, 200 is used as the step. As in OlderAsync, the step starts
        // from the page on screen.
        Skip = Math.Max(0, (Graph?.Skip ?? Skip) - (Graph?.Limit ?? 200));
        return LoadAsync();
    }

    /// <summary>
    /// Lists the branches of the repository in a sheet, with an entry for all branches first.
    /// Choosing one filters the graph and reloads it from the newest commit.
    /// </summary>
    [RelayCommand]
    public Task PickBranchAsync() => RunGuarded(async () =>
    {
        using var c = Client();
        var branches = await c.BranchesAsync(Repo.OwnerLogin, Repo.Name);
        var sheet = new ActionSheetViewModel { Title = "Какие коммиты показывать" };
        sheet.Actions.Add(new SheetAction("Все ветки", () =>
        {
            // Changing the filter returns to the newest page, because a Skip from the old filter
            // does not fit the new history.
            Branch = null;
            Skip = 0;
            return LoadAsync();
        }));
        foreach (var b in branches)
        {
            // Copied into a local so each sheet action changes to its own branch name.
            var name = b.Name;
            sheet.Actions.Add(new SheetAction(b.IsDefault ? $"{name} (по умолчанию)" : name, () =>
            {
                // The stored name is the plain branch name, without the default-branch label shown
                // on the sheet.
                Branch = name;
                Skip = 0;
                return LoadAsync();
            }));
        }
        Shell.ShowSheet(sheet);
    });
}

// --- Branches and tags ---------------------------------------------------------------------

public sealed partial class RepoRefsPageViewModel : RepoPageBase
{
    /// <summary>
    /// The repository page that the chosen revision is written back to.
    /// </summary>
    private readonly RepoPageViewModel _page;

    /// <summary>
    ///     Creates the listing of the <paramref name="page"/> and loads its content.
    /// </summary>
    /// <param name="shell">The owner app-shell.</param>
    /// <param name="page">The page of the repository the branches and tags belong to.
    /// </param>
    public RepoRefsPageViewModel(MobileShellViewModel shell, RepoPageViewModel page)
        : base(shell, page.Repo)
    {
        _page = page;
        LoadCommand.ExecuteAsync(null);
    }
    
    /// <summary>
    ///     Current revision of the <see cref="RepoPageViewModel.Rev"/> 
    /// </summary>
    public string? Current => _page.Rev;
    
    /// <summary>
    ///     Loaded branches of the repository.
    /// </summary>
    public ObservableCollection<RepoBranchInfo> Branches { get; } = [];

    /// <summary>
    ///     Loaded tags of the repository.
    /// </summary>
    public ObservableCollection<RepoTagInfo> Tags { get; } = [];

    /// <summary>
    ///     Reloads the branches and tags.
    /// </summary>
    [RelayCommand]
    public Task LoadAsync() => RunGuarded(async () =>
    {
        using var c = Client();
        var branches = await c.BranchesAsync(Repo.OwnerLogin, Repo.Name);
        // Both lists are fetched before either collection is cleared, so a failure in either
        // request leaves both lists as they were.
        var tags = await c.TagsAsync(Repo.OwnerLogin, Repo.Name);
        Branches.Clear();
        foreach (var b in branches) Branches.Add(b);
        Tags.Clear();
        foreach (var t in tags) Tags.Add(t);
    });
    
    /// <summary>
    ///     Chooses <paramref name="name"/> as the shown revision of the repository and pops back
    ///     to the page of the repository.
    /// </summary>
    /// <param name="name">The branch or tag to checkout.</param>
    [RelayCommand]
    public void Select(string name)
    {
        // The repository page is changed before this page is popped, so it shows the chosen
        // revision on return.
        _page.Rev = name;
        Shell.Notice = $"Теперь показывается «{name}».";
        Shell.Nav.Pop();
    }
}

// --- Issues --------------------------------------------------------------------------------

/// <summary>
///     The issues of the opened repository, filtered by their state.
/// </summary>
public sealed partial class RepoIssuesPageViewModel : RepoPageBase
{
    /// <summary>
    ///     The filter of the page. Its label is in <see cref="StateLabel"/>.
    /// </summary>
    [ObservableProperty]
    private string _state = "open";

    /// <summary>
    ///     Creates the issue list of <paramref name="repo"/> and starts loading it.
    /// </summary>
    /// <param name="shell">Common part for all the apps.</param>
    /// <param name="repo">Opened repository.</param>
    public RepoIssuesPageViewModel(MobileShellViewModel shell, RepoInfo repo)
        : base(shell, repo)
    {
        LoadCommand.ExecuteAsync(null);
    }

    /// <summary>
    ///     The issues loaded for the current <see cref="State"/>.
    /// </summary>
    public ObservableCollection<IssueInfo> Issues { get; } = [];

    /// <summary>
    ///     The label of the current filter.
    /// </summary>
    public string StateLabel => State switch
    {
        "closed" => "закрытые",
        "all" => "все",
        _ => "открытые"
    };
    
    /// <summary>
    ///     Reloads the page with <see cref="State"/>.
    /// </summary>
    [RelayCommand]
    public Task LoadAsync() => RunGuarded(async () =>
    {
        using var c = Client();
        var state = State;
        var rows = await c.IssuesAsync(Repo.OwnerLogin, Repo.Name, state);
        // A later pick has started its own load meanwhile; that answer is the one to show.
        if (state != State) return;
        Issues.Clear();
        foreach (var i in rows) Issues.Add(i);
        // StateLabel is computed from State, so it is refreshed together with the list.
        OnPropertyChanged(nameof(StateLabel));
    });

    /// <summary>
    ///     Shows sheet to choose the filter.
    /// </summary>
    [RelayCommand]
    public void PickState() => Shell.ShowSheet(new ActionSheetViewModel
    {
        Title = "Какие задачи показывать",
        Actions =
        {
            new SheetAction("Открытые", () =>
            {
                // Each choice sets the filter and reloads. The label changes only after the reload
                // succeeds.
                State = "open";
                return LoadAsync();
            }),
            new SheetAction("Закрытые", () =>
            {
                State = "closed";
                return LoadAsync();
            }),
            new SheetAction("Все", () =>
            {
                State = "all";
                return LoadAsync();
            })
        }
    });

    /// <summary>
    ///     Open a page with issue.
    /// </summary>
    /// <param name="issue">Opened issue.</param>
    [RelayCommand]
    public void Open(IssueInfo issue) =>
        Shell.Nav.Push(new RepoIssuePageViewModel(Shell, Repo, issue.Number));
}

// --- Search --------------------------------------------------------------------------------

/// <summary>
///     One matching line of a search result, together with the path of its file.
/// </summary>
/// <param name="Path">Path of the file the line is from.</param>
/// <param name="Number">Number of the line.</param>
/// <param name="Text">Content of the line.</param>
public sealed record SearchHit(string Path, int Number, string Text);

/// <summary>
///     The page with the search field and the list of the matches from the <see cref="Result"/>.
/// </summary>
/// <param name="shell">Common part for all the apps</param>
/// <param name="repo">Opened repository.</param>
/// <param name="rev">Current revision in the repository.</param>
public sealed partial class RepoSearchPageViewModel(MobileShellViewModel shell, RepoInfo repo, string? rev)
    : RepoPageBase(shell, repo)
{
    /// <summary>
    ///     Revision the search is performed on.
    /// </summary>
    public string? Rev { get; } = rev;

    /// <summary>
    ///     The content of the field in a page. Starts with empty string, not null. 
    /// </summary>
    [ObservableProperty]
    private string _query = "";
    
    /// <summary>
    ///     The reply of the server about result of search query.
    /// </summary>
    [ObservableProperty]
    private SearchResponse? _result;

    /// <summary>
    ///     All the matches of the <see cref="Result"/>.
    /// </summary>
    public ObservableCollection<SearchHit> Hits { get; } = [];

    /// <summary>
    ///     Whether the user has searched anything, beyond the initial page state (when
    ///     <see cref="Result"/> is <c>null</c>).
    /// </summary>
    public bool Searched => Result is not null;

    /// <summary>
    ///     Whether the query has been searched and no matches have been found.
    /// </summary>
    public bool NothingFound
    {
        get
        {
            // Result is read once, so the null check and the Matches check use the same object.
            var r = Result;
            return r is not null && r.Matches == 0;
        }
    }

    /// <summary>
    ///     The message about the results of the search query. 
    /// </summary>
    public string Summary => Result is null
        ? ""
        : $"{Result.Matches} совпадений в {Result.Files.Count} файлах" +
          (Result.Truncated ? " (показаны не все)" : "");

    /// <summary>
    ///     Makes a search request and collects its result in <see cref="Result"/> and
    ///     <see cref="Hits"/>.
    /// </summary>
    [RelayCommand]
    public Task SearchAsync() => RunGuarded(async () =>
    {
        // Spaces around the query are dropped before the length check and the request, so a query
        // of only spaces is rejected.
        var q = Query.Trim();
        // The exception stops the search before any request is sent. Result and Hits stay as they
        // were.
        if (q.Length < 2) throw new InvalidOperationException("Введите хотя бы два символа.");
        using var c = Client();
        Result = await c.SearchAsync(Repo.OwnerLogin, Repo.Name, q, Rev);
        Hits.Clear();
        // The files are flattened into one list of lines, keeping the server's order of files and
        // of lines within each file.
        foreach (var f in Result.Files)
        foreach (var h in f.Matches)
            Hits.Add(new SearchHit(f.Path, h.Number, h.Text));
        // These values depend on Result, so the view is notified after Hits has been rebuilt.
        OnPropertyChanged(nameof(Searched));
        OnPropertyChanged(nameof(NothingFound));
        OnPropertyChanged(nameof(Summary));
    });


    /// <summary>
    ///     Opens the file of the <paramref name="hit"/> at <see cref="Rev"/>.
    /// </summary>
    /// <param name="hit">The chosen match.</param>
    [RelayCommand]
    public void Open(SearchHit hit) =>
        Shell.Nav.Push(new RepoFilePageViewModel(Shell, Repo, Rev, hit.Path));
}
