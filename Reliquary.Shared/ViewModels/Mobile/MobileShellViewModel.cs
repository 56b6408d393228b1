using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Reliquary.Core;
using Reliquary.Core.Dto;
using Reliquary.Shared.Navigation;
using Reliquary.Shared.Platform;
using Reliquary.Shared.Services;

namespace Reliquary.Shared.ViewModels.Mobile;

/// <summary>
/// Корневая модель мобильного приложения: нижние вкладки [Репозитории][Хранилище]
/// [Общие папки][Настройки], полноэкранные страницы поверх них и шторка действий.
///
/// Страница точки входа (выбор сервера) — обычная <see cref="ServersPageViewModel"/>; нет
/// специального случая «первый запуск открывает другое окно».
/// </summary>
public sealed partial class MobileShellViewModel : ShellViewModel
{
    public MobilePlatform Platform { get; }

    /// <summary>Загрузки, не доехавшие до конца (приложение убили посреди передачи).</summary>
    public PendingUploads Pending { get; }

    public NavigationStack Nav { get; } = new();

    [ObservableProperty] private MobileTab _selectedTab = MobileTab.Repos;
    /// <summary>Открытая шторка (null — закрыта). Она поверх всего, в том числе вкладок.</summary>
    [ObservableProperty] private ActionSheetViewModel? _sheet;

    /// <summary>
    /// Completed by CloseSheet; null whenever no sheet is open.
    /// </summary>
    private TaskCompletionSource? _sheetClosed;

    public ApkUpdateViewModel Update { get; }
    public ReposTabViewModel ReposTab { get; }
    public VaultTabViewModel VaultTab { get; }
    public SharedTabViewModel SharedTab { get; }
    public SettingsViewModel Settings { get; }

    public bool IsReposTab => SelectedTab == MobileTab.Repos;
    public bool IsVaultTab => SelectedTab == MobileTab.Vault;
    public bool IsSharedTab => SelectedTab == MobileTab.Shared;
    public bool IsSettingsTab => SelectedTab == MobileTab.Settings;

    public MobileShellViewModel(AppServices svc, MobilePlatform platform) : base(svc)
    {
        Platform = platform;
        Pending = new PendingUploads(svc.Config.Dir);
        // Current page, tab bar, server selector and title all depend on the top of the stack, so
        // they are refreshed together when it changes.
        Nav.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(NavigationStack.Current)) return;
            OnPropertyChanged(nameof(CurrentPage));
            OnPropertyChanged(nameof(ShowTabs));
            OnPropertyChanged(nameof(ShowServerSelector));
            OnPropertyChanged(nameof(Title));
        };
        ReposTab = new ReposTabViewModel(this);
        VaultTab = new VaultTabViewModel(this);
        SharedTab = new SharedTabViewModel(this);
        Update = new ApkUpdateViewModel(this, new ApkUpdater(svc, platform.Installer, platform.CacheDir));
        Settings = new SettingsViewModel(this, svc, platform.Launcher);
    }

    /// <summary>
    /// A pending update result belongs to the previous server and is dropped on switching.
    /// </summary>
    protected override void OnServerSwitching()
    {
        Update.Reset();
    }

    /// <summary>
    /// The vault and shared tabs have no server buttons of their own, so on them the explorer is
    /// reopened for the new server at once.
    /// </summary>
    protected override void OnServerSwitched()
    {
        if (SelectedTab is MobileTab.Vault or MobileTab.Shared) EnsureVault();
    }

    [RelayCommand]
    public void SelectTab(MobileTab tab) => SelectedTab = tab;

    partial void OnSelectedTabChanged(MobileTab value)
    {
        OnPropertyChanged(nameof(CurrentPage));
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(IsReposTab));
        OnPropertyChanged(nameof(IsVaultTab));
        OnPropertyChanged(nameof(IsSharedTab));
        OnPropertyChanged(nameof(IsSettingsTab));
        // В «Хранилище» и «Общих папках» нет своих кнопок сервера, поэтому там значок входа –
        // на вкладке, как в десктопном приложении.
        if (value is MobileTab.Vault or MobileTab.Shared) EnsureVault();
    }

    /// <summary>Текущая страница: верх стека навигации или сама вкладка.</summary>
    public object CurrentPage => Nav.Current ?? SelectedTab switch
    {
        MobileTab.Vault => VaultTab,
        MobileTab.Shared => SharedTab,
        MobileTab.Settings => Settings,
        _ => (object)ReposTab,
    };

    /// <summary>
    /// The tab bar shows only when no full-screen page is pushed.
    /// </summary>
    public bool ShowTabs => Nav.Current == null;
    /// <summary>
    /// HasServers is not watched here, so OnServersChanged raises this property itself.
    /// </summary>
    public bool ShowServerSelector => Nav.Current == null && HasServers;

    public string Title => Nav.Current switch
    {
        ServersPageViewModel => "Серверы",
        AddServerPageViewModel => "Добавить сервер",
        LoginPageViewModel l => "Вход · " + l.Server.Name,
        RegisterPageViewModel r => "Регистрация · " + r.Server.Name,
        VaultFilePageViewModel f => f.Row.Node.Name,
        VaultSharePageViewModel s => "Поделиться «" + s.FolderName + "»",
        VaultJoinPageViewModel => "Присоединиться по ссылке",
        VaultFolderPickerPageViewModel pk => pk.Title,
        RepoPageViewModel rp => rp.RepoTitle,
        RepoTreePageViewModel tp => tp.Title,
        RepoFilePageViewModel fp => fp.Name,
        RepoHistoryPageViewModel => "История",
        RepoCommitPageViewModel c => "Коммит " + c.ShortSha,
        RepoGraphPageViewModel => "Граф коммитов",
        RepoRefsPageViewModel => "Ветки и теги",
        RepoSearchPageViewModel => "Поиск по коду",
        RepoIssuesPageViewModel => "Задачи",
        RepoIssuePageViewModel i => "Задача #" + i.Number,
        RepoPullsPageViewModel => "Pull requests",
        RepoPullPageViewModel p => "Pull request #" + p.Number,
        null => SelectedTab switch
        {
            MobileTab.Vault => "Хранилище",
            MobileTab.Shared => "Общие папки",
            MobileTab.Settings => "Настройки",
            _ => "Репозитории",
        },
        _ => "Reliquary",
    };

    // ---- жизненный цикл ------------------------------------------------------

    /// <summary>Точка входа страницы: проверка обновления, загрузка стартовых данных активного сервера.</summary>
    public async Task StartAsync()
    {
        // Не «ApkUpdateViewModel.CheckAsync (показывает ошибку)»: при первом запуске без
        // интернета мигание «не удалось проверить обновление» – ничего не проверялось.
        // Ручная проверка из настроек по-прежнему явная, а эта – молчаливый побочный эффект.
        if (Svc.Config.Active != null && CheckUpdatesOnLaunch)
            Update.CheckQuietAsync();
        // Without a server there is nothing to log in to or load, so adding one comes first and
        // the rest of startup is skipped.
        if (!HasServers)
        {
            OpenAddServer();
            return;
        }
        // A server that still needs a login would fail the repo and profile loads, so the login
        // page opens instead.
        if (ActiveNeedsLogin)
        {
            OpenLogin();
            return;
        }
        // The pending-uploads reminder comes only after a successful reload, so it is never
        // offered on the add-server or login path.
        await ReloadActiveAsync();
        // На вкладку «Хранилище» возвращаются не вручную, а по напоминанию о недоехавшей
        // отправке: ничего не теряется тихо.
        OfferPendingUploads();
    }

    public async Task ReloadActiveAsync()
    {
        await LoadActiveReposCommand.ExecuteAsync(null);
        await LoadMeCommand.ExecuteAsync(null);
    }

    // ---- серверы -------------------------------------------------------------

    [RelayCommand]
    public void OpenServers() => Nav.Push(new ServersPageViewModel(this));

    [RelayCommand]
    public void OpenAddServer() => Nav.Push(new AddServerPageViewModel(this));

    [RelayCommand]
    public void OpenLogin()
    {
        var server = Svc.Config.Active;
        if (server == null)
        {
            OpenAddServer();
            return;
        }
        OpenLoginFor(server);
    }

    public void OpenLoginFor(ServerRef server) => Nav.Push(new LoginPageViewModel(this, server));

    public void OpenRegister(ServerRef server) => Nav.Push(new RegisterPageViewModel(this, server));

    // ---- шторка --------------------------------------------------------------

    /// <summary>Закрывает открытую шторку или снимает верхнюю страницу. Возвращает false, когда закрывать было нечего.</summary>
    public bool Back()
    {
        if (Sheet != null)
        {
            CloseSheet();
            return true;
        }
        return Nav.Pop();
    }

    /// <summary>
    /// Показывает шторку и ждёт, пока она закроется, чтобы продолжить цепочку действий
    /// (подтверждение → отправка → новое состояние).
    /// </summary>
    public Task ShowSheetAsync(ActionSheetViewModel sheet)
    {
        // Any sheet already open is closed first, which completes its waiter, so a caller awaiting
        // an older sheet is never left hanging.
        CloseSheet();
        // Continuations run asynchronously so that code awaiting the sheet does not resume inside
        // CloseSheet while Sheet and _sheetClosed are being reset.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The sheet closes through the shell, so its own close button also completes the awaited
        // task.
        sheet.Close = CloseSheet;
        _sheetClosed = done;
        Sheet = sheet;
        return done.Task;
    }

    /// <summary>Показ без ожидания – для шторок, у которых нет продолжения (ошибка, меню без действий-после).</summary>
    public void ShowSheet(ActionSheetViewModel sheet) => ShowSheetAsync(sheet);

    public void CloseSheet()
    {
        // Calling close twice, or with no sheet open, is a no-op; the task is completed at most
        // once.
        if (Sheet == null) return;
        Sheet = null;
        // The field is cleared before TrySetResult, so a continuation that opens a new sheet does
        // not have its own completion source wiped out.
        var done = _sheetClosed;
        _sheetClosed = null;
        done?.TrySetResult();
    }

    // ---- приём файлов --------------------------------------------------------

    /// <summary>
    /// Файлы, присланные из «Поделиться» и из проводника. Сразу уходят в выбор папки в
    /// «Хранилище»; без активного сервера и входа они не принимаются.
    /// </summary>
    public Task ReceiveSharedAsync(IReadOnlyList<IUploadSource> files)
    {
        // An empty share does nothing and posts no notice.
        if (files.Count == 0) return Task.CompletedTask;
        if (Svc.Config.Active == null || ActiveNeedsLogin)
        {
            Notice = "Чтобы загрузить файлы в хранилище, сначала добавьте сервер и войдите.";
            return Task.CompletedTask;
        }
        EnsureVault();
        // Приём файла не должен приходить в окно посреди работы с репозиторием.
        Nav.Clear();
        SelectedTab = MobileTab.Vault;
        Nav.Push(VaultFolderPickerPageViewModel.ForUpload(this, files));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Напоминание о недоехавших отправках активного сервера: предлагает повторить их или забыть.
    /// </summary>
    public void OfferPendingUploads()
    {
        // Only uploads for the active server are offered; those of other servers stay in the list
        // until that server is active.
        var items = Pending.Items.Where(p => p.ServerId == Svc.Config.ActiveServerId).ToList();
        if (items.Count == 0) return;
        var names = string.Join(", ", items.Select(p => "«" + p.Name + "»"));
        ShowSheet(new ActionSheetViewModel
        {
            Title = items.Count == 1 ? "Загрузка не была завершена" : "Загрузки не были завершены",
            Message = "Приложение закрылось, пока шла передача: " + names + ". На сервере ничего не осталось.",
            Actions =
            {
                new SheetAction("Повторить", () => RetryPendingAsync(items)),
                new SheetAction("Забыть", () =>
                {
                    foreach (var p in items) Pending.Remove(p.Id);
                    return Task.CompletedTask;
                }),
            },
        });
    }

    private async Task RetryPendingAsync(List<PendingUpload> items)
    {
        if (EnsureVault() == null) return;
        var lost = new List<string>();
        foreach (var p in items)
        {
            // Each entry is removed before its retry, so an upload that is lost or fails is not
            // offered again on the next start.
            Pending.Remove(p.Id);
            var source = await Platform.Files.ReopenAsync(p.Bookmark);
            if (source == null)
            {
                lost.Add(p.Name);
                continue;
            }
            // Only the "version" kind passes its NodeId; every other kind is uploaded as a new
            // file with node 0.
            if (p.Kind == "version")
                await VaultTab.UploadTrackedAsync("version", p.FolderId, p.NodeId, source, p.Title, p.Description);
            else
                await VaultTab.UploadTrackedAsync("file", p.FolderId, 0, source, p.Title, p.Description);
        }
        if (lost.Count > 0)
            Notice = "Не удалось снова открыть: " + string.Join(", ", lost) + ". Выберите файлы заново.";
    }

    // ---- внешний мир ---------------------------------------------------------

    [RelayCommand]
    private void GoBack() => Back();

    /// <summary>Переключает активный сервер по id (тот же переход, что в десктопном пикере).</summary>
    public void SwitchTo(string serverId)
    {
        // An unknown id is ignored.
        var choice = Servers.FirstOrDefault(c => c.Id == serverId);
        if (choice == null) return;
        // Picking the server that is already active still reloads, because the login on it may
        // have changed.
        if (ActiveServer == choice)
        {
            // Тот же сервер: состав вкладок отсчитывается от активного пользователя, так что
            // сменившийся вход всё же перечитывает список репозиториев.
            _ = ReloadActiveAsync();
            return;
        }
        ActiveServer = choice;
    }

    public Task<bool> OpenUrlAsync(string? url) =>
        string.IsNullOrEmpty(url) ? Task.FromResult(false) : Platform.Launcher.OpenUrlAsync(url);

    [RelayCommand]
    private Task OpenLinkAsync(string? url) => OpenUrlAsync(url);

    /// <summary>Открывает карточку репозитория по записи из списка.</summary>
    public void OpenRepo(RepoInfo repo) => Nav.Push(new RepoPageViewModel(this, repo));

    /// <summary>Предлагает сохранить полученный файл или открыть его в другом приложении.</summary>
    public void OfferDownloadedFile(string name, string cached)
    {
        if (!File.Exists(cached)) return;
        ShowSheet(new ActionSheetViewModel
        {
            Title = name,
            Message = "Файл получен и проверен. Что с ним сделать?",
            Actions =
            {
                new SheetAction("Сохранить в…", async () =>
                {
                    if (await Platform.Saver.SaveAsAsync(name, cached))
                        Notice = "«" + name + "» сохранён.";
                }),
                new SheetAction("Открыть в другом приложении", async () =>
                {
                    if (!await Platform.Saver.OpenAsync(cached))
                        Notice = "Нет приложения, которое открыло бы этот файл.";
                }),
            },
        });
    }

    // ---- реакция на добавление входа из любого окна -------------------------
    //
    // Дочерние страницы входов/регистрации сообщают о результате через свойства Added/Done –
    // здесь они сводятся в поведение корня: перезагрузка списка серверов и переход на
    // соответствующую страницу, как в десктопных окнах входа, только без окон.

    internal async Task OnServerAddedAsync(ServerRef s)
    {
        RebuildServers();
        // After adding a server the stack is cleared and the user lands on the Repos tab of the
        // new server.
        Nav.Clear();
        SelectedTab = MobileTab.Repos;
        Notice = "Сервер «" + s.Name + "» добавлен";
        await ReloadActiveAsync();
    }

    internal async Task OnLoggedInAsync()
    {
        RebuildServers();
        Nav.Clear();
        await ReloadActiveAsync();
    }

    /// <summary>После регистрации просят войти – возвращаемся на страницу входа.</summary>
    internal void OnRegistered()
    {
        Notice = "Аккаунт создан — теперь войдите.";
        // Pop returns from the registration page to the page beneath it, which is expected to be
        // login.
        Nav.Pop();
    }

    /// <summary>После переименования/удаления сервера перестраивает список, как в десктопном пикере.</summary>
    internal void OnServersChanged()
    {
        RebuildServers();
        // ShowServerSelector depends on HasServers, which changes when servers are removed, so it
        // is raised explicitly.
        OnPropertyChanged(nameof(ShowServerSelector));
        _ = ReloadActiveAsync();
    }
}
