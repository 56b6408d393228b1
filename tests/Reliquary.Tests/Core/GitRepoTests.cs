/*
 * Tests GitRepo against porcelain status text and against real repositories made in temp folders
 * with the located git executable. ParseStatus is fed NUL-separated branch headers and entries
 * directly. The commit tests init a repo, write files, commit through CommitSelectiveAsync and
 * read the result back with CommitCardAsync and StatusAsync. One test gives GitRunner a short
 * Timeout to check that a cancelled call also ends the command it spawned.
 */
using Reliquary.Core.Git;

namespace Reliquary.Tests;

public class GitRepoTests
{
    /// <summary>
    /// Sets a local identity, so commits work without any global git config.
    /// </summary>
    static async Task<GitRepo> NewRepoAsync(string dir)
    {
        var git = GitRunner.Locate();
        await git.RunAsync(dir, ["init", "-q", "-b", "main"]);
        await git.RunAsync(dir, ["config", "user.name", "Test"]);
        await git.RunAsync(dir, ["config", "user.email", "test@localhost"]);
        return new GitRepo(git, dir);
    }

    [Fact]
    public void ParseStatus_reads_branch_counts_rename_and_both_sides()
    {
        // A branch header with ahead/behind counts, a rename whose original path follows as its
        // own NUL field, a file changed in both index and worktree, and an untracked file.
        var raw = "## main...origin/main [ahead 3, behind 1]\0R  new.txt\0old.txt\0MM both.txt\0?? extra.txt\0";
        var s = GitRepo.ParseStatus(raw);

        Assert.Equal(("main", "origin/main", 3, 1), (s.Branch, s.Upstream, s.Ahead, s.Behind));
        Assert.Equal(["new.txt", "both.txt"], s.Staged.Select(c => c.Path));
        Assert.Equal("old.txt", s.Staged[0].OrigPath);
        // The MM entry is listed in both Staged and Unstaged.
        Assert.Equal("both.txt", Assert.Single(s.Unstaged).Path);
        Assert.Equal(ChangeKind.Untracked, Assert.Single(s.Untracked).Kind);
    }

    [Fact]
    public void ParseStatus_gone_upstream_detached_and_fresh_repo()
    {
        // A [gone] upstream reads as no upstream; an unborn branch still reports its name and
        // counts as clean, even when a gone upstream follows.
        Assert.Null(GitRepo.ParseStatus("## main...origin/main [gone]\0").Upstream);
        Assert.True(GitRepo.ParseStatus("## HEAD (no branch)\0").Detached);
        var fresh = GitRepo.ParseStatus("## No commits yet on main\0");
        Assert.Equal("main", fresh.Branch);
        Assert.True(fresh.Clean);
        var emptyClone = GitRepo.ParseStatus("## No commits yet on main...origin/main [gone]\0");
        Assert.Equal(("main", null), (emptyClone.Branch, emptyClone.Upstream));
    }

    [Fact]
    public async Task CommitSelective_commits_only_checked_paths_and_a_rename()
    {
        using var tmp = new TempDir();
        var repo = await NewRepoAsync(tmp.Path);
        File.WriteAllText(Path.Combine(tmp.Path, "a.txt"), "a\n");
        File.WriteAllText(Path.Combine(tmp.Path, "b.txt"), "b\n");
        await repo.CommitSelectiveAsync(["a.txt", "b.txt"], "first", "", "", "");

        File.Move(Path.Combine(tmp.Path, "a.txt"), Path.Combine(tmp.Path, "renamed.txt"));
        File.WriteAllText(Path.Combine(tmp.Path, "b.txt"), "b changed\n");
        // Selecting both the old and the new name of the moved file commits the rename, while the
        // edit to b.txt stays uncommitted.
        await repo.CommitSelectiveAsync(["a.txt", "renamed.txt"], "rename", "details here", "", "");

        var card = await repo.CommitCardAsync("HEAD");
        var renamed = Assert.Single(card.Files);
        // The card shows the rename as status R with both paths.
        Assert.Equal(('R', "renamed.txt", "a.txt"), (renamed.Status, renamed.Path, renamed.OldPath));
        var left = await repo.StatusAsync();
        Assert.Equal("b.txt", Assert.Single(left.Unstaged).Path);
        Assert.Empty(left.Staged);
    }

    [Fact]
    public async Task A_raw_git_call_past_its_timeout_is_ended_with_what_it_started()
    {
        using var tmp = new TempDir();
        var marker = Path.Combine(tmp.Path, "finished");
        // The alias sleeps two seconds and then touches the marker. With a 500 ms timeout the call
        // is cancelled, and after waiting three seconds the missing marker shows the child never
        // reached touch.
        var git = new GitRunner(GitRunner.Locate().GitPath) { Timeout = TimeSpan.FromMilliseconds(500) };
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            git.RunRawAsync(tmp.Path, ["-c", $"alias.slow=!sleep 2 && touch '{marker}'", "slow"]));
        await Task.Delay(3000);
        Assert.False(File.Exists(marker));
    }

    [Fact]
    public async Task CommitSelective_refuses_an_empty_selection()
    {
        using var tmp = new TempDir();
        var repo = await NewRepoAsync(tmp.Path);
        // An empty path list throws GitException.
        await Assert.ThrowsAsync<GitException>(() => repo.CommitSelectiveAsync([], "x", "", "", ""));
    }
}
