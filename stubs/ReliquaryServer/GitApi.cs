// Stand-in for the Reliquary server: repositories (bare repos under <data>/repos), browsing computed
// with git, issues, pulls (opened by the stand-in-only POST .../pulls for seeding) and git over
// HTTP through `git http-backend` (HTTP Basic, the password is the token).
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Reliquary.Core.Dto;
using Reliquary.Core.Git;
using CommitInfo = Reliquary.Core.Dto.CommitInfo;

namespace Reliquary.Server;

/// Stand-in only: opens a pull request (no client opens one).
public sealed record CreatePullRequest(string Title, string? Body, string SourceBranch, string TargetBranch);

public static partial class GitApi
{
    const int MaxText = 1 << 20;
    const int GraphPage = 200;
    static readonly GitRunner Git = GitRunner.Locate();

    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._-]{0,99}$")]
    private static partial Regex NameRx();

    public static bool ValidName(string s) => NameRx().IsMatch(s) && !s.EndsWith(".git", StringComparison.OrdinalIgnoreCase);

    static string Dir(Store st, RepoRec r) => Path.Combine(st.ReposDir, r.Owner, r.Name + ".git");

    /// Репозиторий, видимый пользователю (свой или публичный), иначе 404.
    static RepoRec Find(Store st, UserRec u, string owner, string name)
    {
        lock (st.Gate)
        {
            var r = st.S.Repos.FirstOrDefault(x => x.Owner == owner && x.Name == name);
            if (r is null || (r.Owner != u.Login && r.Visibility != "public"))
                throw new ApiFail(404, "not_found", $"репозиторий {owner}/{name} не найден");
            return r;
        }
    }

    static string Role(RepoRec r, UserRec u) => r.Owner == u.Login ? "owner" : "reader";

    static RepoInfo Info(RepoRec r, UserRec u) =>
        new(r.Id, r.Owner, r.Name, r.Description, r.Visibility, r.DefaultBranch, r.CreatedAt, r.UpdatedAt, r.LastPushedAt, Role(r, u));

    static RepoDetail Detail(HttpContext c, RepoRec r, UserRec u) =>
        new(r.Id, r.Owner, r.Name, r.Description, r.Visibility, r.DefaultBranch, r.CreatedAt, r.UpdatedAt,
            r.LastPushedAt ?? "", Role(r, u), ServerApp.BaseUrl(c) + "/" + r.Owner + "/" + r.Name + ".git",
            [new CollaboratorInfo(r.Owner, "owner")]);

    static async Task<string> Out(string dir, params string[] args)
    {
        var r = await Git.RunRawAsync(dir, args);
        return r.Ok ? r.Stdout : throw new ApiFail(500, "git_failed", r.Stderr.Trim());
    }

    /// git with its stdout as bytes (blobs may be binary).
    static async Task<(int Exit, byte[] Bytes)> Bytes(string dir, params string[] args)
    {
        using var p = Start(dir, args, null);
        p.StandardInput.Close();
        var ms = new MemoryStream();
        var err = p.StandardError.ReadToEndAsync();
        await p.StandardOutput.BaseStream.CopyToAsync(ms);
        await p.WaitForExitAsync();
        await err;
        return (p.ExitCode, ms.ToArray());
    }

    static Process Start(string? dir, IEnumerable<string> args, IDictionary<string, string>? env)
    {
        var psi = new ProcessStartInfo(Git.GitPath)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
        };
        if (dir is not null) psi.WorkingDirectory = dir;
        foreach (var a in args) psi.ArgumentList.Add(a);
        foreach (var v in new[] { "GIT_DIR", "GIT_WORK_TREE", "GIT_INDEX_FILE" }) psi.Environment.Remove(v);
        if (env is not null) foreach (var (k, v) in env) psi.Environment[k] = v;
        return Process.Start(psi)!;
    }

    /// rev (или ветка по умолчанию) → sha коммита; пустой репозиторий — empty_repo.
    static async Task<(string Rev, string Sha)> Resolve(string dir, RepoRec r, string? rev)
    {
        rev = string.IsNullOrEmpty(rev) ? r.DefaultBranch : rev;
        var res = await Git.RunRawAsync(dir, ["rev-parse", "--verify", "-q", rev + "^{commit}"]);
        if (res.Ok) return (rev, res.Stdout.Trim());
        await EnsureNotEmpty(dir);
        throw new ApiFail(404, "rev_not_found", "нет ревизии " + rev);
    }

    static async Task EnsureNotEmpty(string dir)
    {
        if ((await Out(dir, "for-each-ref", "--count=1", "refs/heads")).Trim().Length == 0)
            throw new ApiFail(404, "empty_repo", "в репозитории ещё нет коммитов");
    }

    static bool IsMarkdown(string path) =>
        path.EndsWith(".md", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".markdown", StringComparison.OrdinalIgnoreCase);

    static bool IsBinary(byte[] b) => b.AsSpan(0, Math.Min(b.Length, 8000)).IndexOf((byte)0) >= 0;

    static string[] Fields(string rec) => rec.TrimStart('\n').Split('\0');

    static List<string> Parents(string s) => s.Split([' ', '\n'], StringSplitOptions.RemoveEmptyEntries).ToList();

    public static void Map(WebApplication app)
    {
        app.MapGet("api/repos", (HttpContext c, Store st) =>
        {
            var u = ServerApp.Me(c);
            lock (st.Gate)
                return st.S.Repos.Where(r => r.Owner == u.Login || r.Visibility == "public")
                    .OrderBy(r => r.Owner).ThenBy(r => r.Name).Select(r => Info(r, u)).ToList();
        });

        app.MapPost("api/repos", async (HttpContext c, CreateRepoRequest req, Store st) =>
        {
            var u = ServerApp.Me(c);
            if (!ValidName(req.Name ?? "")) throw new ApiFail(400, "bad_name", "недопустимое имя репозитория");
            var vis = req.Visibility is "public" ? "public" : "private";
            RepoRec r;
            lock (st.Gate)
            {
                if (st.S.Repos.Any(x => x.Owner == u.Login && x.Name.Equals(req.Name, StringComparison.OrdinalIgnoreCase)))
                    throw new ApiFail(409, "repo_exists", "репозиторий с таким именем уже есть");
                var now = Store.Now();
                r = new RepoRec { Id = st.NextId(), Owner = u.Login, Name = req.Name!, Description = req.Description ?? "", Visibility = vis, CreatedAt = now, UpdatedAt = now };
                st.S.Repos.Add(r);
                st.Save();
            }
            var dir = Dir(st, r);
            Directory.CreateDirectory(dir);
            await Out(dir, "init", "--bare", "-q", "-b", r.DefaultBranch);
            await Out(dir, "config", "http.receivepack", "true");
            return Results.Json(Detail(c, r, u), statusCode: 201);
        });

        const string R = "api/repos/{owner}/{name}";

        app.MapGet(R, (HttpContext c, string owner, string name, Store st) =>
            Detail(c, Find(st, ServerApp.Me(c), owner, name), ServerApp.Me(c)));

        app.MapGet(R + "/readme", async (HttpContext c, string owner, string name, string? rev, Store st) =>
        {
            var r = Find(st, ServerApp.Me(c), owner, name);
            var dir = Dir(st, r);
            var (rv, sha) = await Resolve(dir, r, rev);
            var names = (await Out(dir, "ls-tree", "-z", "--name-only", sha)).Split('\0')
                .Where(n => n.StartsWith("readme", StringComparison.OrdinalIgnoreCase)).ToList();
            var file = names.FirstOrDefault(IsMarkdown) ?? names.FirstOrDefault();
            // Без README — пустое имя: клиент показывает «README нет», а не ошибку.
            if (file is null) return new ReadmeResponse(rv, "", false, false, null);
            var (_, bytes) = await Bytes(dir, "cat-file", "blob", sha + ":" + file);
            var tooLarge = bytes.Length > MaxText;
            return new ReadmeResponse(rv, file, IsMarkdown(file), tooLarge, tooLarge ? null : Encoding.UTF8.GetString(bytes));
        });

        app.MapGet(R + "/tree", async (HttpContext c, string owner, string name, string? rev, string? path, Store st) =>
        {
            var r = Find(st, ServerApp.Me(c), owner, name);
            var dir = Dir(st, r);
            var (rv, sha) = await Resolve(dir, r, rev);
            path = (path ?? "").Trim('/');
            var res = await Git.RunRawAsync(dir, ["ls-tree", "-z", path.Length == 0 ? sha : sha + ":" + path]);
            if (!res.Ok) throw new ApiFail(404, "not_found", "нет такой папки: " + path);
            var entries = new List<TreeEntryInfo>();
            foreach (var e in res.Stdout.Split('\0', StringSplitOptions.RemoveEmptyEntries))
            {
                var tab = e.IndexOf('\t');
                var m = e[..tab].Split(' ');
                var n = e[(tab + 1)..];
                entries.Add(new TreeEntryInfo(n, path.Length == 0 ? n : path + "/" + n, m[1], m[0], m[2]));
            }
            return new TreeResponse(rv, sha, path,
                entries.OrderBy(e => e.Type == "tree" ? 0 : 1).ThenBy(e => e.Name, StringComparer.Ordinal).ToList());
        });

        app.MapGet(R + "/blob", async (HttpContext c, string owner, string name, string? rev, string path, Store st) =>
        {
            var r = Find(st, ServerApp.Me(c), owner, name);
            var dir = Dir(st, r);
            var (rv, sha) = await Resolve(dir, r, rev);
            var obj = await Git.RunRawAsync(dir, ["rev-parse", "--verify", "-q", sha + ":" + path]);
            var size = await Git.RunRawAsync(dir, ["cat-file", "-s", sha + ":" + path]);
            if (!obj.Ok || !size.Ok) throw new ApiFail(404, "not_found", "нет такого файла: " + path);
            var len = long.Parse(size.Stdout.Trim());
            if (len > MaxText) return new BlobResponse(rv, path, obj.Stdout.Trim(), len, false, true, IsMarkdown(path), null);
            var (_, bytes) = await Bytes(dir, "cat-file", "blob", sha + ":" + path);
            var bin = IsBinary(bytes);
            return new BlobResponse(rv, path, obj.Stdout.Trim(), len, bin, false, IsMarkdown(path), bin ? null : Encoding.UTF8.GetString(bytes));
        });

        app.MapGet(R + "/raw", async (HttpContext c, string owner, string name, string? rev, string path, Store st) =>
        {
            var r = Find(st, ServerApp.Me(c), owner, name);
            var dir = Dir(st, r);
            var (_, sha) = await Resolve(dir, r, rev);
            var size = await Git.RunRawAsync(dir, ["cat-file", "-s", sha + ":" + path]);
            if (!size.Ok) throw new ApiFail(404, "not_found", "нет такого файла: " + path);
            c.Response.ContentType = "application/octet-stream";
            c.Response.ContentLength = long.Parse(size.Stdout.Trim());
            using var p = Start(dir, ["cat-file", "blob", sha + ":" + path], null);
            p.StandardInput.Close();
            await p.StandardOutput.BaseStream.CopyToAsync(c.Response.Body, c.RequestAborted);
            await p.WaitForExitAsync();
        });

        app.MapGet(R + "/commits", async (HttpContext c, string owner, string name, string? rev, int? skip, int? limit, Store st) =>
        {
            var r = Find(st, ServerApp.Me(c), owner, name);
            var dir = Dir(st, r);
            var (_, sha) = await Resolve(dir, r, rev);
            var raw = await Out(dir, "log", "--format=%H%x00%an%x00%ae%x00%aI%x00%P%x00%s%x00%b%x1e",
                "--skip=" + Math.Max(0, skip ?? 0), "-n", Math.Clamp(limit ?? 50, 1, 500).ToString(), sha);
            return raw.Split('\x1e').Where(s => s.Trim().Length > 0).Select(s =>
            {
                var f = Fields(s);
                return new CommitInfo(f[0], f[0][..10], f[1], f[2], f[3], f[5], f[6].TrimEnd('\n'), Parents(f[4]));
            }).ToList();
        });

        app.MapGet(R + "/commits/{sha}", async (HttpContext c, string owner, string name, string sha, Store st) =>
        {
            var r = Find(st, ServerApp.Me(c), owner, name);
            var dir = Dir(st, r);
            var (_, full) = await Resolve(dir, r, sha);
            var f = Fields((await Out(dir, "show", "-s", "--format=%H%x00%an%x00%ae%x00%aI%x00%P%x00%s%x00%b", full)));
            var parents = Parents(f[4]);
            string[] range = parents.Count > 0 ? [parents[0], full] : ["--root", full];
            var names = (await Out(dir, ["diff-tree", "-r", "-M", "-z", "--no-commit-id", "--name-status", .. range])).Split('\0');
            var nums = (await Out(dir, ["diff-tree", "-r", "-M", "-z", "--no-commit-id", "--numstat", .. range])).Split('\0');
            var files = new List<CommitFileInfo>();
            int ni = 0, si = 0;
            while (ni < names.Length && names[ni].Length > 0)
            {
                var status = names[ni++][..1];
                var old = status is "R" or "C" ? names[ni++] : "";
                var path = names[ni++];
                var counts = nums[si++].Split('\t');
                if (counts[2].Length == 0) si += 2; // rename: "a\td\t\0old\0new\0"
                var bin = counts[0] == "-";
                int add = bin ? 0 : int.Parse(counts[0]), del = bin ? 0 : int.Parse(counts[1]);
                files.Add(new CommitFileInfo(path, old, status, bin, !bin && add + del > 0, add, del));
            }
            const int maxFiles = 500;
            return new CommitDetail(f[0], f[0][..10], f[1], f[2], f[3], f[5], f[6].TrimEnd('\n'), parents,
                parents.Count > 1, files.Count > maxFiles, files.Take(maxFiles).ToList());
        });

        app.MapGet(R + "/commits/{sha}/diff", async (HttpContext c, string owner, string name, string sha, string path, Store st) =>
        {
            var r = Find(st, ServerApp.Me(c), owner, name);
            var dir = Dir(st, r);
            var (_, full) = await Resolve(dir, r, sha);
            var parents = Parents(await Out(dir, "show", "-s", "--format=%P", full));
            string[] range = parents.Count > 0 ? [parents[0], full] : ["--root", full];
            var text = await Out(dir, ["diff-tree", "-p", "-r", "--no-commit-id", .. range, "--", path]);
            var bin = Regex.IsMatch(text, "^Binary files .* differ$", RegexOptions.Multiline);
            var tooLarge = text.Length > MaxText;
            return new FileDiffResponse(full, path, bin, tooLarge, tooLarge ? "" : text);
        });

        app.MapGet(R + "/graph", async (HttpContext c, string owner, string name, string? branch, int? skip, Store st) =>
        {
            var r = Find(st, ServerApp.Me(c), owner, name);
            var dir = Dir(st, r);
            await EnsureNotEmpty(dir);
            var from = string.IsNullOrEmpty(branch) ? "--all" : (await Resolve(dir, r, branch)).Sha;
            var log = await Out(dir, "log", "--format=%H%x00%P%x00%s%x00%an%x00%aI", "--date=iso-strict", "--topo-order",
                "-n", (GraphPage + 1).ToString(), "--skip=" + Math.Max(0, skip ?? 0), from);
            var tips = new Dictionary<string, List<string>>();
            foreach (var line in (await Out(dir, "for-each-ref", "--format=%(objectname) %(refname:short)", "refs/heads/"))
                         .Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                var sp = line.IndexOf(' ');
                if (!tips.TryGetValue(line[..sp], out var l)) tips[line[..sp]] = l = [];
                l.Add(line[(sp + 1)..]);
            }
            var g = CommitGraph.Build(log, tips);
            return new GraphResponse(branch ?? "", Math.Max(0, skip ?? 0), GraphPage,
                g.Nodes.Select(n => new GraphNodeInfo(n.Sha, n.Parents, n.Subject, n.AuthorName, n.AuthorTime.ToString("o"), n.X, n.Y, n.BranchTips)).ToList(),
                g.Edges.Select(e => new GraphEdgeInfo(e.FromSha, e.ToSha)).ToList(), g.Lanes, g.HasOlder);
        });

        app.MapGet(R + "/branches", async (HttpContext c, string owner, string name, Store st) =>
        {
            var r = Find(st, ServerApp.Me(c), owner, name);
            var raw = await Out(Dir(st, r), "for-each-ref", "--format=%(refname:short)%00%(objectname)", "refs/heads/");
            return raw.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split('\0'))
                .Select(f => new RepoBranchInfo(f[0], f[1], f[0] == r.DefaultBranch)).ToList();
        });

        app.MapGet(R + "/tags", async (HttpContext c, string owner, string name, Store st) =>
        {
            var r = Find(st, ServerApp.Me(c), owner, name);
            var raw = await Out(Dir(st, r), "for-each-ref", "--format=%(refname:short)%00%(objectname)%00%(*objectname)", "refs/tags/");
            return raw.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split('\0'))
                .Select(f => new RepoTagInfo(f[0], f[2].Length > 0 ? f[2] : f[1])).ToList();
        });

        app.MapGet(R + "/search", async (HttpContext c, string owner, string name, string q, string? rev, Store st) =>
        {
            var r = Find(st, ServerApp.Me(c), owner, name);
            var dir = Dir(st, r);
            var (rv, sha) = await Resolve(dir, r, rev);
            if (string.IsNullOrWhiteSpace(q)) throw new ApiFail(400, "bad_query", "пустой запрос");
            const int maxMatches = 1000;
            var res = await Git.RunRawAsync(dir, ["grep", "-z", "-n", "-I", "-i", "-F", "-e", q, sha]);
            var files = new List<(string Path, List<SearchMatchInfo> Matches)>();
            var count = 0;
            foreach (var line in res.Stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                var f = line.Split('\0', 3);
                if (f.Length < 3) continue;
                if (++count > maxMatches) break;
                var path = f[0][(sha.Length + 1)..];
                if (files.Count == 0 || files[^1].Path != path) files.Add((path, []));
                files[^1].Matches.Add(new SearchMatchInfo(int.Parse(f[1]), f[2]));
            }
            return new SearchResponse(q, rv, files.Select(f => new SearchFileInfo(f.Path, f.Matches)).ToList(),
                Math.Min(count, maxMatches), count > maxMatches);
        });

        MapIssues(app, R);
        MapPulls(app, R);
        app.Map("/{owner}/{repo}.git/{**rest}", GitHttp);
    }

    // ---- issues ----

    static IssueInfo IssueOf(Store st, IssueRec i) =>
        new(i.Number, i.Title, i.State, i.Author, i.CreatedAt, i.UpdatedAt, st.S.Comments.Count(x => x.RepoId == i.RepoId && x.Number == i.Number));

    static IssueRec FindIssue(Store st, RepoRec r, int number) =>
        st.S.Issues.FirstOrDefault(i => i.RepoId == r.Id && i.Number == number) ?? throw new ApiFail(404, "not_found", "нет задачи #" + number);

    static void MapIssues(WebApplication app, string R)
    {
        app.MapGet(R + "/issues", (HttpContext c, string owner, string name, string? state, Store st) =>
        {
            var r = Find(st, ServerApp.Me(c), owner, name);
            lock (st.Gate)
                return st.S.Issues.Where(i => i.RepoId == r.Id && (state is null or "" or "all" || i.State == state))
                    .OrderByDescending(i => i.Number).Select(i => IssueOf(st, i)).ToList();
        });

        app.MapGet(R + "/issues/{number:int}", (HttpContext c, string owner, string name, int number, Store st) =>
        {
            var r = Find(st, ServerApp.Me(c), owner, name);
            lock (st.Gate)
            {
                var i = FindIssue(st, r, number);
                var thread = st.S.Comments.Where(x => x.RepoId == r.Id && x.Number == number)
                    .Select(x => new CommentInfo(x.Id, x.Author, x.Body, x.CreatedAt)).ToList();
                return new IssueDetail(i.Number, i.Title, i.State, i.Author, i.CreatedAt, i.UpdatedAt, thread.Count, i.Body, i.ClosedAt, thread);
            }
        });

        app.MapPost(R + "/issues", (HttpContext c, string owner, string name, CreateIssueRequest req, Store st) =>
        {
            var u = ServerApp.Me(c);
            var r = Find(st, u, owner, name);
            if (string.IsNullOrWhiteSpace(req.Title)) throw new ApiFail(400, "bad_title", "нужен заголовок");
            lock (st.Gate)
            {
                var now = Store.Now();
                var i = new IssueRec
                {
                    RepoId = r.Id, Number = st.S.Issues.Where(x => x.RepoId == r.Id).Select(x => x.Number).DefaultIfEmpty(0).Max() + 1,
                    Title = req.Title, Body = req.Body ?? "", Author = u.Login, CreatedAt = now, UpdatedAt = now,
                };
                st.S.Issues.Add(i);
                st.Save();
                return Results.Json(IssueOf(st, i), statusCode: 201);
            }
        });

        app.MapPatch(R + "/issues/{number:int}", (HttpContext c, string owner, string name, int number, PatchIssueRequest req, Store st) =>
        {
            var r = Find(st, ServerApp.Me(c), owner, name);
            if (req.State is not (null or "open" or "closed")) throw new ApiFail(400, "bad_state", "state: open или closed");
            lock (st.Gate)
            {
                var i = FindIssue(st, r, number);
                var now = Store.Now();
                if (req.Title is not null) i.Title = req.Title;
                if (req.Body is not null) i.Body = req.Body;
                if (req.State is not null && req.State != i.State)
                {
                    i.State = req.State;
                    i.ClosedAt = req.State == "closed" ? now : null;
                }
                i.UpdatedAt = now;
                st.Save();
                return IssueOf(st, i);
            }
        });

        app.MapPost(R + "/issues/{number:int}/comments", (HttpContext c, string owner, string name, int number, CreateCommentRequest req, Store st) =>
        {
            var u = ServerApp.Me(c);
            var r = Find(st, u, owner, name);
            if (string.IsNullOrWhiteSpace(req.Body)) throw new ApiFail(400, "bad_body", "пустой комментарий");
            lock (st.Gate)
            {
                var i = FindIssue(st, r, number);
                var x = new CommentRec { Id = st.NextId(), RepoId = r.Id, Number = number, Author = u.Login, Body = req.Body, CreatedAt = Store.Now() };
                st.S.Comments.Add(x);
                i.UpdatedAt = x.CreatedAt;
                st.Save();
                return Results.Json(new CommentInfo(x.Id, x.Author, x.Body, x.CreatedAt), statusCode: 201);
            }
        });
    }

    // ---- pulls ----

    static PullInfo PullOf(PullRec p) =>
        new(p.Number, p.Title, p.State, p.Author, p.Source, p.Target, p.CreatedAt, p.UpdatedAt, "", "");

    static void MapPulls(WebApplication app, string R)
    {
        app.MapGet(R + "/pulls", (HttpContext c, string owner, string name, string? state, Store st) =>
        {
            var r = Find(st, ServerApp.Me(c), owner, name);
            lock (st.Gate)
                return st.S.Pulls.Where(p => p.RepoId == r.Id && (state is null or "" or "all" || p.State == state))
                    .OrderByDescending(p => p.Number).Select(PullOf).ToList();
        });

        app.MapPost(R + "/pulls", async (HttpContext c, string owner, string name, CreatePullRequest req, Store st) =>
        {
            var u = ServerApp.Me(c);
            var r = Find(st, u, owner, name);
            var dir = Dir(st, r);
            foreach (var b in new[] { req.SourceBranch, req.TargetBranch })
                if (!(await Git.RunRawAsync(dir, ["rev-parse", "--verify", "-q", "refs/heads/" + b])).Ok)
                    throw new ApiFail(400, "bad_branch", "нет ветки " + b);
            lock (st.Gate)
            {
                var now = Store.Now();
                var p = new PullRec
                {
                    RepoId = r.Id, Number = st.S.Pulls.Where(x => x.RepoId == r.Id).Select(x => x.Number).DefaultIfEmpty(0).Max() + 1,
                    Title = req.Title, Body = req.Body ?? "", Author = u.Login, Source = req.SourceBranch, Target = req.TargetBranch,
                    CreatedAt = now, UpdatedAt = now,
                };
                st.S.Pulls.Add(p);
                st.Save();
                return Results.Json(PullOf(p), statusCode: 201);
            }
        });

        app.MapGet(R + "/pulls/{number:int}", async (HttpContext c, string owner, string name, int number, Store st) =>
        {
            var r = Find(st, ServerApp.Me(c), owner, name);
            PullRec p;
            lock (st.Gate)
                p = st.S.Pulls.FirstOrDefault(x => x.RepoId == r.Id && x.Number == number) ?? throw new ApiFail(404, "not_found", "нет запроса #" + number);
            var dir = Dir(st, r);
            string src = "refs/heads/" + p.Source, dst = "refs/heads/" + p.Target;
            var exist = (await Git.RunRawAsync(dir, ["rev-parse", "--verify", "-q", src])).Ok
                        && (await Git.RunRawAsync(dir, ["rev-parse", "--verify", "-q", dst])).Ok;
            var commits = new List<PullCommit>();
            string diff = "";
            bool conflict = false;
            if (exist)
            {
                foreach (var line in (await Out(dir, "log", "--format=%H%x00%s%x00%an%x00%aI", dst + ".." + src)).Split('\n', StringSplitOptions.RemoveEmptyEntries))
                {
                    var f = line.Split('\0');
                    commits.Add(new PullCommit(f[0], f[1], f[2], f[3]));
                }
                diff = await Out(dir, "diff", dst + "..." + src);
                var merge = await Git.RunRawAsync(dir, ["merge-tree", "--write-tree", "--no-messages", dst, src]);
                conflict = merge.ExitCode == 1;
            }
            var tooLarge = diff.Length > MaxText;
            return new PullDetail(p.Number, p.Title, p.State, p.Author, p.Source, p.Target, p.CreatedAt, p.UpdatedAt, "", "",
                p.Body, "", commits, exist && !conflict && p.State == "open", conflict, tooLarge ? "" : diff, tooLarge);
        });
    }

    // ---- git over HTTP ----

    /// Пользователь из HTTP Basic (пароль — токен) или Bearer.
    static UserRec? GitUser(HttpContext c, Store st)
    {
        var h = c.Request.Headers.Authorization.ToString();
        if (h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return st.UserByToken(h[7..].Trim());
        if (!h.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return null;
        try
        {
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(h[6..].Trim()));
            return st.UserByToken(pair[(pair.IndexOf(':') + 1)..]);
        }
        catch (FormatException) { return null; }
    }

    static async Task GitHttp(HttpContext c, string owner, string repo, string? rest, Store st)
    {
        var u = GitUser(c, st);
        if (u is null)
        {
            c.Response.StatusCode = 401;
            c.Response.Headers.WWWAuthenticate = "Basic realm=\"Reliquary\"";
            return;
        }
        var r = Find(st, u, owner, repo);
        var push = c.Request.Query["service"] == "git-receive-pack" || rest == "git-receive-pack";
        if (push && r.Owner != u.Login) throw new ApiFail(403, "forbidden", "нет права на push");

        var env = new Dictionary<string, string>
        {
            ["GIT_PROJECT_ROOT"] = st.ReposDir,
            ["GIT_HTTP_EXPORT_ALL"] = "1",
            ["REMOTE_USER"] = u.Login,
            ["REMOTE_ADDR"] = c.Connection.RemoteIpAddress?.ToString() ?? "",
            ["PATH_INFO"] = "/" + r.Owner + "/" + r.Name + ".git/" + rest,
            ["QUERY_STRING"] = c.Request.QueryString.Value?.TrimStart('?') ?? "",
            ["REQUEST_METHOD"] = c.Request.Method,
            ["CONTENT_TYPE"] = c.Request.ContentType ?? "",
        };
        if (c.Request.ContentLength is { } len) env["CONTENT_LENGTH"] = len.ToString();
        if (c.Request.Headers.ContentEncoding.Count > 0) env["HTTP_CONTENT_ENCODING"] = c.Request.Headers.ContentEncoding.ToString();
        if (c.Request.Headers.TryGetValue("Git-Protocol", out var proto)) env["GIT_PROTOCOL"] = proto.ToString();

        using var p = Start(null, ["http-backend"], env);
        var err = p.StandardError.ReadToEndAsync();
        var feed = Task.Run(async () =>
        {
            try { await c.Request.Body.CopyToAsync(p.StandardInput.BaseStream); }
            finally { p.StandardInput.Close(); }
        });

        // CGI: заголовки до пустой строки, потом тело.
        var so = p.StandardOutput.BaseStream;
        var head = new MemoryStream();
        var buf = new byte[65536];
        int end = -1, skip = 0, n;
        while (end < 0 && (n = await so.ReadAsync(buf)) > 0)
        {
            head.Write(buf, 0, n);
            var text = Encoding.Latin1.GetString(head.GetBuffer(), 0, (int)head.Length);
            int a = text.IndexOf("\r\n\r\n", StringComparison.Ordinal), b = text.IndexOf("\n\n", StringComparison.Ordinal);
            (end, skip) = a >= 0 && (b < 0 || a < b) ? (a, 4) : (b, 2);
        }
        if (end < 0) throw new ApiFail(500, "git_failed", "git http-backend: " + (await err).Trim());
        var all = head.ToArray();
        foreach (var line in Encoding.Latin1.GetString(all, 0, end).Split('\n'))
        {
            var colon = line.IndexOf(':');
            if (colon <= 0) continue;
            string k = line[..colon].Trim(), v = line[(colon + 1)..].Trim();
            if (k.Equals("Status", StringComparison.OrdinalIgnoreCase)) c.Response.StatusCode = int.Parse(v.Split(' ')[0]);
            else if (k.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) c.Response.ContentLength = long.Parse(v);
            else c.Response.Headers[k] = v;
        }
        await c.Response.Body.WriteAsync(all.AsMemory(end + skip));
        await so.CopyToAsync(c.Response.Body);
        await feed;
        await p.WaitForExitAsync();
        await err;

        if (push && c.Request.Method == "POST") await AfterPush(st, r);
    }

    /// После push: время push'а; ветка по умолчанию — первая существующая, если HEAD указывает в пустоту.
    static async Task AfterPush(Store st, RepoRec r)
    {
        var dir = Dir(st, r);
        var branch = r.DefaultBranch;
        if (!(await Git.RunRawAsync(dir, ["rev-parse", "--verify", "-q", "refs/heads/" + branch])).Ok)
        {
            var first = (await Out(dir, "for-each-ref", "--count=1", "--format=%(refname:short)", "refs/heads/")).Trim();
            if (first.Length > 0)
            {
                await Out(dir, "symbolic-ref", "HEAD", "refs/heads/" + first);
                branch = first;
            }
        }
        lock (st.Gate)
        {
            r.DefaultBranch = branch;
            r.LastPushedAt = r.UpdatedAt = Store.Now();
            st.Save();
        }
    }
}
