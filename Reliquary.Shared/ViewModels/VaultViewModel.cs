/*
 * Backs the vault browser for one server. It holds the current folder's rows, the breadcrumb
 * chain, the folder tree, in-progress server uploads and the selected file's versions as
 * observable collections. Navigation sets FolderId and then runs LoadCommand, which rebuilds rows,
 * uploads, breadcrumbs, ownership and tree marks, and then restores the previous selection by id.
 * Each server call opens a new client from AppServices for the held ServerRef and disposes it when
 * the call is done. Actions run through RunGuarded and reload the folder afterwards; when a folder
 * changed they also invalidate and reload the tree, and transfers go through the shared
 * TransferTracker.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Reliquary.Core;
using Reliquary.Core.Dto;
using Reliquary.Shared.Services;

namespace Reliquary.Shared.ViewModels;

public sealed partial class VaultViewModel : ViewModelBase
{
    private readonly AppServices _svc;
    private readonly ServerRef _server;

    public ObservableCollection<string> ServerUploads { get; } = new();
    public ObservableCollection<VaultBreadcrumbViewModel> Breadcrumbs { get; } = new();
    public ObservableCollection<VaultRowViewModel> Rows { get; } = new();
    public ObservableCollection<VaultVersionRowViewModel> Versions { get; } = new();

    [ObservableProperty] private long _folderId;
    [ObservableProperty] private VaultRowViewModel? _selectedRow;
    [ObservableProperty] private VaultVersionRowViewModel? _selectedVersion;
    [ObservableProperty] private string _newFolderName = "";
    [ObservableProperty] private string _renameText = "";
    [ObservableProperty] private bool _isOwnFolder = true;
    /// <summary>
    /// Set only while LoadAsync restores the selection, so that OnSelectedRowChanged skips its own
    /// versions load and LoadAsync can await a single one instead.
    /// </summary>
    private bool _restoringSelection;

    public VaultViewModel(AppServices svc, ServerRef server)
    {
        _svc = svc;
        _server = server;
        // Neither load is awaited, so both may run at once; FolderId starts at 0, so the first
        // listing is the root.
        LoadTreeCommand.ExecuteAsync(null);
        LoadCommand.ExecuteAsync(null);
    }

    public string CurrentLogin => _server.Login;
    public TransferTracker Transfers => _svc.Transfers;
    public bool HasServerUploads => ServerUploads.Count > 0;
    public AppServices Services => _svc;
    public ServerRef Server => _server;
    public ObservableCollection<VaultTreeNodeViewModel> OwnTree { get; } = new();
    public ObservableCollection<VaultTreeNodeViewModel> SharedRoots { get; } = new();
    [ObservableProperty] private bool _isRootCurrent = true;

    /// <summary>
    /// With breadcrumbs A then B this gives "Хранилище / A / B"; at the root it is the bare label.
    /// </summary>
    public string PathText => Breadcrumbs.Count == 0
        ? "Хранилище"
        : "Хранилище / " + string.Join(" / ", BreadcrumbNames());

    private IEnumerable<string> BreadcrumbNames()
    {
        foreach (var c in Breadcrumbs) yield return c.Name;
    }

    public bool AtRoot => Breadcrumbs.Count == 0;

    /// <summary>
    /// Sharing needs a real folder (id 0 is the root) that the current login owns.
    /// </summary>
    public bool CanShareCurrentFolder => FolderId != 0 && IsOwnFolder;
    public bool HasSelectedFile => SelectedRow is { IsFolder: false };
    public bool HasSelectedFolder => SelectedRow is { IsFolder: true };
    public bool HasSelectedVersion => SelectedVersion is not null;

    partial void OnFolderIdChanged(long value) => OnPropertyChanged(nameof(CanShareCurrentFolder));

    partial void OnSelectedRowChanged(VaultRowViewModel? value)
    {
        OnPropertyChanged(nameof(HasSelectedFile));
        OnPropertyChanged(nameof(HasSelectedFolder));
        // Keeps the rename box in step with the picked row, or empties it when nothing is
        // selected.
        RenameText = value?.Node.Name ?? "";
        if (!_restoringSelection) LoadVersionsCommand.ExecuteAsync(null);
    }

    partial void OnSelectedVersionChanged(VaultVersionRowViewModel? value) => OnPropertyChanged(nameof(HasSelectedVersion));

    partial void OnIsOwnFolderChanged(bool value) => OnPropertyChanged(nameof(CanShareCurrentFolder));

    private async Task<List<VaultNodeInfo>> FetchFoldersAsync(long parentId)
    {
        return await RunFetch(async () =>
        {
            using var client = _svc.ClientFor(_server);
            var tree = await client.VaultTreeAsync(parentId);
            return (tree.Folders ?? new List<VaultNodeInfo>()).ToList();
        });
    }

    /// <summary>
    /// Any exception from the fetch yields an empty list, so a folder that fails to load looks
    /// empty in the tree instead of raising.
    /// </summary>
    private static async Task<List<VaultNodeInfo>> RunFetch(Func<Task<List<VaultNodeInfo>>> f)
    {
        try { return await f(); } catch { return new List<VaultNodeInfo>(); }
    }

    public Task<List<VaultNodeInfo>> FoldersOfAsync(long parentId) => FetchFoldersAsync(parentId);

    [RelayCommand]
    public async Task LoadTreeAsync()
    {
        await RunGuarded(async () =>
        {
            // Root folders come through the exception-swallowing fetch, but the shared-with-me
            // call below is not wrapped, so a failure there propagates out to RunGuarded and
            // leaves SharedRoots as they were.
            var ownRoot = await FetchFoldersAsync(0);
            OwnTree.Clear();
            // Each node gets FetchFoldersAsync as its child loader; own nodes carry a null owner
            // login, while shared roots carry their owner's login.
            foreach (var f in ownRoot)
                OwnTree.Add(new VaultTreeNodeViewModel(f.Id, f.Name, null, FetchFoldersAsync));

            using var client = _svc.ClientFor(_server);
            var shared = await client.SharedWithMeAsync();
            SharedRoots.Clear();
            foreach (var s in shared)
                SharedRoots.Add(new VaultTreeNodeViewModel(s.Id, s.Name, s.OwnerLogin, FetchFoldersAsync));

            // Marks are reapplied because the tree nodes were just recreated without the
            // highlight.
            MarkCurrentInTree();
        });
    }

    /// <summary>
    /// Top-level nodes drop their cached children before the reload; the reload is started and not
    /// awaited.
    /// </summary>
    private void InvalidateTree()
    {
        foreach (var n in OwnTree) n.Invalidate();
        foreach (var n in SharedRoots) n.Invalidate();
        LoadTreeCommand.ExecuteAsync(null);
    }

    private void MarkCurrentInTree()
    {
        void Mark(IEnumerable<VaultTreeNodeViewModel> nodes)
        {
            foreach (var n in nodes)
            {
                // Recursion reaches only children the nodes already hold, so a folder inside a
                // subtree that was never expanded stays unmarked.
                n.IsCurrent = n.Id == FolderId;
                Mark(n.Children);
            }
        }
        IsRootCurrent = FolderId == 0;
        Mark(OwnTree);
        Mark(SharedRoots);
    }

    public void SelectTreeNode(VaultTreeNodeViewModel node)
    {
        // Placeholder nodes are not real folders and must not become FolderId.
        if (node.IsPlaceholder) return;
        FolderId = node.Id;
        LoadCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        await RunGuarded(async () =>
        {
            using var client = _svc.ClientFor(_server);
            var tree = await client.VaultTreeAsync(FolderId);
            // The selected id is read before Rows is cleared, because the rows are rebuilt as new
            // objects and can only be matched again by id.
            var savedId = SelectedRow?.Node.Id;
            Rows.Clear();
            // Folders are added before files, so the listing keeps folders on top.
            foreach (var f in tree.Folders ?? Array.Empty<VaultNodeInfo>())
                Rows.Add(new VaultRowViewModel(f, CurrentLogin));
            foreach (var f in tree.Files ?? Array.Empty<VaultNodeInfo>())
                Rows.Add(new VaultRowViewModel(f, CurrentLogin));

            ServerUploads.Clear();
            foreach (var u in tree.Uploads ?? Array.Empty<VaultUploadInfo>())
            {
                // An upload of kind "version" is labelled as a new version. A "storing" phase
                // shows a fixed message, and a negative Percent shows only the bytes received. For
                // example, Percent 50, Received 1536 and Total 3072 give "50 % (1.5 KiB из 3
                // KiB)".
                var what = u.Kind == "version" ? $"новая версия «{u.Name}»" : $"«{u.Name}»";
                var state = u.Phase == "storing"
                    ? "получено, сервер сохраняет…"
                    : u.Percent >= 0
                        ? $"{u.Percent} % ({HumanSize(u.Received)} из {HumanSize(u.Total)})"
                        : HumanSize(u.Received);
                ServerUploads.Add($"{what} — загружается: {state}" + (string.IsNullOrEmpty(u.ActorLogin) ? "" : " · " + u.ActorLogin));
            }
            // HasServerUploads is computed and does not notify by itself, so it is raised by hand
            // after the refill.
            OnPropertyChanged(nameof(HasServerUploads));

            var chain = new List<VaultBreadcrumbViewModel>();
            var cur = FolderId;
            VaultNodeInfo? folderNode = null;
            // Walks from the current folder up through ParentId until it reaches 0, inserting each
            // step at the front. Folder 7 under 3 under the root takes two calls and gives the
            // chain [3, 7]. The first node fetched is the current folder itself.
            while (cur != 0)
            {
                var info = await client.VaultNodeAsync(cur);
                folderNode ??= info;
                chain.Insert(0, new VaultBreadcrumbViewModel(info.Id, info.Name));
                cur = info.ParentId;
            }
            // Cleared only now, with no await before the refill, so an overlapping load cannot
            // add its chain to this one.
            Breadcrumbs.Clear();
            foreach (var c in chain) Breadcrumbs.Add(c);
            OnPropertyChanged(nameof(PathText));
            OnPropertyChanged(nameof(AtRoot));

            // At the root there is no node, which counts as own; inside a folder, ownership is
            // decided by comparing its owner with the current login.
            IsOwnFolder = folderNode is null || folderNode.OwnerLogin == CurrentLogin;
            MarkCurrentInTree();

            // If the previously selected node is gone, the selection becomes null and the versions
            // list is emptied.
            var row = savedId.HasValue ? Rows.FirstOrDefault(r => r.Node.Id == savedId.Value) : null;
            _restoringSelection = true;
            SelectedRow = row;
            _restoringSelection = false;

            if (row is null) { Versions.Clear(); return; }
            await LoadVersionsCommand.ExecuteAsync(null);
        });
    }

    public void OpenFolder(VaultRowViewModel row)
    {
        if (!row.IsFolder) return;
        FolderId = row.Node.Id;
        LoadCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    public void GoUp()
    {
        if (Breadcrumbs.Count == 0) return;
        // The last breadcrumb is the current folder, so its parent is the one before it; with a
        // single crumb the parent is the root. With [3, 7], FolderId becomes 3.
        FolderId = Breadcrumbs.Count < 2 ? 0 : Breadcrumbs[Breadcrumbs.Count - 2].Id;
        LoadCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    public void GoToRoot()
    {
        FolderId = 0;
        LoadCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    public async Task CreateFolderAsync()
    {
        await RunGuarded(async () =>
        {
            // A blank or whitespace-only name does nothing, and the name is trimmed before it is
            // sent.
            if (string.IsNullOrWhiteSpace(NewFolderName)) return;
            using var client = _svc.ClientFor(_server);
            await client.CreateVaultFolderAsync(FolderId, NewFolderName.Trim());
            NewFolderName = "";
            await LoadCommand.ExecuteAsync(null);
            // The folder view is reloaded first, then the tree is invalidated so the new folder
            // appears there too.
            InvalidateTree();
        });
    }

    [RelayCommand]
    public async Task LoadVersionsAsync()
    {
        await RunGuarded(async () =>
        {
            // The chosen version's id is kept, so the same version can be picked again after the
            // list is refetched.
            var selectedId = SelectedVersion?.Version.Id;
            Versions.Clear();
            SelectedVersion = null;

            // Folders have no versions, so the list stays empty.
            if (SelectedRow is null || SelectedRow.IsFolder)
                return;

            using var client = _svc.ClientFor(_server);
            var row = SelectedRow;
            var versions = await client.VaultVersionsAsync(row.Node.Id);
            // Another pick may have started its own load meanwhile: only the row still selected
            // gets its list, and it replaces whatever an overlapping load has put there.
            if (SelectedRow != row) return;
            Versions.Clear();
            foreach (var version in versions)
                Versions.Add(new VaultVersionRowViewModel(version));

            if (selectedId.HasValue)
                SelectedVersion = Versions.FirstOrDefault(v => v.Version.Id == selectedId.Value);
        });
    }

    public Task UploadFileAsync(string filePath)
        => UploadSourceAsync(new FileUploadSource(filePath));

    public Task UploadSourceAsync(IUploadSource source, string? title = null, string? description = null)
    {
        return RunGuarded(async () =>
        {
            // FolderId is copied before the transfer, so moving to another folder during the
            // upload does not change where the file goes.
            var folderId = FolderId;
            await _svc.Transfers.RunAsync("upload", source.Name,
                async (progress, ct) =>
                {
                    using var client = _svc.ClientFor(_server);
                    await client.UploadVaultFileAsync(folderId, source, progress: progress, ct: ct,
                        title: title, description: description);
                });
            await LoadCommand.ExecuteAsync(null);
        });
    }

    public Task UploadNewVersionAsync(long nodeId, string displayName, IUploadSource source,
        string? title = null, string? description = null)
    {
        return RunGuarded(async () =>
        {
            await _svc.Transfers.RunAsync("upload", displayName,
                async (progress, ct) =>
                {
                    using var client = _svc.ClientFor(_server);
                    await client.SaveVaultVersionAsync(nodeId, source,
                        title: title, description: description, progress: progress, ct: ct);
                });
            await LoadCommand.ExecuteAsync(null);
        });
    }

    public Task DownloadVersionByIdAsync(long versionId, string displayName, string destPath)
    {
        return RunGuarded(async () =>
        {
            await _svc.Transfers.RunAsync("download", displayName,
                async (progress, ct) =>
                {
                    using var client = _svc.ClientFor(_server);
                    await client.DownloadVaultVersionAsync(versionId, destPath, progress, ct: ct);
                });
        });
    }

    public Task SaveNewVersionAsync(string filePath)
    {
        return RunGuarded(async () =>
        {
            // The row is captured up front, so a change of selection during the upload cannot
            // redirect the new version to another file.
            var row = SelectedRow;
            if (row is null || row.IsFolder) return;

            await _svc.Transfers.RunAsync("upload", row.Node.Name,
                async (progress, ct) =>
                {
                    using var client = _svc.ClientFor(_server);
                    await client.SaveVaultVersionAsync(row.Node.Id, filePath, progress: progress, ct: ct);
                });
            await LoadCommand.ExecuteAsync(null);
        });
    }

    public Task DownloadVersionAsync(string destPath)
    {
        return RunGuarded(async () =>
        {
            if (SelectedVersion is null) return;
            // The version is captured before the transfer starts, so later selection changes do
            // not affect which version is downloaded.
            var version = SelectedVersion.Version;
            await _svc.Transfers.RunAsync("download", Path.GetFileName(destPath),
                async (progress, ct) =>
                {
                    using var client = _svc.ClientFor(_server);
                    await client.DownloadVaultVersionAsync(version.Id, destPath, progress, ct: ct);
                });
        });
    }

    [RelayCommand]
    public async Task RenameSelectedAsync()
    {
        await RunGuarded(async () =>
        {
            if (SelectedRow is null || string.IsNullOrWhiteSpace(RenameText)) return;
            using var client = _svc.ClientFor(_server);
            await client.RenameVaultNodeAsync(SelectedRow.Node.Id, RenameText.Trim());
            // IsFolder is read before the reload because LoadAsync replaces SelectedRow with a new
            // row object, or with null if the node is gone.
            var wasFolder = SelectedRow.IsFolder;
            await LoadCommand.ExecuteAsync(null);
            if (wasFolder) InvalidateTree();
        });
    }

    [RelayCommand]
    public async Task DeleteSelectedAsync()
    {
        await RunGuarded(async () =>
        {
            if (SelectedRow is null) return;
            using var client = _svc.ClientFor(_server);
            await client.DeleteVaultNodeAsync(SelectedRow.Node.Id);
            var wasFolder = SelectedRow.IsFolder;
            // Clearing the selection first means the reload has no id to restore and the versions
            // list empties; the node kind was already saved.
            SelectedRow = null;
            await LoadCommand.ExecuteAsync(null);
            if (wasFolder) InvalidateTree();
        });
    }

    [RelayCommand]
    public async Task DeleteSelectedVersionAsync()
    {
        await RunGuarded(async () =>
        {
            if (SelectedVersion is null) return;
            using var client = _svc.ClientFor(_server);
            await client.DeleteVaultVersionAsync(SelectedVersion.Version.Id);
            // After the refetch, the deleted version's id no longer matches anything, so
            // SelectedVersion ends up null.
            await LoadVersionsCommand.ExecuteAsync(null);
        });
    }

    public Task SaveVersionMetaAsync(VaultVersionRowViewModel version)
    {
        return RunGuarded(async () =>
        {
            using var client = _svc.ClientFor(_server);
            // Both edit fields are trimmed before sending, and the list is refetched so the saved
            // values show and the same version stays selected.
            await client.PatchVaultVersionAsync(version.Version.Id,
                version.TitleEdit.Trim(), version.DescriptionEdit.Trim());
            await LoadVersionsCommand.ExecuteAsync(null);
        });
    }

    /// <summary>
    /// Only the tree is reloaded here; the folder listing is left as it is.
    /// </summary>
    public Task RefreshAfterJoinAsync() => LoadTreeCommand.ExecuteAsync(null);

    public Task RenameRowAsync(VaultRowViewModel row, string newName)
    {
        return RunGuarded(async () =>
        {
            if (string.IsNullOrWhiteSpace(newName)) return;
            using var client = _svc.ClientFor(_server);
            await client.RenameVaultNodeAsync(row.Node.Id, newName.Trim());
            var wasFolder = row.IsFolder;
            await LoadCommand.ExecuteAsync(null);
            if (wasFolder) InvalidateTree();
        });
    }

    public Task MoveRowAsync(VaultRowViewModel row, string parentIdText)
    {
        return RunGuarded(async () =>
        {
            // The destination id is given as text; after trimming it must parse as a long,
            // otherwise an error message is set and nothing is sent.
            if (!long.TryParse(parentIdText.Trim(), out var parentId))
            {
                Error = "Некорректный ID папки назначения.";
                return;
            }
            using var client = _svc.ClientFor(_server);
            await client.MoveVaultNodeAsync(row.Node.Id, parentId);
            var wasFolder = row.IsFolder;
            await LoadCommand.ExecuteAsync(null);
            if (wasFolder) InvalidateTree();
        });
    }

    public Task DeleteRowAsync(VaultRowViewModel row, string confirmName)
    {
        return RunGuarded(async () =>
        {
            // Deletion needs the exact name, compared case-sensitively and without trimming.
            if (confirmName != row.Node.Name)
            {
                Error = "Введите точное имя для подтверждения удаления.";
                return;
            }
            using var client = _svc.ClientFor(_server);
            await client.DeleteVaultNodeAsync(row.Node.Id);
            var wasFolder = row.IsFolder;
            // The selection is cleared only when the deleted row is the selected one, so deleting
            // some other row keeps the current pick.
            if (SelectedRow == row) SelectedRow = null;
            await LoadCommand.ExecuteAsync(null);
            if (wasFolder) InvalidateTree();
        });
    }

    public Task DownloadRowVersionAsync(VaultRowViewModel row, string destPath)
    {
        return RunGuarded(async () =>
        {
            // A row without a current version, such as a folder, downloads nothing.
            if (row.Node.CurrentVersion is null) return;
            var versionId = row.Node.CurrentVersion.Id;
            await _svc.Transfers.RunAsync("download", Path.GetFileName(destPath),
                async (progress, ct) =>
                {
                    using var client = _svc.ClientFor(_server);
                    await client.DownloadVaultVersionAsync(versionId, destPath, progress, ct: ct);
                });
        });
    }

    public Task UploadNewVersionForRowAsync(VaultRowViewModel row, string filePath,
        string? title = null, string? description = null)
        => UploadNewVersionAsync(row.Node.Id, row.Node.Name, new FileUploadSource(filePath),
            title, description);

    /// <summary>Удобочитаемый размер, 1 KiB = 1024, формат "0.# KiB".</summary>
    public static string HumanSize(long n)
    {
        // Below 1024 the raw byte count is shown, and this also covers zero and negative values.
        if (n < 1024) return $"{n} B";
        double d = n;
        string[] units = { "KiB", "MiB", "GiB", "TiB" };
        int i = -1;
        // Divides by 1024 per unit, up to TiB. 1536 becomes 1.5 KiB, and anything at or above 1024
        // TiB stays in TiB, for example "1024 TiB". The result is rounded to one decimal place.
        while (d >= 1024 && i < units.Length - 1) { d /= 1024; i++; }
        return $"{d:0.#} {units[i]}";
    }
}
