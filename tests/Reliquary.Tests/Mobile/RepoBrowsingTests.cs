/*
 * Drives the mobile shell through each page of a repository against the shared test server. It
 * first creates three repositories over the API: one filled with a generated history by git
 * fast-import, one left empty, and one with an oversized README. It then adds issues and a pull
 * request, signs a phone shell in, and walks README, files, history, graph, refs, search, issues
 * and pulls. Each page is opened from the page below it and read off Nav.Current with Top. A page
 * is awaited through its command's ExecutionTask, or polled with Phone.Until when its load is not
 * awaited. One repository page is shared by all steps, so the tag picked on the refs page sets the
 * revision the later code search runs at.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using Reliquary.Core;
using Reliquary.Core.Dto;
using Reliquary.Shared.ViewModels.Mobile;
using Xunit;

namespace Reliquary.Tests.Mobile;

/// <summary>
/// Being in the fixture's collection makes xUnit give this class the same ServerFixture instance as
/// the other classes in it and not run them in parallel, so the server, its data folder and the
/// token are shared.
/// </summary>
[Collection(ServerFixture.Name)]
public sealed class RepoBrowsingTests(ServerFixture f)
{
    /// main: 205 commits (README.md, src/app.txt, img.bin, then log.txt), tag v1 on the second;
    /// feature: one commit on the second. Made by git fast-import and pushed with the token.
    async Task SeedAsync(string cloneUrl)
    {
        // Scratch working folder where the history is built and from which it is pushed; nothing
        // in it is read after the push.
        var w = f.NewDir();
        // fast-import's data command needs the exact byte count, so UTF-8 bytes are counted rather
        // than chars: "фича" is 4 chars but 8 bytes, giving "data 8\nфича\n".
        static string Data(string s) => "data " + Encoding.UTF8.GetByteCount(s) + "\n" + s + "\n";
        var s = new StringBuilder();
        // Marks :1 to :205 let later commands point back at a commit, as the feature branch and
        // tag do with :2. Commit i gets time 1700000000 + i*60, so commit 3 is stamped 1700000180
        // and each commit is newer than the one before.
        for (var i = 1; i <= 205; i++)
        {
            // A commit to refs/heads/main without a from line continues the branch from the
            // previous commit in the same stream.
            s.Append($"commit refs/heads/main\nmark :{i}\ncommitter T <t@localhost> {1700000000 + i * 60} +0000\n").Append(Data("c" + i));
            if (i == 1) s.Append("M 644 inline README.md\n").Append(Data("# Привет\n\nТекст **жирный**.\n"))
                .Append("M 644 inline src/app.txt\n").Append(Data("a\nb\n")).Append("M 644 inline img.bin\n").Append(Data("\0\u0001\u0002"));
            else if (i == 2) s.Append("M 644 inline src/app.txt\n").Append(Data("a\nB\n"));
            else s.Append("M 644 inline log.txt\n").Append(Data(i + "\n"));
        }
        // The feature branch is one commit whose parent is mark :2. The reset makes v1 a
        // lightweight tag at the same commit :2.
        s.Append("commit refs/heads/feature\ncommitter T <t@localhost> 1800000000 +0000\n").Append(Data("фича"))
            .Append("from :2\nM 644 inline feature.txt\n").Append(Data("new\n")).Append("reset refs/tags/v1\nfrom :2\n\n");
        // Order matters: init makes the repository, fast-import reads the stream, checkout points
        // HEAD at main, and push sends all three refs with the fixture's credential arguments
        // placed before the push command.
        foreach (var args in new string[][] { ["init", "-q"], ["fast-import", "--quiet"], ["checkout", "-q", "main"],
                     [.. f.Credentials(f.Token), "push", "-q", cloneUrl, "main", "feature", "v1"] })
        {
            // Only fast-import gets the generated stream as input; the other commands get null.
            var r = await f.Git.RunAsync(w, args, default, args[0] == "fast-import" ? s.ToString() : null);
            // Stderr becomes the failure message, so a broken stream shows git's own complaint.
            Assert.True(r.Ok, r.Stderr);
        }
    }

    /// <summary>
    /// Fails the test unless the page on top of the navigation stack has the expected type, then
    /// returns it typed.
    /// </summary>
    static T Top<T>(MobileShellViewModel shell) => Assert.IsType<T>(shell.Nav.Current);

    [Fact]
    public async Task Repository_pages_show_readme_files_history_graph_refs_search_issues_and_pulls()
    {
        // API client authenticated with the fixture's token; the repositories below are created
        // under its account.
        using var c = f.Client(f.Token);
        var repo = await c.CreateRepoAsync(new CreateRepoRequest("mobile-browse"));
        // Never pushed to, so it has no commits.
        await c.CreateRepoAsync(new CreateRepoRequest("mobile-empty"));
        await SeedAsync(repo.CloneUrl);
        var big = await c.CreateRepoAsync(new CreateRepoRequest("mobile-big"));
        var w = f.NewDir();
        // Writes a README of (1 << 20) + 1 = 1,048,577 bytes, one byte over 1 MiB; the big-repo
        // step below expects ReadmeTooLarge for it.
        File.WriteAllText(Path.Combine(w, "README.md"), new string('x', (1 << 20) + 1));
        // The new repository has no branch yet, so the local commit is pushed as HEAD:main.
        foreach (var args in new string[][] { ["init", "-q"], ["add", "."], ["commit", "-qm", "big"],
                     [.. f.Credentials(f.Token), "push", "-q", big.CloneUrl, "HEAD:main"] })
            Assert.True((await f.Git.RunAsync(w, args)).Ok);
        await c.CreateIssueAsync("alice", "mobile-browse", new CreateIssueRequest("Открытая", "Текст *задачи*"));
        await c.CreateIssueAsync("alice", "mobile-browse", new CreateIssueRequest("Закрытая"));
        // Closing issue 2 leaves one open issue and two in all, which the issue filter steps count
        // on.
        await c.PatchIssueAsync("alice", "mobile-browse", 2, new PatchIssueRequest(State: "closed"));
        // The trailing slash on BaseAddress makes the relative "api/..." path append to the server
        // URL instead of replacing its last segment.
        using (var http = new HttpClient { BaseAddress = new Uri(f.Url.TrimEnd('/') + "/") })
        {
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", f.Token);
            (await http.PostAsJsonAsync("api/repos/alice/mobile-browse/pulls",
                new { title = "Фича", sourceBranch = "feature", targetBranch = "main" })).EnsureSuccessStatusCode();
        }

        // The settings already hold the active server and its token, so StartAsync lands on the
        // repositories tab.
        var (shell, phone, _) = Phone.SignedIn(f.Url, ServerFixture.Login, f.Token);
        await shell.StartAsync();
        Assert.Equal("Репозитории", shell.Title);

        // An empty repository says so.
        shell.OpenRepo(shell.ActiveRepos.Single(r => r.Name == "mobile-empty"));
        var empty = Top<RepoPageViewModel>(shell);
        // IsEmpty is set by a load that nobody awaits, so it is polled.
        await Phone.Until(() => empty.IsEmpty, "пустой репозиторий");
        shell.Back();

        // A README over the server's limit comes without text: the page still shows the repo.
        shell.OpenRepo(shell.ActiveRepos.Single(r => r.Name == "mobile-big"));
        var bigPage = Top<RepoPageViewModel>(shell);
        // Awaits the load that opening the page started; the null-forgiving operator assumes it is
        // already running.
        await bigPage.LoadCommand.ExecutionTask!;
        Assert.True(bigPage.ReadmeTooLarge && bigPage.Error is null, bigPage.Error);
        shell.Back();

        // README as markdown blocks.
        shell.OpenRepo(shell.ActiveRepos.Single(r => r.Name == "mobile-browse"));
        var page = Top<RepoPageViewModel>(shell);
        Assert.Equal("alice/mobile-browse", shell.Title);
        // The README parses into two blocks, a heading and a paragraph.
        await Phone.Until(() => page.ReadmeBlocks.Count == 2, "README");
        Assert.True(page.ReadmeBlocks[0].IsHeading && page.HasReadme);

        // Files: folder, text file, markdown with the source toggle, binary downloaded to the cache.
        page.OpenFiles();
        var tree = Top<RepoTreePageViewModel>(shell);
        // The root at main holds README.md, src, img.bin and log.txt, four entries.
        await Phone.Until(() => tree.Entries.Count == 4, "корень дерева");
        tree.Open(tree.Entries.Single(e => e.Name == "src"));
        var src = Top<RepoTreePageViewModel>(shell);
        await Phone.Until(() => src.Entries.Count == 1, "папка src");
        src.Open(src.Entries[0]);
        var text = Top<RepoFilePageViewModel>(shell);
        await text.LoadCommand.ExecutionTask!;
        Assert.True(text.IsTextView, text.Error);
        // The text is "a\nB" with no trailing newline, and NumbersText holds one number per line,
        // so two lines give "1\n2".
        Assert.Equal(("a\nB", "1\n2"), (text.Text, text.NumbersText));
        // The first Back closes the file page and the second closes src, leaving the root tree on
        // top.
        shell.Back(); shell.Back();
        tree.Open(tree.Entries.Single(e => e.Name == "README.md"));
        var md = Top<RepoFilePageViewModel>(shell);
        await md.LoadCommand.ExecutionTask!;
        Assert.True(md.IsMarkdownView && md.Blocks.Count == 2);
        // ToggleSource switches the markdown view over to its plain text.
        md.ToggleSource();
        Assert.True(md.IsTextView);
        shell.Back();
        tree.Open(tree.Entries.Single(e => e.Name == "img.bin"));
        var bin = Top<RepoFilePageViewModel>(shell);
        // A binary file loads without a text view and asks for a download.
        await Phone.Until(() => bin.IsLoaded, "двоичный файл");
        Assert.True(bin.NeedsDownload);
        await bin.DownloadAsync();
        Assert.Equal("img.bin", shell.Sheet?.Title);
        // The first action of the download sheet is expected to hand the cached file to the
        // phone's saver. Saved records that cache path, so reading it back proves the bytes 0, 1,
        // 2 arrived intact.
        await shell.Sheet!.RunActionCommand.ExecuteAsync(shell.Sheet.Actions[0]);
        Assert.Equal(new byte[] { 0, 1, 2 }, File.ReadAllBytes(Assert.Single(phone.Saved)));
        // Closes the file page and the tree, back to the repository page.
        shell.Back(); shell.Back();

        // History in pages of 50, a commit with its files and a file's diff.
        page.OpenHistory();
        var history = Top<RepoHistoryPageViewModel>(shell);
        await history.LoadMoreCommand.ExecutionTask!;
        // With 205 commits the first page is 50 and more remain.
        Assert.True(history.Commits.Count == 50 && history.HasMore);
        await history.LoadMoreAsync();
        // Each LoadMoreAsync appends another 50, so the second call gives 100.
        Assert.Equal(100, history.Commits.Count);
        // Commits[0] is the newest, commit 205, which changes only log.txt.
        history.Open(history.Commits[0]);
        var commit = Top<RepoCommitPageViewModel>(shell);
        await Phone.Until(() => commit.Files.Count == 1, "файлы коммита");
        // ToggleAsync loads the file's diff and expands it; the added line is "+205".
        await commit.ToggleAsync(commit.Files[0]);
        Assert.True(commit.Files[0].Expanded);
        Assert.Contains(commit.Files[0].Lines, l => l.IsAdded && l.Text == "+205");
        shell.Back(); shell.Back();

        // Graph: older/newer pages and a branch pick.
        page.OpenGraph();
        var graph = Top<RepoGraphPageViewModel>(shell);
        await graph.LoadCommand.ExecutionTask!;
        Assert.True(graph.Rows.Count > 0 && graph.HasOlder);
        await graph.OlderAsync();
        // One step older already reaches the end of the history, so only newer is left.
        Assert.True(graph.HasNewer && !graph.HasOlder);
        await graph.NewerAsync();
        // Going newer from the second page returns the skip to 0.
        Assert.Equal(0, graph.Skip);
        await graph.PickBranchAsync();
        // Picking feature in the branch sheet reloads the graph for that branch; its newest row is
        // the one feature commit.
        await shell.Sheet!.RunActionCommand.ExecuteAsync(shell.Sheet.Actions.Single(a => a.Label == "feature"));
        Assert.Equal("feature", graph.BranchLabel);
        Assert.Equal("фича", graph.Rows[0].Node.Subject);
        shell.Back();

        // Refs: picking a tag sets the revision of the repository page.
        page.OpenRefs();
        var refs = Top<RepoRefsPageViewModel>(shell);
        // There are two branches (main, feature) and one tag (v1).
        await Phone.Until(() => refs.Tags.Count == 1 && refs.Branches.Count == 2, "ветки и теги");
        // Select pops back to the repository page and sets its revision, which the search below
        // uses.
        refs.Select("v1");
        Assert.Same(page, shell.Nav.Current);
        Assert.Equal("v1", page.Rev);

        // Code search at that revision.
        page.OpenSearch();
        var search = Top<RepoSearchPageViewModel>(shell);
        search.Query = "B";
        // A query of just "B" is expected to come back as an error, not hits.
        await search.SearchAsync();
        Assert.NotNull(search.Error);
        search.Query = "жирный";
        await search.SearchAsync();
        // At v1 the word appears only in README.md.
        Assert.Equal("README.md", Assert.Single(search.Hits).Path);
        shell.Back();

        // Issues by state and the issue page.
        page.OpenIssues();
        var issues = Top<RepoIssuesPageViewModel>(shell);
        // The list opens filtered to open issues: only issue 1.
        await Phone.Until(() => issues.Issues.Count == 1, "открытые задачи");
        issues.PickState();
        // The "all" state adds the closed issue 2.
        await shell.Sheet!.RunActionCommand.ExecuteAsync(shell.Sheet.Actions.Single(a => a.Label == "Все"));
        Assert.Equal(2, issues.Issues.Count);
        issues.Open(issues.Issues.Single(i => i.Number == 1));
        var issue = Top<RepoIssuePageViewModel>(shell);
        await Phone.Until(() => issue.Detail != null, "задача");
        Assert.Equal("Задача #1", shell.Title);
        Assert.Equal("открыта", issue.StateLabel);
        shell.Back(); shell.Back();

        // Pull requests by state and the pull page with its commits.
        page.OpenPulls();
        var pulls = Top<RepoPullsPageViewModel>(shell);
        // The open pull from feature to main is the only pull; the closed filter shows none, and
        // "all" shows it again.
        await Phone.Until(() => pulls.Pulls.Count == 1, "открытые pull requests");
        pulls.PickState();
        await shell.Sheet!.RunActionCommand.ExecuteAsync(shell.Sheet.Actions.Single(a => a.Label == "Закрытые"));
        Assert.Empty(pulls.Pulls);
        pulls.PickState();
        await shell.Sheet!.RunActionCommand.ExecuteAsync(shell.Sheet.Actions.Single(a => a.Label == "Все"));
        pulls.Open(Assert.Single(pulls.Pulls));
        var pull = Top<RepoPullPageViewModel>(shell);
        await pull.LoadCommand.ExecutionTask!;
        // Feature's parent, commit :2, is already on main, so the pull holds only the feature
        // commit.
        Assert.Equal("фича", Assert.Single(pull.Commits).Subject);
        Assert.True(pull.HasDiff);
    }
}
