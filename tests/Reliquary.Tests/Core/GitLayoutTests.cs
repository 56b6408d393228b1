using Reliquary.Core.Git;

namespace Reliquary.Tests.Core;

public class GitLayoutTests
{
    static string Line(string sha, string parents) => $"{sha}\0{parents}\0subject {sha}\0Ann\02026-01-01T10:00:00+00:00\n";

    [Fact]
    public void CommitGraph_puts_a_side_branch_in_its_own_lane_and_tips_on_nodes()
    {
        // m merges b into a; a and b both come from root r.
        var log = Line("m", "a b") + Line("b", "r") + Line("a", "r") + Line("r", "");
        var g = CommitGraph.Build(log, new Dictionary<string, List<string>> { ["m"] = ["main"] });

        var byId = g.Nodes.ToDictionary(n => n.Sha);
        Assert.Equal(2, g.Lanes);
        Assert.Equal(byId["m"].Y, byId["a"].Y);
        Assert.NotEqual(byId["a"].Y, byId["b"].Y);
        Assert.True(byId["m"].X > byId["a"].X && byId["a"].X > byId["r"].X);
        Assert.Equal(["main"], byId["m"].BranchTips);
        Assert.Equal(4, g.Edges.Count);
        Assert.False(g.HasOlder);
    }

    [Fact]
    public void CommitGraph_cuts_at_the_window_and_says_so()
    {
        var log = string.Concat(Enumerable.Range(0, CommitGraph.Window + 1).Select(i => Line("c" + i, "c" + (i + 1))));
        var g = CommitGraph.Build(log, new Dictionary<string, List<string>>());
        Assert.Equal(CommitGraph.Window, g.Nodes.Count);
        Assert.True(g.HasOlder);
    }

    [Fact]
    public void GitProgress_parses_percent_counters_and_remote_lines()
    {
        Assert.True(GitProgress.TryParse("Receiving objects:  45% (9/20), 1.20 MiB | 600.00 KiB/s", out var p));
        Assert.Equal((45, 9L, 20L, "1.20 MiB", "600.00 KiB/s", false), (p!.Percent, p.Current, p.Total, p.Bytes, p.Rate, p.Done));

        Assert.True(GitProgress.TryParse("remote: Counting objects: 57, done.", out var r));
        Assert.True(r!.Remote && r.Done);
        Assert.Equal((100, 57L), (r.Percent, r.Total));

        Assert.False(GitProgress.TryParse("fatal: repository not found", out _));
    }

    [Fact]
    public void IgnoreTemplates_offer_by_project_kind_and_stay_quiet_once_applied()
    {
        using var tmp = new TempDir();
        File.WriteAllText(Path.Combine(tmp.Path, "App.csproj"), "<Project/>");
        var t = IgnoreTemplates.Detect(tmp.Path, ["obj/x.json", "Program.cs"]);
        Assert.Same(IgnoreTemplates.DotNet, t);
        Assert.Null(IgnoreTemplates.Detect(tmp.Path, ["src/obj/x.json"]));

        File.WriteAllText(Path.Combine(tmp.Path, ".gitignore"), "keep.me");
        IgnoreTemplates.Apply(tmp.Path, t!);
        Assert.StartsWith("keep.me\n\n", File.ReadAllText(Path.Combine(tmp.Path, ".gitignore")));
        Assert.Null(IgnoreTemplates.Detect(tmp.Path, ["obj/x.json"]));

        Directory.CreateDirectory(Path.Combine(tmp.Path, "ProjectSettings"));
        File.WriteAllText(Path.Combine(tmp.Path, "ProjectSettings", "ProjectVersion.txt"), "");
        Assert.Same(IgnoreTemplates.Node, IgnoreTemplates.Detect(tmp.Path, ["node_modules/a.js"]));
    }
}
