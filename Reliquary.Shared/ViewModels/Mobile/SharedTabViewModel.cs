using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Reliquary.Shared.ViewModels.Mobile;

/// <summary>
/// The «Общие папки» tab: the shares this device's account has been granted.
/// Backed by <see cref="VaultViewModel.SharedRoots"/>;
/// opening one switches to the vault tab already browsing it.
/// </summary>
public sealed partial class SharedTabViewModel : ObservableObject
{
    public MobileShellViewModel Shell { get; }

    public SharedTabViewModel(MobileShellViewModel shell)
    {
        Shell = shell;
        // Roots and HasVault come from Shell.Vault, so a vault swap is re-raised here for the
        // bindings.
        shell.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MobileShellViewModel.Vault))
            {
                OnPropertyChanged(nameof(Roots));
                OnPropertyChanged(nameof(HasVault));
            }
        };
    }

    public bool HasVault => Shell.Vault is not null;
    public ObservableCollection<VaultTreeNodeViewModel>? Roots => Shell.Vault?.SharedRoots;

    [RelayCommand]
    public async Task OpenAsync(VaultTreeNodeViewModel root)
    {
        var vault = Shell.Vault;
        // Placeholder nodes have no real folder id to browse.
        if (vault is null || root.IsPlaceholder) return;
        vault.FolderId = root.Id;
        // The folder is loaded before the tab switch, so the vault tab first appears showing the
        // share and not the previous folder.
        await vault.LoadCommand.ExecuteAsync(null);
        Shell.SelectedTab = MobileTab.Vault;
    }

    /// <summary>"Вам поделились": paste an invite link from another device.</summary>
    [RelayCommand]
    public void Join() => Shell.Nav.Push(new VaultJoinPageViewModel(Shell));

    [RelayCommand]
    public Task RefreshAsync() => Shell.Vault?.LoadTreeCommand.ExecuteAsync(null) ?? Task.CompletedTask;
}
