/*
 * Full-screen server list pushed by the shell: it builds its own ServersViewModel from the shell's
 * services and routes each action on the selected entry back to the shell. Switching calls
 * SwitchTo and then refreshes the list. Removing or re-trusting calls OnServersChanged, so the
 * shell rebuilds its server list and reloads the active server.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Reliquary.Shared.ViewModels.Mobile;

/// <summary>
/// Список серверов с инлайн-кнопками действий – полноэкранная страница без десктопного
/// контекст-меню: у тач-интерфейса нет кнопки мыши, значит нет и контекст-меню.
/// </summary>
public sealed partial class ServersPageViewModel : ObservableObject
{
    public MobileShellViewModel Shell { get; }
    public ServersViewModel List { get; }

    public ServersPageViewModel(MobileShellViewModel shell)
    {
        Shell = shell;
        List = new ServersViewModel(shell.Services);
    }

    [RelayCommand]
    public void Add() => Shell.OpenAddServer();

    [RelayCommand]
    public void UseSelected()
    {
        // With no selected server, the command does nothing.
        if (List.Selected == null) return;
        Shell.SwitchTo(List.Selected.Model.Id);
        List.Refresh();
    }

    [RelayCommand]
    public void LoginSelected()
    {
        if (List.Selected == null) return;
        Shell.OpenLoginFor(List.Selected.Model);
    }

    [RelayCommand]
    public void RemoveSelected()
    {
        if (List.Selected == null) return;
        List.Remove();
        Shell.OnServersChanged();
    }

    [RelayCommand]
    public async Task RetrustSelectedAsync()
    {
        await List.ReTrustCommand.ExecuteAsync(null);
        Shell.OnServersChanged();
    }
}
