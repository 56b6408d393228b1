using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Reliquary.Core;
using Reliquary.Core.Dto;
using Xunit;

namespace Reliquary.Tests;

[Collection(ServerFixture.Name)]
public sealed class RepoApiTests(ServerFixture f)
{
    async Task Git(string dir, params string[] args)
    {
        var r = await f.Git.RunAsync(dir, args);
        Assert.True(r.Ok, string.Join(' ', args) + ": " + r.Stderr);
    }

    /// Clones with the token through a credential helper (CloneService's way); returns the work tree.
    async Task<string> CloneAsync(string cloneUrl, string token)
    {
        var parent = f.NewDir();
        var res = await f.Git.StreamAsync(parent, [.. f.Credentials(token), "clone", "--progress", cloneUrl, "w"], _ => { });
        Assert.True(res.Ok, res.Stderr);
        return Path.Combine(parent, "w");
    }

    Task PushAsync(string dir, params string[] refs) => Git(dir, [.. f.Credentials(f.Token), "push", "origin", .. refs]);

    static void Write(string dir, string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, path))!);
        File.WriteAllText(Path.Combine(dir, path), text);
    }

    /// main: c1 (README.md, src/app.txt "a\nb\n", img.bin) → c2 (app.txt "a\nB\n"), tag v1 on c2;
    /// feature: c2 → c3 (feature.txt); clash: c1 → c4 (app.txt "a\nX\n").
    async Task<(RepoDetail Repo, string Work)> SeedAsync(ServerClient c, string name)
    {
        var repo = await c.CreateRepoAsync(new CreateRepoRequest(name));
        var w = await CloneAsync(repo.CloneUrl, f.Token);
        Write(w, "README.md", "# Hello\nworld\n");
        Write(w, "src/app.txt", "a\nb\n");
        File.WriteAllBytes(Path.Combine(w, "img.bin"), [0, 1, 2, 0, 255]);
        await Git(w, "add", ".");
        await Git(w, "commit", "-m", "first");
        await Git(w, "branch", "clash");
        Write(w, "src/app.txt", "a\nB\n");
        await Git(w, "commit", "-am", "second");
        await Git(w, "tag", "-a", "v1", "-m", "v1");
        await Git(w, "checkout", "-b", "feature");
        Write(w, "feature.txt", "new\n");
        await Git(w, "add", ".");
        await Git(w, "commit", "-m", "feature");
        await Git(w, "checkout", "clash");
        Write(w, "src/app.txt", "a\nX\n");
        await Git(w, "commit", "-am", "clash");
        await PushAsync(w, "main", "feature", "clash", "v1");
        return (repo, w);
    }

    [Fact]
    public async Task Create_list_clone_and_push_with_the_token()
    {
        using var c = f.Client(f.Token);
        var repo = await c.CreateRepoAsync(new CreateRepoRequest("pushme", "private", "d"));
        Assert.Equal(f.Url + "/alice/pushme.git", repo.CloneUrl);
        Assert.Equal("main", repo.DefaultBranch);
        Assert.Equal(HttpStatusCode.Conflict, (await Assert.ThrowsAsync<ApiException>(() => c.CreateRepoAsync(new CreateRepoRequest("pushme")))).Status);

        var w = await CloneAsync(repo.CloneUrl, f.Token);
        Write(w, "a.txt", "hi\n");
        await Git(w, "add", ".");
        await Git(w, "commit", "-m", "one");
        await PushAsync(w, "main");
        Assert.NotEmpty((await c.ReposAsync()).Single(r => r.Name == "pushme").LastPushedAt!);
        Assert.Equal("one", (await c.CommitsAsync("alice", "pushme", null, 0, 10)).Single().Subject);

        // A private repo is another user's 404, over the API and over git.
        var other = await f.NewUserAsync("hank");
        using var h = f.Client(other);
        Assert.DoesNotContain(await h.ReposAsync(), r => r.Name == "pushme");
        Assert.Equal(HttpStatusCode.NotFound, (await Assert.ThrowsAsync<ApiException>(() => h.RepoAsync("alice", "pushme"))).Status);
        var denied = await f.Git.StreamAsync(f.NewDir(), [.. f.Credentials(other), "clone", repo.CloneUrl, "w"], _ => { });
        Assert.False(denied.Ok);
    }

    [Fact]
    public async Task Missing_repo_is_404_and_an_empty_one_has_no_readme()
    {
        using var c = f.Client(f.Token);
        var missing = await Assert.ThrowsAsync<ApiException>(() => c.RepoAsync("alice", "no-such-repo"));
        Assert.Equal(HttpStatusCode.NotFound, missing.Status);
        Assert.Equal("not_found", missing.Code);
        await c.CreateRepoAsync(new CreateRepoRequest("empty"));
        Assert.Equal("empty_repo", (await Assert.ThrowsAsync<ApiException>(() => c.ReadmeAsync("alice", "empty", null))).Code);
    }

    [Fact]
    public async Task Browsing_is_computed_from_the_pushed_history()
    {
        using var c = f.Client(f.Token);
        await SeedAsync(c, "browse");
        const string o = "alice", n = "browse";

        var readme = await c.ReadmeAsync(o, n, null);
        Assert.Equal(("README.md", true, "# Hello\nworld\n"), (readme.Name, readme.IsMarkdown, readme.Text));
        var root = await c.TreeAsync(o, n, null, null);
        Assert.Equal(["src", "README.md", "img.bin"], root.Entries.Select(e => e.Name));
        Assert.True(root.Entries[0].IsDir);
        Assert.Equal("src/app.txt", (await c.TreeAsync(o, n, "main", "src")).Entries.Single().Path);
        Assert.Equal("a\nB\n", (await c.BlobAsync(o, n, null, "src/app.txt")).Text);
        Assert.Equal("a\nX\n", (await c.BlobAsync(o, n, "clash", "src/app.txt")).Text);
        var bin = await c.BlobAsync(o, n, null, "img.bin");
        Assert.True(bin.Binary);
        Assert.Null(bin.Text);
        var dest = Path.Combine(f.NewDir(), "img.bin");
        await c.DownloadRawAsync(o, n, null, "img.bin", dest);
        Assert.Equal([0, 1, 2, 0, 255], File.ReadAllBytes(dest));

        var commits = await c.CommitsAsync(o, n, null, 0, 10);
        Assert.Equal(["second", "first"], commits.Select(x => x.Subject));
        Assert.Equal("first", (await c.CommitsAsync(o, n, null, 1, 1)).Single().Subject);
        var detail = await c.CommitAsync(o, n, commits[0].Sha);
        var file = detail.Files.Single();
        Assert.Equal(("src/app.txt", "M", 1, 1), (file.Path, file.Status, file.Additions, file.Deletions));
        Assert.Equal(3, (await c.CommitAsync(o, n, commits[1].Sha)).Files.Count);
        Assert.Contains("+B", (await c.CommitDiffAsync(o, n, commits[0].Sha, "src/app.txt")).Text);

        var graph = await c.GraphAsync(o, n);
        Assert.Equal(4, graph.Nodes.Count);
        Assert.Equal(2, graph.Lanes);
        Assert.Contains(graph.Nodes, x => x.BranchTips.Contains("feature"));
        Assert.Equal(2, (await c.GraphAsync(o, n, "main")).Nodes.Count);

        var branches = await c.BranchesAsync(o, n);
        Assert.Equal(["clash", "feature", "main"], branches.Select(b => b.Name));
        Assert.True(branches.Single(b => b.Name == "main").IsDefault);
        Assert.Equal(commits[0].Sha, (await c.TagsAsync(o, n)).Single(t => t.Name == "v1").Sha);

        var found = await c.SearchAsync(o, n, "WORLD");
        Assert.Equal(("README.md", 2, "world"), (found.Files.Single().Path, found.Files[0].Matches[0].Number, found.Files[0].Matches[0].Text));
    }

    [Fact]
    public async Task Issues_have_comments_and_state()
    {
        using var c = f.Client(f.Token);
        await c.CreateRepoAsync(new CreateRepoRequest("issues"));
        var one = await c.CreateIssueAsync("alice", "issues", new CreateIssueRequest("Crash", "on start"));
        var two = await c.CreateIssueAsync("alice", "issues", new CreateIssueRequest("Typo"));
        Assert.Equal((1, 2, "open"), (one.Number, two.Number, one.State));
        await c.CreateIssueCommentAsync("alice", "issues", 1, new CreateCommentRequest("seen it"));
        Assert.Equal("closed", (await c.PatchIssueAsync("alice", "issues", 2, new PatchIssueRequest(State: "closed"))).State);

        Assert.Equal([1], (await c.IssuesAsync("alice", "issues", "open")).Select(i => i.Number));
        Assert.Equal([2], (await c.IssuesAsync("alice", "issues", "closed")).Select(i => i.Number));
        Assert.Equal(2, (await c.IssuesAsync("alice", "issues")).Count);
        var d = await c.IssueAsync("alice", "issues", 1);
        Assert.Equal(("on start", 1, "seen it"), (d.Body, d.Comments, d.CommentsThread.Single().Body));
        Assert.NotNull((await c.IssueAsync("alice", "issues", 2)).ClosedAt);
        Assert.Equal(HttpStatusCode.NotFound, (await Assert.ThrowsAsync<ApiException>(() => c.IssueAsync("alice", "issues", 9))).Status);
    }

    [Fact]
    public async Task Pulls_show_commits_diff_and_conflicts()
    {
        using var c = f.Client(f.Token);
        await SeedAsync(c, "pulls");
        using var http = new HttpClient { BaseAddress = new Uri(f.Url + "/") };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", f.Token);
        foreach (var (title, src) in new[] { ("Feature", "feature"), ("Clash", "clash") })
            (await http.PostAsJsonAsync("api/repos/alice/pulls/pulls", new { title, body = "b", sourceBranch = src, targetBranch = "main" })).EnsureSuccessStatusCode();

        Assert.Equal([2, 1], (await c.PullsAsync("alice", "pulls", "open")).Select(p => p.Number));
        var ok = await c.PullAsync("alice", "pulls", 1);
        Assert.Equal(("feature", true, false), (ok.Commits.Single().Subject, ok.Mergeable, ok.Conflict));
        Assert.Contains("+++ b/feature.txt", ok.Diff);
        var clash = await c.PullAsync("alice", "pulls", 2);
        Assert.Equal((false, true), (clash.Mergeable, clash.Conflict));
    }
}
