using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Reliquary.Core;
using Reliquary.Shared.Services;
using Reliquary.Shared.ViewModels;
using Velopack;

namespace Reliquary.ViewModels;

/// <summary>
/// Окно репозиториев: список клонов слева, активный репозиторий — главный пейн,
/// хранилище — переключением вида.
/// </summary>
public sealed partial class MainWindowViewModel : ShellViewModel
{
    private readonly AppServices _svc;

    [ObservableProperty]
    private CloneRowViewModel? _selectedClone;

    [ObservableProperty]
    private RepoPaneViewModel? _activeRepo;

    [ObservableProperty]
    private bool _showingVault;

    /// <summary>Строки списка клонов.</summary>
    public ObservableCollection<CloneRowViewModel> Clones { get; } = new();

    /// <summary>
    /// Pruning runs before the first rebuild, so the initial list never shows rows for clones
    /// already deleted from disk.
    /// </summary>
    public MainWindowViewModel(AppServices svc) : base(svc)
    {
        _svc = svc;
        PruneMissingClones();
        RebuildClones();
    }

    /// <summary>
    /// Убрать из конфига клоны, чьи папки пропали с диска. Запись убирается, только если
    /// родительская папка клона на месте: недоступный диск или сетевой ресурс список не чистит.
    /// </summary>
    public void PruneMissingClones()
    {
        if (_svc.Config.Clones.RemoveAll(c =>
            {
                if (Directory.Exists(c.Path)) return false;
                // A clone is dropped only when its own folder is gone but its parent folder
                // exists; if the parent is also missing (unplugged drive, offline share), the
                // entry is kept. A root path has no parent, so it is never pruned.
                var parent = Path.GetDirectoryName(c.Path);
                return parent is not null && Directory.Exists(parent);
            }) > 0)
        {
            _svc.Config.Save();
        }
    }

    /// <summary>
    /// Убрать клоны, удалённые с диска (<see cref="PruneMissingClones"/>), и синхронизировать
    /// с этим список. Если выделенный клон исчез, активный пейн сбрасывается.
    /// </summary>
    public void SyncClonesWithDisk()
    {
        var before = _svc.Config.Clones.Count;
        PruneMissingClones();

        // The difference in counts is the number of pruned entries; zero means nothing changed, so
        // the list, selection and notice stay as they are.
        var removed = before - _svc.Config.Clones.Count;
        if (removed == 0)
            return;

        // Rebuilding replaces every row object, so the selected clone is matched afterwards by its
        // model's ServerId, OwnerLogin and Name rather than by row identity.
        var keep = SelectedClone?.Model;
        RebuildClones();

        if (keep is not null && !_svc.Config.Clones.Any(x =>
                x.ServerId == keep.ServerId && x.OwnerLogin == keep.OwnerLogin && x.Name == keep.Name))
        {
            ActiveRepo = null;
            SelectedClone = null;
            // Only HasActiveRepo is raised here; ShowEmptyRepoState and ShowRepoPane are not,
            // unlike NotifyBodyState.
            OnPropertyChanged(nameof(HasActiveRepo));
        }

        Notice = removed == 1
            ? "Удалённый с диска репозиторий убран из списка"
            : $"Удалённые с диска репозитории ({removed}) убраны из списка";
    }

    /// <summary>Смена сервера: проверка обновлений Velopack считается от активного сервера.</summary>
    protected override void OnServerSwitching()
    {
        // The cached updater holds the previous server's URL and certificate, so it and any found
        // update are discarded; the next check builds a new updater for the newly active server.
        _updater = null;
        _pendingUpdate = null;
        UpdateAvailableVersion = null;
        UpdateStatus = null;
    }

    /// <summary>Сервер сменился: если открыто хранилище, оно открывается заново для нового сервера.</summary>
    protected override void OnServerSwitched()
    {
        // The vault is shown again so it is reopened for the new server; if EnsureVault returns
        // null, ShowingVault keeps its current value.
        if (ShowingVault) ShowVault();
    }

    /// <summary>Метка активного репозитория на кнопке «Репозиторий» в верхней панели.</summary>
    public string RepoLabel => SelectedClone?.Title ?? "выберите репозиторий";

    public bool HasActiveRepo => ActiveRepo is not null;

    /// <summary>Пустое состояние центра: не хранилище и нет активного репозитория.</summary>
    public bool ShowEmptyRepoState => !ShowingVault && !HasActiveRepo;

    /// <summary>Показ пейна репозитория: не хранилище и есть активный репозиторий.</summary>
    public bool ShowRepoPane => !ShowingVault && HasActiveRepo;

    /// <summary>Открыть хранилище прямо из окна репозиториев.</summary>
    [RelayCommand]
    public void ShowVault()
    {
        // The view switches only when a vault could be obtained; otherwise ShowingVault is left
        // unchanged.
        if (EnsureVault() is null) return;
        ShowingVault = true;
    }

    [RelayCommand]
    public void ShowRepos() => ShowingVault = false;

    /// <summary>
    /// Клон пропал с диска (репозиторий удалили): запись убирается из конфига,
    /// пейн и выделение сбрасываются, список перестраивается.
    /// </summary>
    private void DropClone(CloneRef m, string? notice)
    {
        _svc.Config.Clones.RemoveAll(x => x.ServerId == m.ServerId && x.OwnerLogin == m.OwnerLogin && x.Name == m.Name);
        _svc.Config.Save();
        ActiveRepo = null;
        SelectedClone = null;
        NotifyBodyState();
        RebuildClones();
        if (notice is not null) Notice = notice;
    }

    /// <summary>Проперти центра, у которых своих уведомлений нет (ShowEmptyRepoState, ShowRepoPane).</summary>
    private void NotifyBodyState()
    {
        OnPropertyChanged(nameof(HasActiveRepo));
        OnPropertyChanged(nameof(ShowEmptyRepoState));
        OnPropertyChanged(nameof(ShowRepoPane));
    }

    /// <summary>Перестроить строки списка по клонам из конфига.</summary>
    public void RebuildClones()
    {
        Clones.Clear();
        foreach (var clone in _svc.Config.Clones)
        {
            var server = _svc.Config.Servers.FirstOrDefault(s => s.Id == clone.ServerId);
            var missing = !Directory.Exists(clone.Path);
            Clones.Add(new CloneRowViewModel(clone, server?.Name ?? clone.ServerId, server is null, missing));
        }
    }

    partial void OnSelectedCloneChanged(CloneRowViewModel? value)
    {
        OnPropertyChanged(nameof(RepoLabel));

        // Папка клона удалена с диска: клон убирается из списка, пейн не открывается.
        var gone = value is not null && !Directory.Exists(value.Model.Path);

        // A missing server, a missing folder or an absent Git service leaves the center without a
        // repo pane.
        if (value is null || value.ServerRemoved || gone || _svc.Git is null)
        {
            // DropClone sets SelectedClone to null, which re-enters this handler with a null value
            // and takes this branch again before the outer call continues.
            if (gone) DropClone(value!.Model, $"«{value.Title}» удалён с диска — убран из списка");
            ActiveRepo = null;
            NotifyBodyState();
            return;
        }

        var model = value.Model;
        var repo = new RepoPaneViewModel(
            _svc,
            model,
            // Пейн сообщает, что папка клона исчезла: убрать этот клон из списка.
            () => DropClone(model, $"«{value.Title}» удалён с диска — убран из списка"));

        ActiveRepo = repo;
        NotifyBodyState();

        // Актуальность из git сразу при выборе клона.
        _ = repo.RefreshNowCommand.ExecuteAsync(null);
    }

    partial void OnShowingVaultChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowEmptyRepoState));
        OnPropertyChanged(nameof(ShowRepoPane));
    }

    [RelayCommand]
    public void RemoveCloneFromList()
    {
        if (SelectedClone is null) return;
        _svc.Config.Clones.RemoveAll(x =>
            x.ServerId == SelectedClone.Model.ServerId &&
            x.OwnerLogin == SelectedClone.Model.OwnerLogin &&
            x.Name == SelectedClone.Model.Name);
        _svc.Config.Save();
        RebuildClones();
    }

    /// <summary>Закрывается окно: блокировать ТОЛЬКО при активных переносах.</summary>
    public bool BlockCloseForTransfers()
    {
        // Closing is allowed whenever no transfer is active; returning true asks the caller to
        // cancel the close.
        if (!_svc.Transfers.HasActive) return false;

        Notice = _svc.Transfers.BlockMessage;
        // When a vault transfer is running, the vault view is opened so its progress is visible,
        // but only if a server is active.
        if (_svc.Transfers.HasActiveVault && _svc.Config.Active is not null)
            ShowVault();
        return true;
    }

    // --- Обновления (Velopack) ---

    private Updater? _updater;
    private UpdateInfo? _pendingUpdate;

    [ObservableProperty]
    private string? _updateAvailableVersion;

    [ObservableProperty]
    private string? _updateStatus;

    [ObservableProperty]
    private bool _updateBusy;

    [ObservableProperty]
    private int _updateProgress;

    private Updater? UpdaterForActive()
    {
        var server = _svc.Config.Active;
        if (server is null) return null;
        try
        {
            // The updater is created once and reused until OnServerSwitching clears it. A failing
            // constructor leaves _updater null, so the next call tries again.
            _updater ??= new Updater(server.Url, _svc.Config.AbsCertPath(server));
        }
        catch
        {
            return null; // URL сервера невалиден: обновление некуда проверять
        }
        return _updater;
    }

    [RelayCommand]
    public async Task CheckForUpdatesAsync()
    {
        UpdateStatus = null;
        if (_svc.Config.Active is null) { UpdateStatus = "Выберите сервер."; return; }
        var updater = UpdaterForActive();
        if (updater is null) { UpdateStatus = "Обновление сейчас недоступно."; return; }
        if (!updater.IsInstalled)
        {
            UpdateStatus = "Обновление доступно только для установленной версии. Скачайте новую сборку со страницы /download сервера.";
            return;
        }

        UpdateBusy = true;
        try
        {
            var update = await updater.CheckAsync();
            // The result is stored even when null, so a later install uses the latest check rather
            // than an earlier one.
            _pendingUpdate = update;
            if (update is null)
            {
                UpdateAvailableVersion = null;
                UpdateStatus = "Установлена последняя версия.";
            }
            else
            {
                UpdateAvailableVersion = Updater.VersionOf(update);
                UpdateStatus = null;
            }
        }
        catch (Exception ex)
        {
            // An unreachable or failing feed is reported here rather than escaping the command.
            UpdateStatus = "Не удалось проверить обновления: " + ex.Message;
        }
        finally
        {
            UpdateBusy = false;
        }
    }

    [RelayCommand]
    public async Task InstallUpdateAsync()
    {
        // This uses the cached updater directly, so after a server switch clears it, installing
        // does nothing until a new check runs.
        var updater = _updater;
        if (updater is null || _pendingUpdate is null) return;

        UpdateBusy = true;
        UpdateProgress = 0;
        UpdateStatus = "Загрузка обновления…";
        try
        {
            // Progress callbacks may come from a background thread, so each value is posted to the
            // UI thread before updating the bound property.
            await updater.DownloadAsync(_pendingUpdate, p => Dispatcher.UIThread.Post(() => UpdateProgress = p));
            UpdateStatus = "Перезапуск…";
            updater.ApplyAndRestart(_pendingUpdate);
        }
        catch (Exception ex)
        {
            // UpdateBusy is reset only on failure; on success ApplyAndRestart is expected to
            // restart the app.
            UpdateBusy = false;
            UpdateStatus = "Не удалось обновиться: " + ex.Message;
        }
    }

    [RelayCommand]
    public void DismissUpdate()
    {
        // The pending update is kept, so InstallUpdateAsync can still use it after the banner is
        // dismissed.
        UpdateAvailableVersion = null;
        UpdateStatus = null;
    }

    /// <summary>
    /// This mirrors CheckForUpdatesAsync but writes no status text, so a launch with nothing new
    /// stays quiet.
    /// </summary>
    public async Task MaybeCheckUpdatesOnLaunchAsync()
    {
        if (!_svc.Config.CheckUpdatesOnLaunch) return;
        try
        {
            var updater = UpdaterForActive();
            if (updater is null || !updater.IsInstalled) return; // портативная копия не опрашивает feed зря
            var u = await updater.CheckAsync();
            if (u is not null)
            {
                _pendingUpdate = u;
                UpdateAvailableVersion = Updater.VersionOf(u);
            }
        }
        catch { /* старт окна не блокируем недоступностью feed */ }
    }
}
