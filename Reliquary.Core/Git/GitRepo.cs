namespace Reliquary.Core.Git;

/// <summary>
/// репозиторий — это папка на диске, которая хранит историю проекта. этот класс читает его состояние и ветки, выдаёт diff файлов, делает коммит ровно из выбранных человеком файлов с его сообщением, синхронизирует с сервером и строит историю коммитов; все команды запускаются через общий объект git внутри папки репозитория
/// </summary>
public sealed class GitRepo
{
    private readonly GitRunner _git;
    public string Dir { get; }

    /// <summary>
    /// запоминает объект запускаемого git и папку репозитория; все последующие команды работают внутри этой папки
    /// </summary>
    public GitRepo(GitRunner git, string dir)
    {
        _git = git;
        Dir = dir;
    }

    /// <summary>
    /// настоящий репозиторий или просто папка: маркером служит папка .git, но у подмодуля или рабочего дерева, связанного с другим репозиторием, внутри лежит не папка, а файл с указателем на его хранилище — git тоже принимает такой маркер
    /// </summary>
    public static bool IsRepo(string dir) =>
        Directory.Exists(Path.Combine(dir, ".git")) ||
        File.Exists(Path.Combine(dir, ".git"));

    /// <summary>
    /// читает текущее состояние репозитория: ветку, расхождения с вышестоящей и списки изменённых, проиндексированных и неизвестных по истории файлов
    /// </summary>
    public async Task<RepoStatus> StatusAsync(CancellationToken ct = default)
    {
        // v1 с -z кладёт каждый путь отдельным полем через NUL и не экранирует имена
        var r = await _git.RunRawAsync(Dir, ["status", "--porcelain=v1", "--branch", "-z"], ct);
        // A failed status is thrown rather than parsed, so an empty result always means a clean
        // tree.
        if (!r.Ok) throw new GitException("status", r);
        return ParseStatus(r.Stdout);
    }

    /// <summary>
    /// разбирает вывод `git status --porcelain=v1 --branch -z`: ветку, вышестоящую ветку, расхождения с ней и списки отмеченных, неотмеченных и неизвестных файлов
    /// </summary>
    public static RepoStatus ParseStatus(string raw)
    {
        var staged = new List<FileChange>();
        var unstaged = new List<FileChange>();
        var untracked = new List<FileChange>();
        var branch = "(unknown)";
        string? upstream = null;
        var ahead = 0;
        var behind = 0;
        var detached = false;
        // исходный путь отдельным токеном после имени пишет v1 с -z
        // только для переименования (R) и копии (C)
        var tokens = raw.Split('\0');
        // The index may be advanced inside the loop to consume the original path of a rename or
        // copy.
        for (var i = 0; i < tokens.Length; i++)
        {
            var tok = tokens[i];
            // The output ends with a NUL, so the last token is empty.
            if (tok.Length == 0) continue;

            if (tok.StartsWith("##"))
            {
                // "## main...origin/main [ahead 3, behind 1]", без ветки:
                // "## No commits yet on main"; у детачнутого HEAD — "## HEAD (no branch)"
                var info = tok.Length > 3 ? tok[3..] : "";
                // Checked before the "..." search because a detached HEAD has no upstream part.
                if (info.StartsWith("HEAD (no branch)"))
                {
                    detached = true;
                    branch = "(detached)";
                    continue;
                }
                // A fresh repository still has a branch name and no counts; a clone of an empty
                // repository also names its upstream ("...origin/main [gone]"), parsed below.
                if (info.StartsWith("No commits yet on "))
                    info = info["No commits yet on ".Length..];
                var dots = info.IndexOf("...", StringComparison.Ordinal);
                // No "..." means a local branch without an upstream, so upstream stays null and
                // counts stay 0.
                if (dots < 0) { branch = info.Trim(); continue; }

                branch = info[..dots];
                var rest = info[(dots + 3)..];
                var bracket = rest.IndexOf(' ');
                // Everything after the first space is the bracketed part, e.g. " [ahead 3, behind
                // 1]"; without a space there is no bracket.
                var tail = bracket >= 0 ? rest[bracket..] : "";
                // "[gone]": вышестоящая была, но её удалили с сервера
                upstream = tail.Contains("[gone]") ? null
                    : bracket >= 0 ? rest[..bracket] : rest;
                ahead = ExtractCount(tail, "ahead ");
                behind = ExtractCount(tail, "behind ");
            }
            else if (tok.Length >= 4)
            {
                var x = tok[0];
                var y = tok[1];
                var path = tok[3..];
                string? origPath = null;
                // Only for R and C does the next token belong to this entry; without the guard it
                // would be read as a status line.
                if ((x == 'C' || x == 'R') && i + 1 < tokens.Length)
                    origPath = tokens[++i];

                if (x == '?' && y == '?')
                {
                    untracked.Add(new FileChange(path, ChangeKind.Untracked, x, y, origPath));
                    continue;
                }
                // One file can land in both lists when it has both index and worktree changes,
                // e.g. "MM".
                if (x != ' ' && x != '?')
                    staged.Add(new FileChange(path, ChangeKind.Staged, x, y, origPath));
                if (y != ' ' && y != '?')
                    unstaged.Add(new FileChange(path, ChangeKind.Unstaged, x, y, origPath));
            }
        }
        return new RepoStatus(branch, upstream, ahead, behind, detached,
            staged, unstaged, untracked);
    }

    /// <summary>
    /// Returns 0 when the key is missing or not followed by digits, e.g. "ahead 3" gives 3.
    /// </summary>
    private static int ExtractCount(string s, string key)
    {
        var k = s.IndexOf(key, StringComparison.Ordinal);
        if (k < 0) return 0;
        var tail = s[(k + key.Length)..];
        var len = 0;
        while (len < tail.Length && char.IsDigit(tail[len])) len++;
        return len == 0 ? 0 : int.Parse(tail[..len]);
    }

    /// <summary>
    /// добавляет путь в индекс
    /// </summary>
    public Task StageAsync(string path, CancellationToken ct = default) =>
        _git.OutAsync(Dir, ct, ["add", "--", path]);

    /// <summary>
    /// убирает путь из индекса, оставляя изменения в рабочей копии
    /// </summary>
    public Task UnstageAsync(string path, CancellationToken ct = default) =>
        _git.OutAsync(Dir, ct, ["restore", "--staged", "--", path]);

    /// <summary>
    /// добавляет в индекс вообще все изменения рабочей копии, включая удалённые файлы и новые
    /// </summary>
    public Task StageAllAsync(CancellationToken ct = default) =>
        _git.OutAsync(Dir, ct, ["add", "-A"]);

    /// <summary>
    /// делает коммит из того, что уже лежит в индексе, и возвращает хэш нового коммита
    /// </summary>
    public async Task<string> CommitAsync(string message, CancellationToken ct = default)
    {
        await _git.OutAsync(Dir, ct, ["commit", "-m", message]);
        return (await _git.OutAsync(Dir, ct, ["rev-parse", "HEAD"])).Trim();
    }

    /// <param name="authorEmail">пусто — из настроек git</param>
    public Task<string> CommitSelectiveAsync(IReadOnlyCollection<string> paths,
        string summary, string details, string authorName, string authorEmail,
        CancellationToken ct = default) =>
        CommitSelectiveAsync(paths, false, summary, details, authorName, authorEmail, null, ct);

    /// <summary>
    /// сбрасывает индекс, добавляет в него ровно отмеченные пути (или все изменения, если выбрано всё) и делает коммит с заглавием и текстом сообщения; пути передаются через стандартный ввод с префиксом :(literal), чтобы имя файла не читалось как флаг или шаблон. `onStage` получает текст этапа для строки состояния
    /// </summary>
    public async Task<string> CommitSelectiveAsync(IReadOnlyCollection<string> paths,
        bool everything, string summary, string details, string authorName, string authorEmail,
        Action<string>? onStage, CancellationToken ct = default)
    {
        // An empty selection would otherwise reset the index and commit nothing, so it fails
        // first.
        if (paths.Count == 0 && !everything)
            throw new GitException("commit", new GitResult(1, "", "no files selected"));

        onStage?.Invoke("сброс индекса");
        // Resetting first ensures that only the chosen paths, not earlier staged changes, go into
        // the commit.
        await _git.OutAsync(Dir, ct, ["reset", "-q"]);
        onStage?.Invoke(everything
            ? "добавление всех изменений в индекс"
            : "добавление выбранных путей в индекс");
        if (everything)
            await _git.OutAsync(Dir, ct, ["add", "-A"]);
        else
        {
            var nul = new System.Text.StringBuilder();
            // Each path is NUL-terminated to match --pathspec-file-nul, so names with newlines or
            // spaces remain intact.
            foreach (var p in paths) nul.Append(":(literal)").Append(p).Append('\0');
            // The -A flag also stages deletions of the selected paths.
            var r = await _git.RunAsync(Dir,
                ["add", "-A", "--pathspec-from-file=-", "--pathspec-file-nul"], ct, nul.ToString());
            if (!r.Ok) throw new GitException("add", r);
        }

        onStage?.Invoke("создание коммита");
        var commit = new List<string>();
        // Both name and email are needed for an override; otherwise git's own settings are used.
        if (!string.IsNullOrWhiteSpace(authorName) && !string.IsNullOrWhiteSpace(authorEmail))
        {
            commit.AddRange(["-c", "user.name=" + authorName, "-c", "user.email=" + authorEmail]);
        }
        commit.AddRange(["commit", "-m", summary]);
        // A second -m becomes a separate paragraph, the commit body.
        if (!string.IsNullOrWhiteSpace(details))
            commit.AddRange(["-m", details.Trim()]);

        await _git.OutAsync(Dir, ct, [.. commit]);
        // Read after commit because commit output does not give a stable full hash.
        return (await _git.OutAsync(Dir, ct, ["rev-parse", "HEAD"])).Trim();
    }

    /// <summary>
    /// diff одного файла: для отмеченного — содержимое индекса против последнего коммита, для неотмеченного — рабочая копия против индекса
    /// </summary>
    public Task<string> DiffAsync(string path, bool staged, CancellationToken ct = default) =>
        staged
            ? RunDiff(["diff", "--cached", "--", path], ct)
            : RunDiff(["diff", "--", path], ct);

    /// <summary>
    /// отличие рабочей копии от последнего коммита; для неизвестного файла коммита нет, поэтому сравнение идёт с пустотой
    /// </summary>
    public async Task<string> WorkingDiffAsync(string path, bool untracked,
        CancellationToken ct = default)
    {
        // With --no-index, git exits 1 when files differ, so the result is not checked as failure.
        if (untracked)
            return (await _git.RunAsync(Dir,
                ["diff", "--no-index", "--", NullDevice, path], ct)).Stdout;
        return await RunDiff(["diff", "HEAD", "--", path], ct);
    }

    private static string NullDevice => OperatingSystem.IsWindows() ? "NUL" : "/dev/null";

    private async Task<string> RunDiff(string[] args, CancellationToken ct)
    {
        // Exit code is ignored; a failed diff yields empty or partial stdout.
        return (await _git.RunAsync(Dir, args, ct)).Stdout;
    }

    /// <summary>
    /// получает новые данные с сервера, удаляя ссылки на исчезнувшие там ветки; строки прогресса уходят в onLine
    /// </summary>
    public Task<GitResult> FetchAsync(Action<string>? onLine, CancellationToken ct = default) =>
        _git.StreamAsync(Dir, ["fetch", "--prune", "--progress"], onLine, ct);

    /// <summary>
    /// подтягивает новые коммиты на сервере в текущую ветку только в том случае, когда это идёт без слияния — иначе программа написала бы лишний коммит без участия человека
    /// </summary>
    public Task<GitResult> PullAsync(Action<string>? onLine, CancellationToken ct = default) =>
        _git.StreamAsync(Dir, ["pull", "--ff-only", "--progress"], onLine, ct);

    /// <summary>
    /// отправляет текущую ветку на сервер; setUpstream задаёт ветку, которую при отправке связывают с origin
    /// </summary>
    public Task<GitResult> PushAsync(Action<string>? onLine, string? setUpstream = null,
        CancellationToken ct = default)
    {
        var args = new List<string> { "push", "--progress" };
        if (setUpstream is not null) args.AddRange(["-u", "origin", setUpstream]);
        return _git.StreamAsync(Dir, args, onLine, ct);
    }

    /// <summary>
    /// список локальных и удалённых веток с указателем на последний коммит каждой ветки
    /// </summary>
    public async Task<IReadOnlyList<BranchInfo>> BranchesAsync(
        CancellationToken ct = default)
    {
        var raw = await _git.OutAsync(Dir, ct, ["for-each-ref",
            "--format=%(HEAD)%00%(refname:short)%00%(objectname)%00%(refname)",
            "refs/heads/", "refs/remotes/"]);
        var branches = new List<BranchInfo>();
        foreach (var line in raw.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var p = line.Split('\0');
            if (p.Length < 4) continue;
            var remote = p[3].StartsWith("refs/remotes/");
            // Remote symbolic HEAD refs are skipped so they are not shown as branches.
            if (remote && p[1].EndsWith("/HEAD")) continue;   // боковой указатель вроде origin/HEAD
            // %(HEAD) is "*" only for the checked-out branch and a space otherwise.
            branches.Add(new BranchInfo(p[1], p[0].Trim() == "*", remote, p[2]));
        }
        return branches;
    }

    public Task CheckoutAsync(string branch, CancellationToken ct = default) =>
        _git.OutAsync(Dir, ct, ["checkout", branch]);

    /// <summary>
    /// создаёт ветку и, если нужно, сразу переключается на неё
    /// </summary>
    public Task CreateBranchAsync(string name, bool checkout, CancellationToken ct = default) =>
        checkout
            ? _git.OutAsync(Dir, ct, ["checkout", "-b", name])
            : _git.OutAsync(Dir, ct, ["branch", name]);

    /// <summary>
    /// история коммитов для графа линий: на одну больше страницы, чтобы понять, есть ли ещё
    /// </summary>
    public async Task<CommitGraphResult> GraphAsync(bool allBranches, int skip = 0,
        CancellationToken ct = default)
    {
        // One extra row is requested: 201 rows means another page exists after skip+200.
        var args = new List<string> { "log", "--format=%H%x00%P%x00%s%x00%an%x00%aI",
            "--date=iso-strict", "--topo-order", "-n", (CommitGraph.Window + 1).ToString(),
            "--skip=" + skip };
        if (allBranches) args.Add("--all");
        var raw = await _git.RunAsync(Dir, args, ct);
        // Tips map each commit hash to every local branch pointing there, as several can share a
        // commit.
        var tips = await BranchTipsAsync(ct);
        return CommitGraph.Build(raw.Stdout, tips);
    }

    private async Task<Dictionary<string, List<string>>> BranchTipsAsync(
        CancellationToken ct)
    {
        var raw = await _git.OutAsync(Dir, ct,
            ["for-each-ref", "--format=%(objectname) %(refname:short)", "refs/heads/"]);
        var tips = new Dictionary<string, List<string>>();
        foreach (var line in raw.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var sp = line.IndexOf(' ');
            if (sp < 0) continue;
            var sha = line[..sp];
            if (!tips.TryGetValue(sha, out var names)) tips[sha] = names = [];
            names.Add(line[(sp + 1)..]);
        }
        return tips;
    }

    /// <summary>
    /// карточка одного коммита: автор, сообщение и список файлов со статусом (A/M/D/R) и их diff
    /// </summary>
    public async Task<CommitCard> CommitCardAsync(string sha, CancellationToken ct = default)
    {
        var metaArgs = new[] { "show", "-s",
            "--format=%H%x00%an%x00%ae%x00%aI%x00%P%x00%s%x00%b", "--date=iso-strict", sha };
        var meta = (await _git.OutAsync(Dir, ct, metaArgs))
            .TrimEnd('\n').Split('\0');
        // The root commit has an empty parent field, so the list is empty.
        var parents = meta.Length > 4 && meta[4].Trim().Length > 0
            ? meta[4].Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList()
            : [];
        // The body field may hold newlines but no NUL, so splitting on NUL keeps it whole.
        var info = new CommitInfo(meta[0], meta[1], meta[2],
            meta.Length > 5 ? meta[5] : "",
            meta.Length > 6 ? meta[6].TrimEnd('\n') : "",
            DateTimeOffset.TryParse(meta[3],
                System.Globalization.CultureInfo.InvariantCulture, out var d)
                    ? d : default,
            parents);

        // Merge commits skip per-file diffs, as a diff against several parents has no single
        // answer.
        var merge = parents.Count > 1;
        var files = new List<CommitFileChange>();
        // With -z every field ends with a NUL and paths come as they are, not quoted or escaped.
        var nsArgs = new[] { "diff-tree", "--no-commit-id", "--name-status", "-r", "-M", "-C",
            "--root", "-z", sha };
        var ns = (await _git.OutAsync(Dir, ct, nsArgs)).TrimEnd('\n').Split('\0');
        for (var i = 0; i + 1 < ns.Length;)
        {
            // A rename or copy takes three fields (status, old path, new path), any other change
            // two.
            var take = ns[i].StartsWith('C') || ns[i].StartsWith('R') ? 3 : 2;
            var f = ns[i..Math.Min(ns.Length, i + take)];
            i += f.Length;
            if (f.Length < 2) continue;
            var status = f[0][0];
            string? oldPath = null;
            string path;
            if ((status == 'C' || status == 'R') && f.Length >= 3)
            {
                // Renames and copies list the old path, then the new path.
                oldPath = f[1]; path = f[2];
            }
            else path = f[1];

            var diff = "";
            var binary = false;
            if (!merge)
            {
                var showArgs = new[] { "show", "--format=", "-M", "-C", sha, "--", path };
                var show = await _git.RunAsync(Dir, showArgs, ct);
                // Binary files show no text diff, so only the flag is kept.
                if (show.Stdout.Contains("\nBinary files "))
                    binary = true;
                else if (show.Stdout.Length <= 1_000_000)   // огромный файл не тащим в окно
                    diff = show.Stdout;
            }
            files.Add(new CommitFileChange(path,
                oldPath is { Length: > 0 } ? oldPath : null, status, binary, diff));
        }
        return new CommitCard(info, files, merge);
    }
}
