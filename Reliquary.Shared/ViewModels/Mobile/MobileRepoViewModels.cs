/*
 * Backs the mobile repository screens. A shared base gives each page the shell, the repository and
 * a way to get a client for the active server. The repo page loads the README for its current
 * revision and pushes section pages onto the shell's navigation stack. The tree page lists one
 * directory at a revision and pushes either another tree page or a file page. Each load creates
 * its own client and disposes it in a finally block.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Reliquary.Core;
using Reliquary.Core.Dto;
using Reliquary.Shared.Text;

namespace Reliquary.Shared.ViewModels.Mobile;

public abstract class RepoPageBase : ViewModelBase
{
    public MobileShellViewModel Shell { get; }
    public RepoInfo Repo { get; }

    protected RepoPageBase(MobileShellViewModel shell, RepoInfo repo)
    {
        Shell = shell;
        Repo = repo;
    }

    public string RepoTitle => Repo.OwnerLogin + "/" + Repo.Name;

    /// <summary>
    /// Builds a new client on each call, and the caller disposes it. With no active server it
    /// throws InvalidOperationException rather than passing null on.
    /// </summary>
    protected ServerClient Client() =>
        Shell.Services.ClientFor(Shell.Services.Config.Active ?? throw new InvalidOperationException("нет активного сервера"));
}

// Шапка репо: README блоками и переходы в секции. Ветка/коммит проводятся в файлы, историю
// и поиск, так что «посмотреть файлы старой версии» — одно касание сбоку.
public sealed partial class RepoPageViewModel : RepoPageBase
{
    [ObservableProperty] private string _rev;
    [ObservableProperty] private ReadmeResponse? _readme;
    [ObservableProperty] private bool _isEmpty;
    [ObservableProperty] private string _readmePlain = "";
    public ObservableCollection<MdBlock> ReadmeBlocks { get; } = new();

    public RepoPageViewModel(MobileShellViewModel shell, RepoInfo repo)
        : base(shell, repo)
    {
        // The field is set directly, so OnRevChanged does not fire, and the next line starts the
        // first load. A null or empty DefaultBranch falls back to "main".
        _rev = string.IsNullOrEmpty(repo.DefaultBranch) ? "main" : repo.DefaultBranch;
        LoadCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Shown only when the name is non-empty and the README is within the server limit.
    /// </summary>
    public bool HasReadme => Readme?.Name is { Length: > 0 } && !Readme.TooLarge;
    public bool ReadmeTooLarge => Readme?.TooLarge ?? false;
    /// <summary>
    /// True only for a loaded response whose Name is the empty string. A null Readme, before
    /// loading or on an empty repo, gives false here and in HasReadme.
    /// </summary>
    public bool NoReadme => !IsEmpty && Readme?.Name is { Length: 0 };

    public string VisibilityLabel => Repo.Visibility == "public" ? "публичный" : "приватный";
    public bool IsPublic => Repo.Visibility == "public";
    public string Description => Repo.Description;
    public bool HasDescription => Repo.Description.Length > 0;

    [RelayCommand]
    public Task LoadAsync() => RunGuarded(async () =>
    {
        // Cleared first so an earlier empty result does not linger after a successful load.
        IsEmpty = false;
        var c = Client();
        try
        {
            ReadmeResponse rm;
            try
            {
                rm = await c.ReadmeAsync(Repo.OwnerLogin, Repo.Name, Rev);
            }
            catch (ApiException e) when (e.Code == "empty_repo")
            {
                // An empty repository comes back as an ApiException with code empty_repo. The
                // README state is cleared and the flags are raised so the previous README is not
                // left on screen.
                IsEmpty = true;
                Readme = null;
                ReadmeBlocks.Clear();
                ReadmePlain = "";
                NotifyReadmeFlags();
                return;
            }
            Readme = rm;
            ReadmeBlocks.Clear();
            ReadmePlain = "";
            // Markdown goes to blocks; anything else, or empty markdown, is shown as plain text. A
            // README over the server's limit comes without text.
            if (rm.IsMarkdown && rm.Text is { Length: > 0 })
                foreach (var b in MarkdownLite.Parse(rm.Text)) ReadmeBlocks.Add(b);
            else ReadmePlain = rm.Text ?? "";
            NotifyReadmeFlags();
        }
        finally { c.Dispose(); }
    });

    /// <summary>
    /// These three properties are computed, so they are raised by hand whenever Readme or IsEmpty
    /// changes.
    /// </summary>
    private void NotifyReadmeFlags()
    {
        OnPropertyChanged(nameof(HasReadme));
        OnPropertyChanged(nameof(ReadmeTooLarge));
        OnPropertyChanged(nameof(NoReadme));
    }

    /// <summary>
    /// Every Rev change reloads the README. This includes changes made through the refs page, which
    /// receives this instance.
    /// </summary>
    partial void OnRevChanged(string value) => LoadCommand.ExecuteAsync(null);

    [RelayCommand] public void OpenFiles() => Shell.Nav.Push(new RepoTreePageViewModel(Shell, Repo, Rev, ""));
    [RelayCommand] public void OpenHistory() => Shell.Nav.Push(new RepoHistoryPageViewModel(Shell, Repo, Rev));
    [RelayCommand] public void OpenGraph() => Shell.Nav.Push(new RepoGraphPageViewModel(Shell, Repo));
    [RelayCommand] public void OpenRefs() => Shell.Nav.Push(new RepoRefsPageViewModel(Shell, this));
    [RelayCommand] public void OpenSearch() => Shell.Nav.Push(new RepoSearchPageViewModel(Shell, Repo, Rev));
    [RelayCommand] public void OpenIssues() => Shell.Nav.Push(new RepoIssuesPageViewModel(Shell, Repo));
    [RelayCommand] public void OpenPulls() => Shell.Nav.Push(new RepoPullsPageViewModel(Shell, Repo));
    /// <summary>
    /// TrimEnd keeps exactly one slash, so a site URL with or without a trailing '/' yields
    /// ".../owner/name".
    /// </summary>
    [RelayCommand] public Task OpenSiteAsync() => Shell.OpenUrlAsync(Shell.ActiveSiteUrl.TrimEnd('/') + "/" + Repo.OwnerLogin + "/" + Repo.Name);
}

// Каталог: папки и файлы текущего ref, путь наверху, тап — открыть файл либо вглубь.
public sealed partial class RepoTreePageViewModel : RepoPageBase
{
    public string Rev { get; }
    public string Path { get; }
    public ObservableCollection<TreeRow> Entries { get; } = new();

    public RepoTreePageViewModel(MobileShellViewModel shell, RepoInfo repo, string rev, string path)
        : base(shell, repo)
    {
        Rev = rev;
        Path = path;
        LoadCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// For "src/ui/App.cs", LastIndexOf gives 6, so the title is "App.cs". A path with no '/' gives
    /// -1 + 1 = 0, which is the whole path.
    /// </summary>
    public string Title => Path.Length == 0 ? Repo.Name : Path[(Path.LastIndexOf('/') + 1)..];
    /// <summary>
    /// At the root with rev "main" this reads "/  @ main", and for "src/ui" it reads "/src/ui  @
    /// main".
    /// </summary>
    public string PathText => (Path.Length == 0 ? "/" : "/" + Path) + "  @ " + Rev;

    [RelayCommand]
    public Task LoadAsync() => RunGuarded(async () =>
    {
        var c = Client();
        try
        {
            var t = await c.TreeAsync(Repo.OwnerLogin, Repo.Name, Rev, Path);
            // The list is cleared only after TreeAsync returns, so a failed call leaves the old
            // entries in place.
            Entries.Clear();
            foreach (var e in t.Entries) Entries.Add(new TreeRow(e));
        }
        finally { c.Dispose(); }
    });

    [RelayCommand]
    public void Open(TreeRow row)
    {
        var e = row.Entry;
        // The directory check comes first, then the submodule check. A directory pushes a new tree
        // page at the entry's path, so going back returns here.
        if (e.IsDir)
        {
            Shell.Nav.Push(new RepoTreePageViewModel(Shell, Repo, Rev, e.Path));
            return;
        }
        // Подмодуль: содержимое живёт в другом репо, отдельной страницы для просмотра нет — сообщаем.
        if (e.IsSubmodule)
        {
            Shell.Notice = "«" + e.Name + "» — подмодуль, его содержимое лежит в другом репозитории.";
            return;
        }
        Shell.Nav.Push(new RepoFilePageViewModel(Shell, Repo, Rev, e.Path));
    }
}

public sealed record TreeRow(TreeEntryInfo Entry)
{
    public string Glyph => Entry.IsDir ? "📁" : (Entry.IsSubmodule ? "⧉" : "📄");
    public string Name => Entry.Name;
    public bool IsDir => Entry.IsDir;
    /// <summary>
    /// This is just the opposite of IsDir, so submodule rows count as files.
    /// </summary>
    public bool IsFile => !Entry.IsDir;
}
