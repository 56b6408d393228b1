/*
 * Backs a clone screen that picks a configured server, lists its repositories and clones a chosen
 * one into a parent folder, showing git progress as text and a percent bar. The constructor copies
 * servers from config, selects the active or first one and starts a repo load, and each later
 * server change reloads the list. Both commands go through RunGuarded, and CanClone is re-raised
 * on every selection, destination or Busy change. A row class wraps a stored clone for a list,
 * with a note for a removed server or missing folder.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Reliquary.Core;
using Reliquary.Core.Dto;
using Reliquary.Core.Git;
using Reliquary.Services;
using Reliquary.Shared.Services;
using Reliquary.Shared.ViewModels;

namespace Reliquary.ViewModels;

public sealed partial class CloneViewModel : ViewModelBase
{
    private readonly AppServices _svc;
    private readonly CloneService _cloneService;

    public ObservableCollection<ServerRef> Servers { get; } = new();
    public ObservableCollection<RepoInfo> Repos { get; } = new();

    // CanClone is computed from these three and Busy, so each change raises it too.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanClone))] private ServerRef? _selectedServer;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanClone))] private RepoInfo? _selectedRepo;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanClone))] private string _destinationParent = "";
    [ObservableProperty] private string _progress = "";
    /// <summary>Процент из git (`Receiving objects: 47%…`). &lt;0 — процент неизвестен,
    /// прогресс-бар скрыт.</summary>
    [ObservableProperty] private int _progressPercent = -1;
    [ObservableProperty] private CloneRef? _cloned;

    public bool ProgressBarVisible => ProgressPercent >= 0;

    // Вызывается с фонового потока — свойства обновляются через UI-поток.
    private void ShowGitLine(string line) => UiThread.Run(() =>
    {
        // A parsed line with no percent keeps the previous ProgressPercent, so the bar stays at
        // its last value instead of hiding; for example, 47% followed by a phase line without a
        // percent still shows 47.
        if (GitProgress.TryParse(line, out var parsed))
        {
            // Описание фазы — в текст, процент — в прогресс-бар.
            Progress = parsed.Describe();
            if (parsed.Percent >= 0) ProgressPercent = parsed.Percent;
            return;
        }
        // Строка не parseable (например, "Cloning into '…'") идёт в текст как есть.
        if (line.Length > 0) Progress = line;
    });

    public CloneViewModel(AppServices svc)
    {
        _svc = svc;
        _cloneService = new CloneService(svc);
        foreach (var s in svc.Config.Servers) Servers.Add(s);
        // Busy lives in the base class, so no attribute here can notify CanClone; this handler
        // forwards the change.
        PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Busy)) OnPropertyChanged(nameof(CanClone)); };
        // Sets the backing field directly so OnSelectedServerChanged does not fire, leaving the
        // next line as the only initial load.
        _selectedServer = svc.Config.Active ?? Servers.FirstOrDefault();
        _ = LoadReposCommand.ExecuteAsync(null);
    }

    public bool CanClone => SelectedServer is not null && SelectedRepo is not null
        && DestinationParent.Length > 0 && !Busy;

    [RelayCommand]
    public Task LoadReposAsync() => RunGuarded(async () =>
    {
        // Cleared before any check, so a missing or failing server leaves an empty list with no
        // selection.
        Repos.Clear();
        SelectedRepo = null;
        if (SelectedServer is null) return;
        // Fails before a client is created when the server has no live token.
        if (!_svc.HasLiveToken(SelectedServer))
            throw new InvalidOperationException($"Нет входа на «{SelectedServer.Name}». Откройте «Серверы» и войдите.");
        using var client = _svc.ClientFor(SelectedServer);
        foreach (var r in await client.ReposAsync()) Repos.Add(r);
    });

    [RelayCommand]
    public Task CloneAsync() => RunGuarded(async () =>
    {
        if (SelectedServer is null || SelectedRepo is null) throw new InvalidOperationException("выберите сервер и репозиторий");
        // Resets the previous clone's text, and -1 hides the bar until git reports a percent.
        Progress = "";
        ProgressPercent = -1;
        // Cloned is assigned only after the clone completes.
        Cloned = await _cloneService.CloneAsync(SelectedServer, SelectedRepo.OwnerLogin, SelectedRepo.Name, DestinationParent, ShowGitLine);
    });

    /// <summary>
    /// Also runs when the selection becomes null, which just empties the list.
    /// </summary>
    partial void OnSelectedServerChanged(ServerRef? value) => _ = LoadReposCommand.ExecuteAsync(null);
    partial void OnProgressPercentChanged(int value) => OnPropertyChanged(nameof(ProgressBarVisible));
}

public sealed partial class CloneRowViewModel(CloneRef m, string serverName, bool serverRemoved, bool missing)
    : ObservableObject
{
    public CloneRef Model { get; } = m;
    public string Title => $"{Model.OwnerLogin}/{Model.Name}";
    public string Path => Model.Path;
    public string ServerName { get; } = serverName;
    public bool ServerRemoved { get; } = serverRemoved;
    [ObservableProperty] private bool _missing = missing;
    /// <summary>
    /// A removed server takes precedence over a missing folder, and the note is empty when neither
    /// applies.
    /// </summary>
    public string Note => ServerRemoved ? "сервер удалён" : Missing ? "папка не найдена" : "";
}
