/*
 * End-to-end tests of RepoPaneViewModel on the Avalonia headless platform, each against a fresh
 * repository created through the fixture's API client and cloned with real git. SetupAsync pushes
 * a first commit, makes a second clone that plays another machine, stores the token in AppServices
 * and refreshes the pane. Tests then change the working tree or the remote with the Git helpers,
 * run the pane's commands and compare its collections and labels with what git itself reports.
 * Commands started by property changes are awaited through ExecutionTask, and transfers are
 * watched through svc.Transfers.Active.
 */
using System.Collections.Specialized;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Reliquary.Core;
using Reliquary.Core.Dto;
using Reliquary.Shared.Services;
using Reliquary.ViewModels;
using Reliquary.Views;

namespace Reliquary.Tests.Desktop;

/// The repository pane (jobs 7-11) as the main window joins it: <c>new RepoPaneViewModel(svc, clone, onGone)</c>
/// over a clone of a repo on the in-process stand-in, a real git, and the token in the clone's own config.
[Collection(ServerFixture.Name)]
public sealed class RepoPaneTests(ServerFixture f) : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own settings folder, removed in
    /// Dispose.
    /// </summary>
    readonly TempDir _cfg = new();

    public void Dispose() => _cfg.Dispose();

    /// <summary>
    /// Fails the test with the command and its stderr when git does not succeed.
    /// </summary>
    async Task Git(string dir, params string[] args)
    {
        var r = await f.Git.RunAsync(dir, args);
        Assert.True(r.Ok, string.Join(' ', args) + ": " + r.Stderr);
    }

    /// <summary>
    /// Returns trimmed stdout without checking success.
    /// </summary>
    async Task<string> Out(string dir, params string[] args) => (await f.Git.RunAsync(dir, args)).Stdout.Trim();

    static void Write(string dir, string path, string text)
    {
        // Creates the parent folders first, so nested paths such as newdir/x.txt can be written.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, path))!);
        File.WriteAllText(Path.Combine(dir, path), text);
    }

    async Task Commit(string dir, string message)
    {
        await Git(dir, "add", "-A");
        await Git(dir, "commit", "-m", message);
    }

    async Task CommitOnNewBranch(string dir, string branch, string file, string message)
    {
        await Git(dir, "checkout", "-b", branch);
        Write(dir, file, "f\n");
        await Commit(dir, message);
    }

    /// Clones with the token; the credential settings stay in the clone's local config, so later
    /// fetch/push/pull by the pane get the token the way CloneService's helper hands it.
    async Task<string> CloneAsync(string url)
    {
        var parent = f.NewDir();
        // The credential -c pairs go on the clone command line, since the target folder has no
        // config yet.
        var res = await f.Git.StreamAsync(parent, [.. f.Credentials(f.Token), "clone", url, "w"], _ => { });
        Assert.True(res.Ok, res.Stderr);
        var w = Path.Combine(parent, "w");
        // Each -c value is key=value, split at the first '=' and added to the clone's config so
        // that later commands find it; for example a=b=c gives key a and value b=c.
        foreach (var kv in f.Credentials(f.Token).Where(a => a != "-c"))
            await Git(w, "config", "--add", kv[..kv.IndexOf('=')], kv[(kv.IndexOf('=') + 1)..]);
        return w;
    }

    /// A repo with one commit on main (a.txt, b.txt), cloned twice: the pane's clone and another machine's.
    async Task<(string Mine, string Other, AppServices Svc, RepoPaneViewModel Vm)> SetupAsync(string name)
    {
        // The client is only needed to create the repository.
        using var c = f.Client(f.Token);
        var repo = await c.CreateRepoAsync(new CreateRepoRequest(name));
        var mine = await CloneAsync(repo.CloneUrl);
        Write(mine, "a.txt", "a\n");
        Write(mine, "b.txt", "b\n");
        await Commit(mine, "first");
        // -u makes origin/main the upstream, so the pane's ahead and behind counts start at zero.
        await Git(mine, "push", "-u", "origin", "main");
        // Cloned after the push, the second copy already has the first commit.
        var other = await CloneAsync(repo.CloneUrl);

        var svc = new AppServices(AppConfig.LoadFrom(_cfg.Path), new FileSecretStore(_cfg.Path));
        var server = new ServerRef { Id = "s1", Url = f.Url, Name = "local" };
        // The token is stored for the server, so the pane's API calls authenticate as the fixture
        // login.
        svc.StoreToken(server, ServerFixture.Login, f.Token);
        var clone = new CloneRef { ServerId = "s1", OwnerLogin = ServerFixture.Login, Name = name, Path = mine };
        var vm = new RepoPaneViewModel(svc, clone, () => { });
        // The first refresh loads status before the test acts, and Error must stay null.
        await vm.RefreshNowCommand.ExecuteAsync(null);
        Assert.Null(vm.Error);
        return (mine, other, svc, vm);
    }

    [AvaloniaFact]
    public async Task Changes_show_diffs_and_a_new_folder_offer_gitignore_and_commit_only_the_checked_files_with_a_rename()
    {
        var (w, _, _, vm) = await SetupAsync("pane-changes");
        await Git(w, "mv", "a.txt", "renamed.txt");
        Write(w, "b.txt", "b\nB\n");
        Write(w, "newdir/x.txt", "x");
        Write(w, "newdir/y.txt", "y");
        Write(w, "node_modules/p/index.js", "1");
        await vm.RefreshCommand.ExecuteAsync(null);

        // Rows are sorted by path; an untracked folder appears once with a trailing slash instead
        // of per file, and the staged rename is listed under its new name.
        Assert.Equal(["b.txt", "newdir/", "node_modules/", "renamed.txt"], vm.Changes.Select(r => r.Path));
        Assert.Equal("a.txt → renamed.txt", vm.Changes[3].Display);
        // Refresh selects the first row and loads its diff, which shows the added line.
        Assert.Same(vm.Changes[0], vm.SelectedFile);
        Assert.Contains(vm.DiffLines, l => l.IsAdd && l.Text == "+B");
        vm.SelectedFile = vm.Changes[1];
        // Changing SelectedFile starts LoadDiff, whose ExecutionTask is awaited before DiffLines
        // is read.
        await vm.LoadDiffCommand.ExecutionTask!;
        Assert.StartsWith("Новая папка «newdir/»: 2 файла", vm.DiffLines[0].Text);
        // For a new folder, the diff lists its files, with their count in the header line.
        Assert.Contains(vm.DiffLines, l => l.Text == "+ x.txt");

        // The offer is dismissed for node_modules; the .NET one is applied and obj/ leaves the list.
        Assert.StartsWith("Похоже на проект Node.js", vm.IgnoreSuggestion);
        // Once dismissed, the offer stays hidden after a refresh even though node_modules is still
        // there.
        vm.DismissIgnoreSuggestionCommand.Execute(null);
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.Null(vm.IgnoreSuggestion);
        // Removing node_modules and adding a csproj with an obj folder makes the .NET template the
        // offer.
        Directory.Delete(Path.Combine(w, "node_modules"), true);
        Write(w, "app.csproj", "<Project />");
        Write(w, "obj/o.txt", "o");
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.StartsWith("Похоже на проект .NET", vm.IgnoreSuggestion);
        await vm.ApplyIgnoreTemplateCommand.ExecuteAsync(null);
        Assert.Null(vm.IgnoreSuggestion);
        // Applying writes .gitignore, which now shows as a new file, and obj/ no longer appears.
        Assert.Equal([".gitignore", "app.csproj", "b.txt", "newdir/", "renamed.txt"], vm.Changes.Select(r => r.Path));

        vm.CheckAllCommand.Execute(null);
        // Five rows: .gitignore, app.csproj, b.txt, newdir/ and renamed.txt.
        Assert.Equal(5, vm.CheckedCount);
        vm.UncheckAllCommand.Execute(null);
        Assert.Equal(0, vm.CheckedCount);
        // Rows 0 and 4 are .gitignore and renamed.txt; the button text counts the two checked
        // files and names the branch.
        vm.Changes[0].IsChecked = true;
        vm.Changes[4].IsChecked = true;
        vm.Summary = "Rename a";
        vm.Details = "and ignore obj";
        Assert.True(vm.CanCommit);
        Assert.Equal("Зафиксировать 2 файла в main", vm.CommitButtonText);
        await vm.CommitCommand.ExecuteAsync(null);

        Assert.Null(vm.Error);
        // Unchecked rows stay as pending changes.
        Assert.Equal(["app.csproj", "b.txt", "newdir/"], vm.Changes.Select(r => r.Path));
        // The commit holds the added .gitignore and a full rename from a.txt; the unchecked edit
        // to b.txt is not in it.
        Assert.Equal("A\t.gitignore\nR100\ta.txt\trenamed.txt", await Out(w, "show", "--format=", "--name-status", "-M", "HEAD"));
        // Summary becomes the subject and Details the body after a blank line; the author is the
        // one shown, set by the pane.
        Assert.Equal("alice <alice@127.0.0.1>\nRename a\n\nand ignore obj", await Out(w, "log", "-1", "--format=%an <%ae>%n%B"));
        // Both message fields are cleared, and the unpushed commit makes Ahead 1.
        Assert.Equal(("", ""), (vm.Summary, vm.Details));
        Assert.Equal(1, vm.Ahead);
    }

    [AvaloniaFact]
    public async Task Sync_publishes_a_branch_pushes_pulls_refuses_diverged_branches_and_cancels()
    {
        var (w, other, svc, vm) = await SetupAsync("pane-sync");
        var labels = new List<string>();
        var cancel = false;
        // Records every property change of each transfer added to Active by its label, and cancels
        // new transfers once cancel is set.
        svc.Transfers.Active.CollectionChanged += (_, e) =>
        {
            if (e.Action != NotifyCollectionChangedAction.Add) return;
            var item = (TransferItem)e.NewItems![0]!;
            item.PropertyChanged += (_, _) => labels.Add(item.Label);
            if (cancel) item.CancelCommand.Execute(null);
        };

        vm.NewBranchName = "topic";
        await vm.CreateBranchCommand.ExecuteAsync(null);
        // A new branch without an upstream offers publishing.
        Assert.Equal(("topic", "Опубликовать ветку"), (vm.Branch, vm.SyncLabel));
        await vm.SyncCommand.ExecuteAsync(null);
        Assert.Null(vm.Error);
        // After publishing, the branch has an upstream and nothing to push, and the label changes
        // to match.
        Assert.Equal("Получить изменения", vm.SyncLabel);
        Assert.Contains("Отправка «alice/pane-sync» на сервер", labels);
        // ls-remote prints the sha, a tab and the ref; the remote topic must equal local HEAD.
        Assert.Equal(await Out(w, "rev-parse", "HEAD"), (await Out(w, "ls-remote", "origin", "refs/heads/topic")).Split('\t')[0]);

        Write(w, "t.txt", "t\n");
        await Commit(w, "local");
        await vm.RefreshCommand.ExecuteAsync(null);
        // One local commit turns the label into a push showing the count 1.
        Assert.Equal("Отправить (1)", vm.SyncLabel);
        await vm.SyncCommand.ExecuteAsync(null);
        Assert.Equal((null, 0), (vm.Error, vm.Ahead));
        Assert.Equal(await Out(w, "rev-parse", "HEAD"), (await Out(w, "ls-remote", "origin", "refs/heads/topic")).Split('\t')[0]);

        await Git(other, "fetch");
        await Git(other, "checkout", "topic");
        Write(other, "u.txt", "u\n");
        await Commit(other, "remote");
        await Git(other, "push");
        // Behind only: Sync pulls, bringing u.txt and a download transfer.
        await vm.SyncCommand.ExecuteAsync(null);
        Assert.Equal((null, 0), (vm.Error, vm.Behind));
        Assert.True(File.Exists(Path.Combine(w, "u.txt")));
        Assert.Contains("Получение «alice/pane-sync» с сервера", labels);

        Write(other, "v.txt", "v\n");
        await Commit(other, "remote again");
        await Git(other, "push");
        Write(w, "z.txt", "z\n");
        await Commit(w, "local again");
        await vm.SyncCommand.ExecuteAsync(null);
        // With one commit on each side, Sync refuses with both counts and does not merge, so v.txt
        // stays absent.
        Assert.StartsWith("Ветки разошлись: локально +1, на сервере +1.", vm.Error);
        Assert.False(File.Exists(Path.Combine(w, "v.txt")));
        await vm.RefreshCommand.ExecuteAsync(null);
        // After the refresh, the diverged state shows the generic sync label.
        Assert.Equal("Синхронизировать", vm.SyncLabel);

        // From here on each transfer is cancelled as soon as it is added; Sync then reports that
        // nothing was saved, and no transfer stays active.
        cancel = true;
        await vm.SyncCommand.ExecuteAsync(null);
        Assert.Equal("Операция прервана, ничего не сохранено.", vm.Error);
        Assert.False(svc.Transfers.HasActive);
    }

    [AvaloniaFact]
    public async Task History_lays_out_lanes_for_all_branches_or_the_current_one_and_opens_a_commit_card()
    {
        var (w, _, _, vm) = await SetupAsync("pane-history");
        await CommitOnNewBranch(w, "feature", "f.txt", "feature work");
        await Git(w, "checkout", "main");
        Write(w, "a.txt", "a\nA\n");
        Write(w, "say \"hi\".txt", "hi\n");
        await Git(w, "add", "-A");
        await Git(w, "commit", "-m", "main work", "-m", "with details");

        vm.ActiveTab = 1;
        // History covers all branches by default: main work, feature work and first, with the two
        // branch tips on different lanes.
        await vm.LoadHistoryCommand.ExecuteAsync(null);
        Assert.Equal(3, vm.History.Count);
        Assert.Equal("first", vm.History[^1].Subject);
        Assert.Equal(2, vm.Graph.Lanes);
        Assert.Equal([0, 1], vm.History.Take(2).Select(r => r.Lane).Order());
        Assert.Equal("feature", vm.History.Single(r => r.Subject == "feature work").Tips);

        // Turning off all branches reloads history by itself; awaiting its ExecutionTask leaves
        // only main's commits.
        vm.HistoryAllBranches = false;
        await vm.LoadHistoryCommand.ExecutionTask!;
        Assert.Equal(["main work", "first"], vm.History.Select(r => r.Subject));

        // Selecting a commit loads its card: the full message, each file with its status label,
        // and its diff lines.
        vm.SelectedCommit = vm.History[0];
        await vm.LoadCommitCardCommand.ExecutionTask!;
        Assert.True(vm.ShowCard);
        Assert.Contains("main work\n\nwith details\n", vm.CommitCardText);
        Assert.Contains("  изменён  a.txt\n", vm.CommitCardText);
        Assert.Contains("\n+A\n", vm.CommitCardText);
        // A name that git would quote without -z comes as it is, with its diff.
        Assert.Contains("  добавлен  say \"hi\".txt\n", vm.CommitCardText);
        Assert.Contains("\n+hi\n", vm.CommitCardText);
    }

    [AvaloniaFact]
    public async Task Branches_list_a_remote_branch_check_it_out_as_a_local_one_and_create_one_from_head()
    {
        var (w, other, _, vm) = await SetupAsync("pane-branches");
        await CommitOnNewBranch(other, "feature", "feature.txt", "feature");
        await Git(other, "push", "-u", "origin", "feature");

        // Refreshing first lets origin/feature, pushed from the other clone, appear in the list.
        await vm.RefreshNowCommand.ExecuteAsync(null);
        await vm.LoadBranchesCommand.ExecuteAsync(null);
        // Names are sorted, and the current local branch is flagged.
        Assert.Equal(["main", "origin/feature", "origin/main"], vm.Branches.Select(b => b.Name));
        Assert.True(vm.Branches[0].IsCurrent);

        // Checking out a remote branch creates a local feature branch that tracks origin/feature,
        // and the list gains it.
        await vm.CheckoutCommand.ExecuteAsync(vm.Branches[1]);
        Assert.Null(vm.Error);
        Assert.Equal("feature", vm.Branch);
        Assert.True(File.Exists(Path.Combine(w, "feature.txt")));
        Assert.Equal("origin/feature", await Out(w, "rev-parse", "--abbrev-ref", "feature@{upstream}"));
        Assert.Equal(["feature", "main", "origin/feature", "origin/main"], vm.Branches.Select(b => b.Name));

        // Branches[1] is now main; the new branch is created from HEAD, so fix points at main's
        // commit and the name field is cleared.
        await vm.CheckoutCommand.ExecuteAsync(vm.Branches[1]);
        vm.NewBranchName = "fix";
        await vm.CreateBranchCommand.ExecuteAsync(null);
        Assert.Equal(("fix", ""), (vm.Branch, vm.NewBranchName));
        Assert.Equal(await Out(w, "rev-parse", "main"), await Out(w, "rev-parse", "fix"));
        Assert.True(vm.Branches.Single(b => b.Name == "fix").IsCurrent);
    }

    [AvaloniaFact]
    public async Task Issues_are_created_listed_commented_closed_and_reopened()
    {
        var (_, _, _, vm) = await SetupAsync("pane-issues");
        // Through the pane's view: the tab switch loads the list; picking a row only opens it.
        var view = new RepoPaneView { DataContext = vm };
        new Window { Content = view }.Show();
        // Selecting tab index 2 on the view sets ActiveTab and starts LoadIssues, which is awaited
        // through ExecutionTask.
        view.FindControl<TabControl>("Tabs")!.SelectedIndex = 2;
        await vm.LoadIssuesCommand.ExecutionTask!;
        Assert.Equal(2, vm.ActiveTab);
        Assert.Empty(vm.Issues);

        vm.NewIssueTitle = "Crash";
        vm.NewIssueBody = "on start";
        Assert.True(vm.CanCreateIssue);
        await vm.CreateIssueCommand.ExecuteAsync(null);
        Assert.Null(vm.Error);
        var row = Assert.Single(vm.Issues);
        // The created issue shows as open, and the title field is cleared.
        Assert.Equal(("Crash", "открыта", ""), (row.Title, row.StateLabel, vm.NewIssueTitle));

        // Selecting the row loads its detail; awaiting LoadIssues as well shows the list keeps the
        // same row instance.
        view.FindControl<ListBox>("IssuesList")!.SelectedItem = row;
        await vm.LoadIssueDetailCommand.ExecutionTask!;
        await vm.LoadIssuesCommand.ExecutionTask!;
        Assert.Same(row, vm.Issues.Single());
        Assert.True(vm.ShowIssue);
        Assert.Equal("on start", vm.SelectedIssueDetail!.Body);
        vm.NewCommentText = "seen it";
        await vm.PostCommentCommand.ExecuteAsync(null);
        // The posted comment appears in the detail's thread under the fixture login, and the input
        // is cleared.
        Assert.Equal(("seen it", "alice"), (Assert.Single(vm.SelectedIssueDetail!.CommentsThread).Body, vm.SelectedIssueDetail.CommentsThread[0].AuthorLogin));
        Assert.Equal("", vm.NewCommentText);

        Assert.Equal("Закрыть задачу", vm.ToggleIssueLabel);
        // Each toggle flips the state, and the row's label and the button text follow.
        await vm.ToggleIssueStateCommand.ExecuteAsync(null);
        Assert.Equal(("closed", "закрыта", "Открыть задачу"), (vm.SelectedIssueDetail!.State, vm.SelectedIssue!.StateLabel, vm.ToggleIssueLabel));
        await vm.ToggleIssueStateCommand.ExecuteAsync(null);
        Assert.Equal("open", vm.SelectedIssueDetail!.State);
        // The row's subline shows the number, the author and the comment count, which now includes
        // the new comment.
        Assert.Equal("#1 · alice · 1 комментарий", vm.Issues.Single().Sub);
    }
}
