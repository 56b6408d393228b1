using System.Net.Http;
using Reliquary.Core;
using Reliquary.Core.Git;
using Reliquary.Shared.Platform;

namespace Reliquary.Shared.Services;

/// <summary>The wired-up application core: configuration, secrets, git.</summary>
public sealed class AppServices
{
    public AppConfig Config { get; }
    public ISecretStore Secrets { get; }
    public GitRunner? Git { get; }
    public string? GitError { get; }

    /// <summary>Live transfers shown under the "Передачи" tab.
    /// Owned here so navigating between screens does not reset the list.</summary>
    public TransferTracker Transfers { get; } = new();

    /// <summary>System theme applier, if the platform provides one.</summary>
    public IThemeApplier? Theme { get; set; }

    public AppServices(AppConfig config, ISecretStore secrets, bool locateGit = true)
    {
        Config = config;
        Secrets = secrets;
        if (!locateGit)
        {
            GitError = "git не используется на этой платформе";
            return;
        }

        (string? path, string? error) = GitLocator.Find(AppContext.BaseDirectory);
        if (path != null)
            Git = new GitRunner(path);
        else
            GitError = error;
    }

    public static AppServices Load()
    {
        AppConfig config = AppConfig.Load();
        return new AppServices(config, new FileSecretStore(config.Dir));
    }

    public ServerClient ClientFor(ServerRef s)
    {
        // The token is looked up by host, so two servers on one host share one stored token.
        string? pat = Secrets.Get(FileSecretStore.HostOf(s.Url))?.Pat;
        return new ServerClient(s.Url, pat, Config.AbsCertPath(s), null);
    }

    public bool HasLiveToken(ServerRef s) => Secrets.Get(FileSecretStore.HostOf(s.Url)) != null;

    public void StoreToken(ServerRef s, string login, string pat)
    {
        // The secret goes in before the config is saved, so a failed save still leaves a usable
        // token.
        Secrets.Set(FileSecretStore.HostOf(s.Url), new Secret(s.Id, login, pat));
        s.Login = login;
        Config.Upsert(s);
        Config.Save();
    }

    public void ForgetToken(ServerRef s) => Secrets.Delete(FileSecretStore.HostOf(s.Url));

    /// <summary>Apply the chosen theme; no-op without a theme applier.</summary>
    public void ApplyTheme() => Theme?.Apply(Config.Theme);

    /// <summary>Stored theme "auto"/"light"/"dark" — cycle and apply.</summary>
    public string CycleTheme()
    {
        // Any unknown stored value falls to "auto", which restarts the cycle auto → light → dark.
        Config.Theme = Config.Theme switch
        {
            "auto" => "light",
            "light" => "dark",
            _ => "auto",
        };
        Config.Save();
        ApplyTheme();
        return Config.Theme;
    }
}
