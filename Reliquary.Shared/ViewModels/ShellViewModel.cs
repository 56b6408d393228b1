using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Reliquary.Core;
using Reliquary.Core.Dto;
using Reliquary.Shared.Services;

namespace Reliquary.Shared.ViewModels;

/// <summary>One entry in the top-bar server dropdown — a configured server with a ●/○ login indicator.</summary>
public sealed partial class ServerChoice(ServerRef m, bool hasToken) : ObservableObject
{
    public ServerRef Model { get; } = m;
    [ObservableProperty] private bool _hasToken = hasToken;
    public string Id => Model.Id;
    public string Name => Model.Name;
    /// <summary>Filled when there's a live session, hollow when it needs sign-in.</summary>
    public string Indicator => HasToken ? "●" : "○";
}

/// <summary>App shell: server select + connection state, repo list, admin flag, and the Vault explorer context.</summary>
public abstract partial class ShellViewModel : ViewModelBase
{
    protected AppServices Svc { get; }
    public AppServices Services => Svc;

    protected ShellViewModel(AppServices svc)
    {
        Svc = svc;
        // Runs from the base constructor, before any derived constructor body, so overrides must
        // not depend on derived fields.
        RebuildServers();
    }

    public ObservableCollection<ServerChoice> Servers { get; } = new();
    public ObservableCollection<RepoInfo> ActiveRepos { get; } = new();
    [ObservableProperty] private string? _notice;
    [RelayCommand]
    public void DismissNotice() => Notice = null;
    [ObservableProperty] private ServerChoice? _activeServer;

    /// <summary>Rebuild the server dropdown from config (initial load + after add/remove). Keeps <see
    /// cref="ActiveServer"/> in sync without reconfiguring on every re-render — selection from the UI
    /// only goes through <see cref="OnActiveServerChanged"/>, never through this method's write.</summary>
    public void RebuildServers()
    {
        Servers.Clear();
        foreach (var e in Svc.Config.Servers)
            Servers.Add(new ServerChoice(e, Svc.HasLiveToken(e)));
        // Writing the backing field skips OnActiveServerChanged, so a rebuild never saves config
        // or reloads repos. A stale ActiveServerId leaves this null.
        _activeServer = Servers.FirstOrDefault(c => c.Id == Svc.Config.ActiveServerId);
        // An explorer of another server (the active one was added or removed) is dropped; the next
        // EnsureVault binds to the active server.
        if (Vault != null && Vault.Server.Id != Svc.Config.ActiveServerId) { Vault = null; OnPropertyChanged(nameof(Vault)); }
        // Raised by hand because the field write above bypasses the generated notification.
        OnPropertyChanged(nameof(ActiveServer));
        OnPropertyChanged(nameof(HasServers));
        OnPropertyChanged(nameof(ActiveNeedsLogin));
    }

    public bool HasServers => Svc.Config.Servers.Count > 0;
    /// <summary>
    /// True only when a server is active and has no live token; no server at all is not a login
    /// prompt.
    /// </summary>
    public bool ActiveNeedsLogin { get { var a = Svc.Config.Active; return a != null && !Svc.HasLiveToken(a); } }
    public Me? Me { get; private set; }
    public bool IsAdmin => Me?.IsAdmin ?? false;

    /// <summary>Repos the ACTIVE server is serving; other servers' repos are per-server and never pooled.</summary>
    [RelayCommand]
    public Task LoadActiveReposAsync() => RunGuarded(async () =>
    {
        // Cleared first so a switch to a signed-out server shows an empty list, not the previous
        // server's repos.
        ActiveRepos.Clear();
        var active = Svc.Config.Active;
        if (active == null || !Svc.HasLiveToken(active)) return;
        using var client = Svc.ClientFor(active);
        foreach (var r in await client.ReposAsync()) ActiveRepos.Add(r);
    });

    [RelayCommand]
    public Task LoadMeAsync() => RunGuarded(async () =>
    {
        var active = Svc.Config.Active;
        // Signed out clears Me so IsAdmin drops to false rather than keeping the last server's
        // admin flag.
        if (active == null || !Svc.HasLiveToken(active)) { Me = null; OnPropertyChanged(nameof(Me)); OnPropertyChanged(nameof(IsAdmin)); return; }
        using var client = Svc.ClientFor(active);
        Me = await client.MeAsync(); OnPropertyChanged(nameof(Me)); OnPropertyChanged(nameof(IsAdmin));
    });

    /// <summary>The explorer context for the active server (lazy).</summary>
    public VaultViewModel? Vault { get; private set; }
    public VaultViewModel? EnsureVault()
    {
        var c = Svc.Config.Active;
        if (c == null) return null;
        // Built once per active server; a server switch nulls Vault so the next call binds to the
        // new server.
        if (Vault == null) { Vault = new VaultViewModel(Svc, c); OnPropertyChanged(nameof(Vault)); }
        return Vault;
    }

    public string ActiveSiteUrl => Svc.Config.Active?.Url ?? "";

    /// <summary>App-wide transfer tracker (shared across all views).</summary>
    public TransferTracker Transfers => Svc.Transfers;

    /// <summary>User preference: check for a newer build whenever the app is launched.</summary>
    public bool CheckUpdatesOnLaunch
    {
        get => Svc.Config.CheckUpdatesOnLaunch;
        // Same-value sets return early to avoid a needless save and change notification.
        set { if (Svc.Config.CheckUpdatesOnLaunch == value) return; Svc.Config.CheckUpdatesOnLaunch = value; Svc.Config.Save(); OnPropertyChanged(); }
    }

    partial void OnActiveServerChanged(ServerChoice? value)
    {
        // A null selection changes nothing, keeping the last active server in config.
        if (value == null) return;
        // Saves only on a real change; reselecting the same server still reloads its state below.
        if (Svc.Config.ActiveServerId != value.Id)
        {
            Svc.Config.ActiveServerId = value.Id;
            Svc.Config.Save();
        }
        OnServerSwitching();
        OnPropertyChanged(nameof(ActiveNeedsLogin));
        // Repo and Me loads run unawaited; their order of completion is not fixed.
        _ = LoadActiveReposCommand.ExecuteAsync(null);
        // The old explorer is dropped between the switching and switched hooks, so overrides see
        // it cleared in that order.
        Vault = null; OnPropertyChanged(nameof(Vault));
        OnServerSwitched();
        _ = LoadMeCommand.ExecuteAsync(null);
    }

    protected virtual void OnServerSwitching() { }
    protected virtual void OnServerSwitched() { }
}
