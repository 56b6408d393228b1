using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Reliquary.Core;
using Reliquary.Shared.Services;

namespace Reliquary.Shared.ViewModels.Mobile;

/// <summary>
/// The "Хранилище" tab: the <see cref="VaultViewModel"/> browsing flow plus the
/// top-right "+" (create folder / upload file) and the per-row overflow menu
/// (check in/out, share, rename, move, delete, download, version upload).
/// Owns no vault state of its own.
/// </summary>
public sealed partial class VaultTabViewModel : ObservableObject
{
    /// <summary>
    /// Every member reads through Shell, so nothing here is cached when the shell swaps its vault.
    /// </summary>
    public MobileShellViewModel Shell { get; }

    public VaultTabViewModel(MobileShellViewModel shell)
    {
        Shell = shell;
        // Vault and HasVault are computed from Shell.Vault, so the change is re-raised here.
        // Without this, bindings keep showing the previous vault or none at all.
        shell.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MobileShellViewModel.Vault))
            {
                OnPropertyChanged(nameof(Vault));
                OnPropertyChanged(nameof(HasVault));
            }
        };
    }

    public VaultViewModel? Vault => Shell.Vault;
    public bool HasVault => Shell.Vault is not null;

    // ----- Folder browsing -----
    [RelayCommand]
    public void OpenRow(VaultRowViewModel row)
    {
        if (Vault is null) return;
        if (row.IsFolder)
        {
            Vault.OpenFolder(row);
        }
        else
        {
            // Files open a dedicated page (details + every version); a
            // download of the current version is one tap away from there.
            Shell.Nav.Push(new VaultFilePageViewModel(Shell, row));
        }
    }

    [RelayCommand] public void GoUp() => Vault?.GoUp();
    [RelayCommand] public void GoRoot() => Vault?.GoToRoot();
    [RelayCommand]
    public async Task RefreshAsync()
    {
        if (Vault is null) return;
        // Contents load before the tree, one after the other. Either command may run with the
        // other idle.
        await Vault.LoadCommand.ExecuteAsync(null);
        await Vault.LoadTreeCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// "Поделиться этой папкой…" — the folder currently shown. No-op when the
    /// current folder can't be shared. Navigates to a dedicated page rather
    /// than a popup.
    /// </summary>
    [RelayCommand]
    public void ShareCurrent()
    {
        if (Vault is null || !Vault.CanShareCurrentFolder) return;
        // With no breadcrumbs, the root's display name is used as the share title.
        string name = Vault.Breadcrumbs.Count > 0 ? Vault.Breadcrumbs[^1].Name : "Хранилище";
        Shell.Nav.Push(new VaultSharePageViewModel(Shell, Vault.FolderId, name));
    }

    /// <summary>"Вам поделились": paste an invite link from another device.</summary>
    [RelayCommand]
    public void Join() => Shell.Nav.Push(new VaultJoinPageViewModel(Shell));

    // ----- "+" create folder / upload file -----

    /// <summary>Opens the create/upload choice sheet.</summary>
    [RelayCommand]
    public void AddMenu()
    {
        if (Vault is null) return;
        Shell.ShowSheet(new ActionSheetViewModel
        {
            Title = "Добавить",
            Actions =
            {
                new SheetAction("Новая папка", () => { PromptNewFolder(); return Task.CompletedTask; }),
                new SheetAction("Загрузить файл", () => PickAndUploadAsync()),
            },
        });
    }

    /// <summary>
    /// Name prompt: an empty name or a server error keeps the value on screen,
    /// does not close it and surfaces the reason.
    /// </summary>
    public void PromptNewFolder()
    {
        Shell.ShowSheet(new ActionSheetViewModel
        {
            Title = "Новая папка",
            HasInput = true,
            InputLabel = "Имя папки",
            ConfirmLabel = "Создать",
            OnConfirm = async name =>
            {
                if (Vault is null) return;
                // Throwing keeps the sheet open with the typed name and shows the message.
                // Returning quietly would close it.
                if (string.IsNullOrWhiteSpace(name))
                    throw new InvalidOperationException("Введите имя папки.");
                Vault.NewFolderName = name.Trim();
                await Vault.CreateFolderCommand.ExecuteAsync(null);
                // CreateFolderCommand reports failure through Vault.Error, not by throwing. It is
                // rethrown so the sheet stays up with the server's reason.
                if (Vault.Error is { } error) throw new InvalidOperationException(error);
            },
        });
    }

    // ----- Per-row overflow menu -----

    /// <summary>Opens a row's overflow menu.</summary>
    [RelayCommand]
    public void RowMenu(VaultRowViewModel row)
    {
        if (Vault is null) return;
        var sheet = new ActionSheetViewModel { Title = row.Node.Name };

        // Download and version actions apply to files only.
        if (!row.IsFolder)
        {
            sheet.Actions.Add(new SheetAction("Скачать текущую версию", () => DownloadRowAsync(row)));
            sheet.Actions.Add(new SheetAction(
                "Все версии…",
                () => { Shell.Nav.Push(new VaultFilePageViewModel(Shell, row)); return Task.CompletedTask; }));
            sheet.Actions.Add(new SheetAction(
                "Загрузить новую версию…", () => PickNewVersionAsync(row)));
        }
        if (row.ShowShare)
        {
            sheet.Actions.Add(new SheetAction("Поделиться этой папкой…", () =>
            {
                Shell.Nav.Push(new VaultSharePageViewModel(Shell, row.Node.Id, row.Node.Name));
                return Task.CompletedTask;
            }));
        }
        sheet.Actions.Add(new SheetAction("Переименовать", () => { PromptRename(row); return Task.CompletedTask; }));
        sheet.Actions.Add(new SheetAction("Переместить…", () =>
        {
            Shell.Nav.Push(VaultFolderPickerPageViewModel.ForMove(Shell, row));
            return Task.CompletedTask;
        }));
        sheet.Actions.Add(new SheetAction(row.DeleteLabel, () => { PromptDelete(row); return Task.CompletedTask; }, Danger: true));
        Shell.ShowSheet(sheet);
    }

    /// <summary>Rename prompt, prefilled with the current name.</summary>
    public void PromptRename(VaultRowViewModel row)
    {
        Shell.ShowSheet(new ActionSheetViewModel
        {
            Title = "Переименовать",
            HasInput = true,
            InputLabel = "Новое имя",
            Input = row.Node.Name,
            ConfirmLabel = "Переименовать",
            OnConfirm = async name =>
            {
                if (Vault is null) return;
                if (string.IsNullOrWhiteSpace(name))
                    throw new InvalidOperationException("Введите имя.");
                // The raw input goes through untrimmed, unlike the new-folder prompt. Any trimming
                // or checks are left to RenameRowAsync.
                await Vault.RenameRowAsync(row, name);
                if (Vault.Error is { } error) throw new InvalidOperationException(error);
            },
        });
    }

    /// <summary>
    /// Delete confirmation: the exact name must be typed. Leaves the file page
    /// if it was showing the deleted row.
    /// </summary>
    public void PromptDelete(VaultRowViewModel row)
    {
        Shell.ShowSheet(new ActionSheetViewModel
        {
            Title = row.DeleteLabel,
            Message = row.IsFolder
                ? $"Папка «{row.Node.Name}» будет удалена со всем содержимым. Введите её имя, чтобы подтвердить."
                : $"Файл «{row.Node.Name}» будет удалён со всеми версиями. Введите его имя, чтобы подтвердить.",
            HasInput = true,
            InputLabel = "Точное имя",
            ConfirmLabel = row.DeleteLabel,
            ConfirmDanger = true,
            OnConfirm = async name =>
            {
                if (Vault is null) return;
                // The typed name goes to DeleteRowAsync as the confirmation. Any mismatch comes
                // back through Vault.Error.
                await Vault.DeleteRowAsync(row, name);
                if (Vault.Error is { } error) throw new InvalidOperationException(error);
                // Reference equality: the page is popped only if it shows this exact row instance.
                // A file page for the same node reached some other way stays put.
                if (Shell.Nav.Current is VaultFilePageViewModel page && page.Row == row)
                    Shell.Nav.Pop();
            },
        });
    }

    /// <summary>"Загрузить файл": pick any number of files into the open folder.</summary>
    public async Task PickAndUploadAsync()
    {
        if (Vault is null) return;
        var picked = await Shell.Platform.Files.PickAsync("Загрузить в хранилище", multiple: true);
        await UploadSourcesIntoAsync(Vault.FolderId, picked);
    }

    /// <summary>"Новая версия…": pick one file, append it to this file.</summary>
    public async Task PickNewVersionAsync(VaultRowViewModel row)
    {
        if (Vault is null) return;
        var picked = await Shell.Platform.Files.PickAsync(
            $"Новая версия «{row.Node.Name}»", multiple: false);
        // An empty pick means the user cancelled, and picked[0] would throw.
        if (picked.Count == 0) return; // cancelled
        await UploadTrackedAsync("version", Vault.FolderId, row.Node.Id, picked[0],
            title: null, description: null, displayName: row.Node.Name);
    }

    /// <summary>
    /// Puts already-picked files into the given folder. A name that is already
    /// there asks new-version-or-skip, one file at a time, in order, without
    /// modal stacking.
    /// </summary>
    public async Task UploadSourcesIntoAsync(long folderId, IReadOnlyList<IUploadSource> files)
    {
        if (Vault is null || files.Count == 0) return;
        // Conflict detection reads Vault.Rows, so the target folder must be the loaded one.
        // Otherwise names would be compared against the wrong folder.
        if (Vault.FolderId != folderId)
        {
            Vault.FolderId = folderId;
            await Vault.LoadCommand.ExecuteAsync(null);
        }
        foreach (var f in files)
        {
            // Ordinal, case-sensitive match on files only, so a folder with the same name never
            // counts as a conflict. Only the first match is used.
            var existing = Vault.Rows.FirstOrDefault(r => !r.IsFolder && r.Node.Name == f.Name);
            // Each conflict is awaited until its sheet closes before the next file is looked at.
            // This keeps prompts one at a time and in pick order.
            if (existing is not null) await PromptVersionConflictAsync(folderId, existing, f);
            else await UploadTrackedAsync("file", folderId, 0, f, null, null);
        }
    }

    private Task PromptVersionConflictAsync(long folderId, VaultRowViewModel existing, IUploadSource f)
    {
        // ShowSheetAsync is returned, so the caller's loop waits for confirm or skip before moving
        // on.
        return Shell.ShowSheetAsync(new ActionSheetViewModel
        {
            Title = "Файл с таким именем уже есть",
            Message = $"«{f.Name}» уже лежит в этой папке. Сохранить то, что вы выбрали, как новую версию этого файла?",
            HasInput = true,
            InputLabel = "Название версии (необязательно)",
            ConfirmLabel = "Сохранить как новую версию",
            OnConfirm = title => UploadTrackedAsync(
                "version", folderId, existing.Node.Id, f,
                string.IsNullOrWhiteSpace(title) ? null : title.Trim(),
                null, existing.Node.Name),
            Actions = { new SheetAction(
                "Пропустить этот файл",
                () => { (f as IDisposable)?.Dispose(); return Task.CompletedTask; }) },
        });
    }

    /// <summary>
    /// Registers <paramref name="f"/> with the durable pending queue before
    /// uploading, so a process kill leaves a resendable entry; removed and
    /// disposed either way. Files with no bookmark go up untracked.
    /// </summary>
    public async Task UploadTrackedAsync(string kind, long folderId, long nodeId, IUploadSource f,
                                         string? title, string? description, string? displayName = null)
    {
        // Captured once, so a vault swap during the awaits below doesn't split the upload across
        // two vaults.
        var vault = Vault;
        if (vault is null) return;
        // A length-unknown stream is spooled to local backing first.
        if (f.Length < 0)
        {
            var original = f;
            var stream = await f.OpenReadAsync();
            try
            {
                // f now refers to the spooled copy, which the last finally below disposes; the
                // original source is disposed here once it has been read.
                f = await SpooledUploadSource.CreateAsync(
                    stream, f.Name, Path.Combine(Shell.Platform.CacheDir, "spool"));
            }
            finally { await stream.DisposeAsync(); (original as IDisposable)?.Dispose(); }
        }
        // Only sources with a bookmark can be reopened after a restart, so only those get a
        // pending entry. Without an active server the entry is keyed by "".
        var pending = f.Bookmark is null
            ? null
            : Shell.Pending.Add(Shell.Services.Config.ActiveServerId ?? "", kind,
                folderId, nodeId, f.Name, f.Bookmark, title, description);
        try
        {
            if (kind == "version")
            {
                // displayName keeps the existing file's name, so a version picked under another
                // name still lands on the same file. It falls back to the picked name.
                await vault.UploadNewVersionAsync(nodeId, displayName ?? f.Name, f, title, description);
            }
            else
            {
                // UploadSourceAsync takes no folder and uploads into the displayed one. The vault
                // is pointed at folderId first.
                if (vault.FolderId != folderId)
                {
                    // Ensure the tracked folder is displayed (may already be, if the
                    // pick happened from this same page).
                    vault.FolderId = folderId;
                    await vault.LoadCommand.ExecuteAsync(null);
                }
                await vault.UploadSourceAsync(f, title, description);
            }
        }
        finally
        {
            // The pending entry is removed even on failure or cancellation. It only outlives the
            // call when the process dies mid-upload.
            if (pending is not null) Shell.Pending.Remove(pending.Id);
            (f as IDisposable)?.Dispose();
        }
    }

    /// <summary>"Скачать текущую версию" on a row (a file).</summary>
    public Task DownloadRowAsync(VaultRowViewModel row)
    {
        if (row.Node.CurrentVersion is { } cv)
            return DownloadVersionAsync(cv.Id, row.Node.Name);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Streams a version into a cache file and offers it to the system.
    /// </summary>
    public async Task DownloadVersionAsync(long versionId, string name)
    {
        var vault = Vault;
        if (vault is null) return;
        var dir = Path.Combine(Shell.Platform.CacheDir, "downloads");
        Directory.CreateDirectory(dir);
        // GetFileName drops any directory parts of a server-supplied name.
        var cached = Path.Combine(dir, Path.GetFileName(name));
        // If the combined path does not sit directly in the downloads directory, the download is
        // skipped instead of writing elsewhere.
        if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(cached)), Path.GetFullPath(dir),
                StringComparison.Ordinal))
            return;
        await vault.DownloadVersionByIdAsync(versionId, name, cached);
        // Both checks are needed. A failed download sets Error, and an empty or aborted one may
        // leave no file to offer.
        if (vault.Error is not null || !File.Exists(cached)) return;
        Shell.OfferDownloadedFile(name, cached);
    }
}
