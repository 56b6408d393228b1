/*
 * Shows and manages the share link for one vault folder on one server. Each command opens its own
 * client through ClientFor, disposes it afterwards, and runs inside RunGuarded. Every mutating
 * command ends by rerunning LoadCommand, so HasActiveShare, ActiveShareId and Grantees follow the
 * server's current state. NewUrl holds the URL returned by creation and is cleared on revoke;
 * loading never changes it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Reliquary.Core;
using Reliquary.Core.Dto;
using Reliquary.Shared.Services;

namespace Reliquary.Shared.ViewModels;

/// <summary>One active share grant shown as a plain line; the grantee login is all the remove command needs.</summary>
public sealed partial class ShareGrantRowViewModel(VaultGrantInfo g) : ObservableObject
{
    public VaultGrantInfo Grant { get; } = g;
    public string Label => Grant.GranteeLogin + " · " + Grant.GrantedAt;
}

/// <summary>Manages the share link for one vault folder (by node id): shows the current link or creates
/// one, lists who already has it, and revokes it.</summary>
public sealed partial class ShareFolderViewModel : ViewModelBase
{
    private readonly AppServices _svc;
    private readonly ServerRef _server;

    public ShareFolderViewModel(AppServices svc, ServerRef server, long nodeId, string folderName)
    {
        _svc = svc; _server = server; NodeId = nodeId; FolderName = folderName;
        // The load is started from the constructor and not awaited, so the view can appear before
        // share details and grantees arrive.
        LoadCommand.ExecuteAsync(null);
    }

    public long NodeId { get; }
    public string FolderName { get; }
    public ObservableCollection<ShareGrantRowViewModel> Grantees { get; } = new();
    [ObservableProperty] private bool _hasActiveShare;
    [ObservableProperty] private string? _activeCreatedAt;
    [ObservableProperty] private long _activeShareId;
    /// <summary>Full URL of a just-created link.</summary>
    [ObservableProperty] private string? _newUrl;

    [RelayCommand]
    public Task LoadAsync() => RunGuarded(async () =>
    {
        using var client = _svc.ClientFor(_server);
        var detail = await client.VaultShareDetailAsync(NodeId);
        HasActiveShare = detail.Share != null;
        ActiveCreatedAt = detail.Share?.CreatedAt;
        // Zero means there is no active share; RevokeShareAsync returns early on that value.
        ActiveShareId = detail.Share?.Id ?? 0;
        Grantees.Clear();
        // Grantees is cleared and refilled on every load, so removed grants disappear from the
        // list.
        foreach (var g in detail.Grantees) Grantees.Add(new ShareGrantRowViewModel(g));
    });

    [RelayCommand]
    public Task CreateShareAsync() => RunGuarded(async () =>
    {
        using var client = _svc.ClientFor(_server);
        var share = await client.CreateVaultShareAsync(NodeId);
        NewUrl = share.Url;
        // Reloading after creation fills ActiveShareId, which revoking depends on.
        await LoadCommand.ExecuteAsync(null);
    });

    [RelayCommand]
    public Task RevokeShareAsync() => RunGuarded(async () =>
    {
        if (ActiveShareId == 0) return;
        using var client = _svc.ClientFor(_server);
        await client.RevokeVaultShareAsync(ActiveShareId);
        NewUrl = null;
        await LoadCommand.ExecuteAsync(null);
    });

    [RelayCommand]
    public Task RemoveGrantAsync(string? login) => RunGuarded(async () =>
    {
        using var client = _svc.ClientFor(_server);
        // The login comes in as the command parameter and is passed on with the null-forgiving
        // operator.
        await client.RemoveVaultGrantAsync(NodeId, login!);
        await LoadCommand.ExecuteAsync(null);
    });
}
