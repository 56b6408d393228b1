/*
 * Connects local folders to repositories on a git server. Both CloneAsync and AdoptFolderAsync
 * start by writing global git settings scoped to the server URL prefix. They then fetch the
 * repository record through the server API, move its clone URL onto the configured server address,
 * and run git with per-command credential and CA overrides. Each then sets the local commit author
 * from the server login and saves a CloneRef in the config.
 */
using System.Net;
using Reliquary.Core;
using Reliquary.Core.Dto;
using Reliquary.Core.Git;
using Reliquary.Shared.Services;

namespace Reliquary.Services;

// Клон через HTTPS с PAT из хранилища через credential helper (без файлов с секретом),
// доверие к самоподписанному серверу через http.<url>.sslCAInfo, авторство
// коммитов настроено под сервер сразу.
public sealed class CloneService
{
    /// <summary>
    /// Shared services: the git runner (null when git was not found), the config store and the
    /// per-server API clients.
    /// </summary>
    private readonly AppServices _svc;

    public CloneService(AppServices svc) => _svc = svc;

    // Глобальный git-конфиг под сервер: свой PAT, провайдер generic и путь к CA —
    // всё на префиксе URL сервера, чужие хосты не затрагиваются.
    public async Task EnsureGitConfigAsync(ServerRef s, CancellationToken ct = default)
    {
        if (_svc.Git is null) return;
        var baseUrl = s.Url.TrimEnd('/') + "/";
        var key = "credential." + baseUrl + ".helper";
        var helper = CredentialHelper.HelperCommand();

        // Clearing first stops repeated calls from piling up helper entries. The exit status is
        // not checked, so a key that is not set yet does no harm.
        await _svc.Git.RunAsync(null, ["config", "--global", "--unset-all", key], ct);
        // Git treats an empty helper value as resetting the helpers gathered so far, so only the
        // helper added next answers for this server.
        await _svc.Git.RunAsync(null, ["config", "--global", "--add", key, ""], ct);
        await _svc.Git.RunAsync(null, ["config", "--global", "--add", key, helper], ct);
        await _svc.Git.RunAsync(null, ["config", "--global", "credential." + baseUrl + ".provider", "generic"], ct);
        if (!string.IsNullOrEmpty(s.Login))
            await _svc.Git.RunAsync(null, ["config", "--global", "credential." + baseUrl + ".username", s.Login], ct);

        // AbsCertPath gives null when the server has no certificate. Otherwise the path is written
        // with forward slashes, and --replace-all keeps a single value.
        var ca = _svc.Config.AbsCertPath(s);
        if (ca is not null)
            await _svc.Git.RunAsync(null,
                ["config", "--global", "--replace-all", "http." + baseUrl + ".sslCAInfo", ca.Replace('\\', '/')], ct);
    }

    /// <summary>
    /// Throws when git is missing, when the server returns no clone URL, or when git clone fails
    /// without leaving a .git folder. The clone lands in destParent/name.
    /// </summary>
    public async Task<CloneRef> CloneAsync(ServerRef s, string owner, string name, string destParent,
        Action<string> onLine, CancellationToken ct = default)
    {
        if (_svc.Git is null)
            throw new InvalidOperationException(_svc.GitError ?? "git не найден");

        await EnsureGitConfigAsync(s, ct);
        using var client = _svc.ClientFor(s);
        var d = await client.RepoAsync(owner, name, ct);
        if (string.IsNullOrEmpty(d.CloneUrl))
            throw new InvalidOperationException("сервер не вернул clone URL");

        var cloneUrl = RebaseUrl(s.Url, d.CloneUrl);
        Directory.CreateDirectory(destParent);
        var target = Path.Combine(destParent, name);

        // credential.helper= empties the helper list for this run before the server's own helper
        // is set, matching what EnsureGitConfigAsync writes globally.
        var baseUrl = s.Url.TrimEnd('/') + "/";
        // -c перекрывает глобальный конфиг на эту команду: хелпер сервера
        // отдаёт PAT по запросу git.
        var args = new List<string>
        {
            "-c", "credential.helper=",
            "-c", "credential." + baseUrl + ".helper=" + CredentialHelper.HelperCommand(),
            "-c", "credential." + baseUrl + ".provider=generic",
            "-c", "credential." + baseUrl + ".username=" + s.Login,
        };
        var ca = _svc.Config.AbsCertPath(s);
        if (ca is not null) args.AddRange(["-c", "http." + baseUrl + ".sslCAInfo=" + ca.Replace('\\', '/')]);
        args.AddRange(["clone", "--progress", cloneUrl, name]);

        var res = await _svc.Git.StreamAsync(destParent, args, onLine, ct);
        // A non-zero exit is accepted once target/.git exists, so a clone that created the
        // repository is still configured and registered.
        if (!res.Ok && !Directory.Exists(Path.Combine(target, ".git")))
            throw new InvalidOperationException("git clone: " + res.Stderr.Trim());

        if (!string.IsNullOrEmpty(s.Login))
        {
            var host = Uri.TryCreate(s.Url, UriKind.Absolute, out var u) ? u.Host : "localhost";
            await _svc.Git.RunAsync(target, ["config", "user.name", s.Login], ct);
            await _svc.Git.RunAsync(target, ["config", "user.email", s.Login + "@" + host], ct);
        }

        // Records the owner and name as requested, with the absolute path, and saves the config
        // right away.
        var c = new CloneRef { ServerId = s.Id, OwnerLogin = owner, Name = name, Path = Path.GetFullPath(target) };
        _svc.Config.AddClone(c);
        _svc.Config.Save();
        return c;
    }

    // origin существующей папки — если это git-репо.
    public async Task<string?> DetectExistingOriginAsync(string localPath, CancellationToken ct = default)
    {
        // Null when git is missing, the folder holds no .git, or origin cannot be read.
        if (_svc.Git is null || !GitFolderExists(localPath)) return null;
        var r = await _svc.Git.RunAsync(localPath, ["remote", "get-url", "origin"], ct);
        return r.Ok ? r.Stdout.Trim() : null;
    }

    public async Task<bool> HasCommitsAsync(string localPath, CancellationToken ct = default)
    {
        if (_svc.Git is null || !GitFolderExists(localPath)) return false;
        // rev-parse --verify HEAD succeeds only when HEAD resolves to a commit, which a freshly
        // initialized repository lacks.
        return (await _svc.Git.RunAsync(localPath, ["rev-parse", "--verify", "-q", "HEAD"], ct)).Ok;
    }

    /// <summary>
    /// .git may also be a file, as in linked worktrees and submodules.
    /// </summary>
    private static bool GitFolderExists(string localPath) =>
        Directory.Exists(Path.Combine(localPath, ".git")) || File.Exists(Path.Combine(localPath, ".git"));

    // «Существующая папка» → репо на сервере с origin: init с веткой main при
    // необходимости, автор под сервер, репо создаётся, если его нет, origin
    // (set-url/add), потом push по флагу.
    public async Task<CloneRef> AdoptFolderAsync(ServerRef s, string owner, string name, string localPath,
        string visibility, bool pushNow, Action<string> onLine, CancellationToken ct = default)
    {
        if (_svc.Git is null)
            throw new InvalidOperationException(_svc.GitError ?? "git не найден");
        if (!Directory.Exists(localPath))
            throw new InvalidOperationException("папка не найдена");

        await EnsureGitConfigAsync(s, ct);

        if (!GitFolderExists(localPath))
        {
            // init.defaultBranch is set on the command line, so the first branch is main whatever
            // the user's git config says.
            var init = await _svc.Git.RunAsync(localPath, ["-c", "init.defaultBranch=main", "init"], ct);
            if (!init.Ok) throw new InvalidOperationException("git init: " + init.Stderr.Trim());
            onLine("git init");
        }

        if (!string.IsNullOrEmpty(s.Login))
        {
            var host = Uri.TryCreate(s.Url, UriKind.Absolute, out var u) ? u.Host : "localhost";
            await _svc.Git.RunAsync(localPath, ["config", "user.name", s.Login], ct);
            await _svc.Git.RunAsync(localPath, ["config", "user.email", s.Login + "@" + host], ct);
        }

        using var client = _svc.ClientFor(s);
        RepoDetail d;
        // Only a 404 leads to creating the repository with the given visibility; any other API
        // error propagates. The owner and name in the returned record are what gets saved below.
        try
        {
            d = await client.RepoAsync(owner, name, ct);
        }
        catch (ApiException e) when (e.Status == HttpStatusCode.NotFound)
        {
            onLine("репозитория ещё нет на сервере — создаю…");
            d = await client.CreateRepoAsync(new CreateRepoRequest(name, visibility), ct);
        }
        if (string.IsNullOrEmpty(d.CloneUrl)) throw new InvalidOperationException("сервер не вернул clone URL");

        var cloneUrl = RebaseUrl(s.Url, d.CloneUrl);
        var baseUrl = s.Url.TrimEnd('/') + "/";

        // The success of this probe decides between set-url and add, so an existing origin is
        // repointed rather than duplicated.
        var has = await _svc.Git.RunAsync(localPath, ["remote", "get-url", "origin"], ct);
        var args = new List<string>
        {
            "-c", "credential.helper=",
            "-c", "credential." + baseUrl + ".helper=" + CredentialHelper.HelperCommand(),
            "-c", "credential." + baseUrl + ".provider=generic",
            "-c", "credential." + baseUrl + ".username=" + s.Login,
        };
        var ca = _svc.Config.AbsCertPath(s);
        if (ca is not null) args.AddRange(["-c", "http." + baseUrl + ".sslCAInfo=" + ca.Replace('\\', '/')]);
        args.AddRange(["remote", has.Ok ? "set-url" : "add", "origin", cloneUrl]);

        var remote = await _svc.Git.RunAsync(localPath, args, ct);
        if (!remote.Ok) throw new InvalidOperationException("git remote: " + remote.Stderr.Trim());
        onLine(has.Ok ? "origin обновлён" : "origin добавлен");

        // Saved before any push, so the folder stays registered even when the push fails.
        var cloneRef = new CloneRef { ServerId = s.Id, OwnerLogin = d.OwnerLogin, Name = d.Name, Path = Path.GetFullPath(localPath) };
        _svc.Config.AddClone(cloneRef);
        _svc.Config.Save();

        // Push failures are reported through onLine rather than thrown. A folder with no commits
        // is skipped with a message.
        if (pushNow && await HasCommitsAsync(localPath, ct))
        {
            // An empty branch name, as on a detached HEAD, is passed to PushAsync as null.
            var cur = await _svc.Git.RunAsync(localPath, ["branch", "--show-current"], ct);
            var push = await new GitRepo(_svc.Git, localPath).PushAsync(onLine,
                string.IsNullOrEmpty(cur.Stdout.Trim()) ? null : cur.Stdout.Trim(), ct);
            if (!push.Ok) onLine("push: " + push.Stderr.Trim());
        }
        else if (pushNow)
            onLine("в папке пока нет ни одного коммита — push пропущен");

        return cloneRef;
    }

    // clone URL от сервера относительно адреса сервера: та же схема/хост/порт, путь как есть
    internal static string RebaseUrl(string baseUrl, string url)
    {
        // If either string is not an absolute URL, the server's clone URL is returned unchanged.
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var b) || !Uri.TryCreate(url, UriKind.Absolute, out var c))
            return url;
        var r = new UriBuilder(c) { Scheme = b.Scheme, Host = b.Host, Port = b.Port };
        return r.Uri.GetComponents(UriComponents.Scheme | UriComponents.Host | UriComponents.Port
            | UriComponents.Path | UriComponents.Query | UriComponents.Fragment, UriFormat.UriEscaped);
    }
}
