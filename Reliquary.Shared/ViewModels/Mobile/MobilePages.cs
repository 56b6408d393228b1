/*
 * Mobile page view models that sit on top of the shell and pass their work on to the vault tab,
 * the vault, or an inner share or join model. Destructive actions do nothing at once; they open a
 * confirmation sheet through Shell.ShowSheet, and the real work runs from the sheet action. The
 * share and join pages build their inner models from the active server config, and the file page
 * needs the shell's vault, so each constructor throws InvalidOperationException when that is
 * missing. The folder picker walks the folder tree with a breadcrumb stack. It reloads the folder
 * list on each step and, once a folder is picked, either moves one row or uploads a list of files
 * there.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Reliquary.Core;
using Reliquary.Core.Dto;

namespace Reliquary.Shared.ViewModels.Mobile;

/// <summary>
/// Push-страница одного файла поверх вкладки «Хранилище»: сводка текущей версии, скачать текущую/выбранную
/// версию, добавить новую версию, переименовать, удалить, сохранить сведения версии и удалить выбранную версию.
/// </summary>
public sealed partial class VaultFilePageViewModel : ObservableObject
{
    public MobileShellViewModel Shell { get; }
    public VaultRowViewModel Row { get; }
    public VaultViewModel Vault { get; }

    public VaultFilePageViewModel(MobileShellViewModel shell, VaultRowViewModel row)
    {
        Shell = shell;
        Row = row;
        // The vault is required, so this page can only be built while the shell has a vault
        // loaded.
        Vault = shell.Vault ?? throw new InvalidOperationException("no vault");
        // Делает строку выбранной в хранилище.
        Vault.SelectedRow = row;
    }

    /// <summary>
    /// Recomputed from Row.Node.CurrentVersion each time it is read. With no current version it
    /// shows the "no versions" text instead of number, size and date.
    /// </summary>
    public string Summary
    {
        get
        {
            var c = Row.Node.CurrentVersion;
            return c == null
                ? "нет версий"
                : $"версия {c.VersionNumber} · {VaultViewModel.HumanSize(c.Size)} · {c.CreatedAt}";
        }
    }

    [RelayCommand]
    public Task DownloadCurrentAsync() => Shell.VaultTab.DownloadRowAsync(Row);

    [RelayCommand]
    public Task DownloadVersionAsync(VaultVersionRowViewModel v) =>
        Shell.VaultTab.DownloadVersionAsync(v.Version.Id, Row.Node.Name);

    [RelayCommand]
    public Task NewVersionAsync() => Shell.VaultTab.PickNewVersionAsync(Row);

    [RelayCommand]
    public void Rename() => Shell.VaultTab.PromptRename(Row);

    [RelayCommand]
    public void Delete() => Shell.VaultTab.PromptDelete(Row);

    [RelayCommand]
    public async Task SaveMetaAsync(VaultVersionRowViewModel v)
    {
        // Success is judged only by Vault.Error being null after the await, so the notice is
        // skipped when the save set an error.
        await Vault.SaveVersionMetaAsync(v);
        if (Vault.Error == null) Shell.Notice = "Сохранено.";
    }

    [RelayCommand]
    public void DeleteVersion(VaultVersionRowViewModel v) =>
        Shell.ShowSheet(new ActionSheetViewModel
        {
            Title = "Удалить версию",
            Message = "Это действие удалит версию файла полностью. Версия "
                + v.Version.VersionNumber
                + (string.IsNullOrWhiteSpace(v.Version.Title) ? "" : " «" + v.Version.Title + "»")
                + ", " + VaultViewModel.HumanSize(v.Version.Size) + ", " + v.Version.CreatedAt + ". Вы уверены?",
            Actions =
            {
                new SheetAction("Да, удалить версию", async () =>
                {
                    // The selection must be set first, because the delete method works on
                    // SelectedVersion rather than on the row it was given.
                    Vault.SelectedVersion = v;
                    await Vault.DeleteSelectedVersionAsync();
                }, Danger: true),
            },
        });
}

/// <summary>
/// Мобильная страница «Общий доступ к папке» поверх модели <see cref="ShareFolderViewModel"/>:
/// скопировать ссылку, поделиться ссылкой, отозвать ссылку, убрать доступ у участника.
/// </summary>
public sealed partial class VaultSharePageViewModel : ObservableObject
{
    public MobileShellViewModel Shell { get; }
    public ShareFolderViewModel Inner { get; }
    public string FolderName { get; }

    public VaultSharePageViewModel(MobileShellViewModel shell, long nodeId, string folderName)
    {
        Shell = shell;
        FolderName = folderName;
        // Requires an active server config. The inner model is bound to that server for the whole
        // life of the page.
        var server = shell.Services.Config.Active ?? throw new InvalidOperationException("no active server");
        Inner = new ShareFolderViewModel(shell.Services, server, nodeId, folderName);
    }

    [RelayCommand]
    public async Task CopyLinkAsync()
    {
        // NewUrl stays null until a link exists, and copying is then a no-op with no notice.
        if (Inner.NewUrl == null) return;
        await Shell.Platform.Clipboard.SetTextAsync(Inner.NewUrl);
        Shell.Notice = "Ссылка скопирована.";
    }

    [RelayCommand]
    public Task ShareLinkAsync() =>
        Inner.NewUrl == null ? Task.CompletedTask : Shell.Platform.Share.ShareTextAsync(Inner.NewUrl, "Ссылка на папку «" + FolderName + "»");

    [RelayCommand]
    public void Revoke() =>
        Shell.ShowSheet(new ActionSheetViewModel
        {
            Title = "Отозвать ссылку",
            Message = "Ссылка перестанет работать; те, кто уже присоединился, доступ не теряют.",
            Actions = { new SheetAction("Отозвать", () => Inner.RevokeShareCommand.ExecuteAsync(null), Danger: true) },
        });

    [RelayCommand]
    public void RemoveGrant(ShareGrantRowViewModel g) =>
        Shell.ShowSheet(new ActionSheetViewModel
        {
            Title = "Убрать доступ",
            Message = g.Grant.GranteeLogin + " больше не увидит папку «" + FolderName + "».",
            Actions = { new SheetAction("Убрать доступ", () => Inner.RemoveGrantCommand.ExecuteAsync(g.Grant.GranteeLogin), Danger: true) },
        });
}

/// <summary>
/// Мобильная страница присоединения к чужой папке по ссылке поверх модели <see cref="JoinShareViewModel"/>:
/// после успешного присоединения обновляет хранилище, закрывает страницу и переключает на вкладку «Общие».
/// </summary>
public sealed class VaultJoinPageViewModel : ObservableObject
{
    public MobileShellViewModel Shell { get; }
    public JoinShareViewModel Inner { get; }

    public VaultJoinPageViewModel(MobileShellViewModel shell)
    {
        Shell = shell;
        var server = shell.Services.Config.Active ?? throw new InvalidOperationException("no active server");
        Inner = new JoinShareViewModel(shell.Services, server);
        // Reacts only when Joined changes to a non-null node; other property changes and a null
        // Joined are ignored.
        Inner.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(JoinShareViewModel.Joined) || Inner.Joined is not { } node) return;
            Shell.Notice = "Папка «" + node.Name + "» добавлена в «Общие».";
            // The refresh is started without being awaited, so the page is popped and the tab
            // switched before the refresh finishes.
            _ = Shell.Vault?.RefreshAfterJoinAsync();
            Shell.Nav.Pop();
            Shell.SelectedTab = MobileTab.Shared;
        };
    }
}

/// <summary>
/// Мобильная страница-обозреватель каталога для выбора папки назначения: либо для перемещения
/// существующей строки (<see cref="ForMove"/> — сама перемещаемая папка исключается из списка папок,
/// чтобы её нельзя было перетащить внутрь себя), либо для загрузки файлов (<see cref="ForUpload"/>).
/// </summary>
public sealed partial class VaultFolderPickerPageViewModel : ObservableObject
{
    public MobileShellViewModel Shell { get; }
    private readonly VaultRowViewModel? _moving;
    private readonly IReadOnlyList<IUploadSource>? _files;
    /// <summary>
    /// Breadcrumb from the root down to the current folder. Empty means the root, and otherwise the
    /// last entry's Id equals FolderId.
    /// </summary>
    private readonly List<(long Id, string Name)> _path = new();

    /// <summary>Папки текущего уровня — «провалиться» в любую из них тапом.</summary>
    public ObservableCollection<VaultNodeInfo> Folders { get; } = new();
    /// <summary>
    /// True while LoadAsync is fetching and reset in its finally block, even when the fetch throws.
    /// </summary>
    [ObservableProperty] private bool _busy;

    private VaultFolderPickerPageViewModel(
        MobileShellViewModel shell, VaultRowViewModel? moving, IReadOnlyList<IUploadSource>? files)
    {
        Shell = shell;
        _moving = moving;
        _files = files;
        // The first load starts here without an await. FolderId is still 0, so it lists the root.
        _ = LoadAsync();
    }

    /// <summary>Выбор папки назначения для перемещения <paramref name="row"/>, начиная с корня.</summary>
    public static VaultFolderPickerPageViewModel ForMove(MobileShellViewModel shell, VaultRowViewModel row) =>
        new(shell, row, null);

    /// <summary>Выбор папки для загрузки файлов, начиная с корня.</summary>
    public static VaultFolderPickerPageViewModel ForUpload(MobileShellViewModel shell, IReadOnlyList<IUploadSource> files) =>
        new(shell, null, files);

    public string Title => _moving == null ? "Куда загрузить?" : "Переместить «" + _moving.Node.Name + "» в…";
    /// <summary>
    /// The label depends on the mode and the file count: three files give "Загрузить сюда (3)",
    /// while a single file gives the label without a count.
    /// </summary>
    public string PickLabel =>
        _moving != null ? "Переместить сюда" : _files is { Count: > 1 } ? "Загрузить сюда (" + _files.Count + ")" : "Загрузить сюда";

    /// <summary>Текущая папка — корневая (<c>FolderId = 0</c>), если ничего не выбрано.</summary>
    public long FolderId { get; private set; }

    /// <summary>
    /// For a path of Docs then Photos this yields "Хранилище / Docs / Photos".
    /// </summary>
    public string PathText => _path.Count == 0 ? "Хранилище" : "Хранилище / " + string.Join(" / ", _path.Select(p => p.Name));
    public bool AtRoot => _path.Count == 0;

    private async Task LoadAsync()
    {
        var vault = Shell.Vault;
        if (vault == null) return;
        Busy = true;
        try
        {
            var folders = await vault.FoldersOfAsync(FolderId);
            // The list is cleared only after the fetch returns, so a failed fetch leaves the
            // previous folders shown.
            Folders.Clear();
            foreach (var f in folders)
                // Папку перемещения нельзя перетащить внутрь себя.
                if (_moving == null || f.Id != _moving.Node.Id) Folders.Add(f);
        }
        finally { Busy = false; }
        // PathText and AtRoot are computed from _path, so their change is announced here after
        // each load.
        OnPropertyChanged(nameof(PathText));
        OnPropertyChanged(nameof(AtRoot));
    }

    [RelayCommand]
    public Task OpenAsync(VaultNodeInfo folder)
    {
        // Push first, then switch FolderId, so the breadcrumb and the loaded level stay in step.
        _path.Add((folder.Id, folder.Name));
        FolderId = folder.Id;
        return LoadAsync();
    }

    [RelayCommand]
    public Task UpAsync()
    {
        // At the root there is nothing to go up to, so nothing reloads.
        if (_path.Count == 0) return Task.CompletedTask;
        _path.RemoveAt(_path.Count - 1);
        // With a path of A(5) then B(9), one Up leaves FolderId 5 and a second Up returns to 0.
        FolderId = _path.Count == 0 ? 0 : _path[^1].Id;
        return LoadAsync();
    }

    /// <summary>Завершает выбор в текущей <see cref="FolderId"/>: перемещает строку или загружает файлы.</summary>
    [RelayCommand]
    public async Task PickAsync()
    {
        var vault = Shell.Vault;
        if (vault == null) return;
        // The target is read before the page is popped and the work begins.
        var target = FolderId;
        Shell.Nav.Pop();
        if (_moving != null)
        {
            // The destination is passed as the folder id in text, so the root becomes "0".
            await vault.MoveRowAsync(_moving, target.ToString());
            if (vault.Error == null) Shell.Notice = "«" + _moving.Node.Name + "» перемещён.";
        }
        else if (_files != null)
        {
            // Upload errors and notices are left to the vault tab method; nothing is checked here.
            await Shell.VaultTab.UploadSourcesIntoAsync(target, _files);
        }
    }

    /// <summary>
    /// Closes the picker without moving or uploading anything.
    /// </summary>
    [RelayCommand]
    public void Cancel() => Shell.Nav.Pop();
}
