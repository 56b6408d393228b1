/*
 * Code-behind for the vault screen. It wires buttons, tree selections and drag-and-drop to the
 * VaultViewModel held in DataContext, and opens file pickers and dialogs whose results it passes
 * to that view model. Row handlers read their row from the sender's DataContext, and actions that
 * need text take it from a TextBox in the same Panel as the button. A drag is armed by a left
 * press, starts once the pointer moves 4 pixels, and carries the node id under a custom format.
 * The drop targets are registered once, when the control first attaches to the visual tree.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Reliquary.Shared.ViewModels;

namespace Reliquary.Views;

public partial class VaultView : UserControl
{
    private Flyout? _deleteVersionFlyout;
    /// <summary>
    /// Custom data format key set by the drag source in OnRowPointerMoved and checked by every drop
    /// handler, which is how in-app node drags are told apart from OS file drags.
    /// </summary>
    private const string VaultNodeDragFormat = "reliquary-vault-node-id";
    /// <summary>
    /// Set together with _dragCandidate on a left press and cleared when a drag starts or the
    /// button is found released; PointerMoved acts only while both are non-null.
    /// </summary>
    private Point? _dragStart;
    private VaultRowViewModel? _dragCandidate;

    public VaultView()
    {
        BuildLayout();
        // The flyout is read once here. It stays null if the button's flyout is not a Flyout, and
        // the Hide call below then does nothing.
        _deleteVersionFlyout = this.FindControl<Button>("DeleteVersionBtn").Flyout as Flyout;

        this.FindControl<Button>("NewVersionBtn").Click += OnNewVersion;
        this.FindControl<Button>("DownloadBtn").Click += OnDownload;
        var rootBtn = this.FindControl<Button>("RootBtn");
        // The Root button is also passed to WireDragDropTargets, where it becomes a drop target
        // for node drags.
        rootBtn.Click += (_, _) => Vm!.GoToRootCommand.Execute(null);
        this.FindControl<Button>("ShareFolderBtn").Click += OnShareFolder;
        this.FindControl<Button>("JoinShareBtn").Click += OnJoinShare;

        var rowList = this.FindControl<ListBox>("RowList");
        rowList.DoubleTapped += (_, _) =>
        {
            // Nothing happens when no item is selected or the selection is not a row.
            if (rowList.SelectedItem is VaultRowViewModel row) Vm!.OpenFolder(row);
        };

        // The "Добавить" button opens the listing's context menu.
        this.FindControl<Button>("AddMenuBtn").Click += (_, _) =>
            rowList.ContextMenu?.Open(rowList);

        // Selecting a node in either tree (own or shared) navigates to it.
        var ownTree = this.FindControl<TreeView>("OwnTreeView");
        ownTree.SelectionChanged += (_, _) =>
        {
            if (ownTree.SelectedItem is VaultTreeNodeViewModel node) Vm!.SelectTreeNode(node);
        };
        var sharedTree = this.FindControl<TreeView>("SharedTreeView");
        sharedTree.SelectionChanged += (_, _) =>
        {
            if (sharedTree.SelectedItem is VaultTreeNodeViewModel node) Vm!.SelectTreeNode(node);
        };

        // Drag and drop wired at the user-control level — the DropZone Border catches OS-file drags and node drags onto folder rows, the Root button accepts intra-app node drags to move into root.
        AttachedToVisualTree += (_, _) => WireDragDropTargets(rootBtn);
    }

    /// <summary>
    /// AttachedToVisualTree fires on each reattach, so without this flag every reattach would add
    /// another set of handlers and a single drop would run its move or upload more than once.
    /// </summary>
    private bool _dragDropWired;

    private void WireDragDropTargets(Button rootBtn)
    {
        if (_dragDropWired) return;
        _dragDropWired = true;

        var dropZone = this.FindControl<Border>("DropZone");
        DragDrop.SetAllowDrop(dropZone, true);
        dropZone.AddHandler(DragDrop.DragOverEvent, OnListingDragOver, RoutingStrategies.Bubble);
        dropZone.AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Bubble);

        DragDrop.SetAllowDrop(rootBtn, true);
        rootBtn.AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            // Only node drags are accepted here; OS file drags show no effect over this button.
            e.DragEffects = e.Data.Contains(VaultNodeDragFormat) ? DragDropEffects.Move : DragDropEffects.None;
        }, RoutingStrategies.Bubble);
        rootBtn.AddHandler(DragDrop.DropEvent, async (_, e) =>
        {
            // Any other drag payload, including OS files, returns here.
            if (e.Data.Get(VaultNodeDragFormat) is not long nodeId) return;
            // The node is looked up only among the rows currently listed, so an id not among them
            // does nothing.
            var row = Vm!.Rows.FirstOrDefault(r => r.Node.Id == nodeId);
            if (row is not null) await Vm.MoveRowAsync(row, "0");
        }, RoutingStrategies.Bubble);
    }

    /// <summary>
    /// Hard cast: a DataContext of another type throws, and a null one makes the Vm! uses below
    /// fail.
    /// </summary>
    private VaultViewModel? Vm => (VaultViewModel?)DataContext;

    /// <summary>
    /// Hard cast: it fails if the top level is not a Window, and the dialogs below need this owner.
    /// </summary>
    private Window? OwnerWindow() => (Window?)TopLevel.GetTopLevel(this);

    private IStorageProvider StorageProvider => TopLevel.GetTopLevel(this)!.StorageProvider;

    // Per-row drag start. Track press in PointerPressed, start DoDragDrop from PointerMoved once the pointer has moved past a small threshold.
    private void OnRowPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left press on a control bound to a row arms a drag, and the start point is taken
        // relative to that control.
        if (sender is not Control ctl || ctl.DataContext is not VaultRowViewModel row) return;
        if (!e.GetCurrentPoint(ctl).Properties.IsLeftButtonPressed) return;
        _dragStart = e.GetPosition(ctl);
        _dragCandidate = row;
    }

    private async void OnRowPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_dragStart is not { } origin || _dragCandidate is not { } row) return;
        if (sender is not Control ctl) return;
        // Released without dragging far enough: clearing here stops a later move with the button
        // down from starting a drag.
        if (!e.GetCurrentPoint(ctl).Properties.IsLeftButtonPressed) { _dragStart = null; _dragCandidate = null; return; }
        var pos = e.GetPosition(ctl);
        // Each axis must move less than 4 to stay idle. From origin (10,10), a move to (13,12) is
        // ignored, while (14,10) gives an X change of 4, which is not below 4, so the drag starts.
        if (Math.Abs(pos.X - origin.X) < 4 && Math.Abs(pos.Y - origin.Y) < 4) return;

        // Cleared before the await so pointer moves during the drag cannot start a second one.
        _dragStart = null;
        _dragCandidate = null;
        var data = new DataObject();
        data.Set(VaultNodeDragFormat, row.Node.Id);
        // The result is discarded; the move itself is done by the drop handlers.
        _ = await DragDrop.DoDragDrop(e, data, DragDropEffects.Move);
    }

    // Walk up from a drop in the file listing to the containing folder-row Grid so drops anywhere on a folder row resolve to that folder.
    private static long? DropFolderIdAt(object? source)
    {
        if (source is not Visual visual) return null;
        // includeSelf lets a drop on the Grid itself count. Only the nearest Grid is checked, so
        // file rows and space outside rows give null.
        var grid = visual.FindAncestorOfType<Grid>(includeSelf: true);
        if (grid?.DataContext is VaultRowViewModel { IsFolder: true } folder) return folder.Node.Id;
        return null;
    }

    private void OnListingDragOver(object? sender, DragEventArgs e)
    {
        // Node drags are allowed only over a folder row; dropping onto the dragged node itself is
        // rejected later, in OnDrop.
        if (e.Data.Contains(VaultNodeDragFormat))
        {
            var folderId = DropFolderIdAt(e.Source);
            e.DragEffects = folderId is not null ? DragDropEffects.Move : DragDropEffects.None;
            return;
        }
        // OS file drags show Copy anywhere in the zone.
        e.DragEffects = e.Data.Contains(DataFormats.Files) ? DragDropEffects.Copy : DragDropEffects.None;
    }

    // Overflow ⋯ button — open the row's ContextMenu so the hidden inline actions stay reachable.
    private void OnRowMenuButton(object? sender, RoutedEventArgs e)
    {
        // Works only when the button's direct parent is the row Grid that owns the ContextMenu.
        if (sender is Control ctl && ctl.Parent is Grid grid) grid.ContextMenu?.Open(grid);
    }

    // An action's input TextBox sits in the same Panel as its button — surface it.
    private static TextBox? SiblingTextBox(object? sender)
    {
        // Returns the first TextBox in the Panel, or null if there is none or the parent is not a
        // Panel; callers then send an empty string.
        if ((sender as Control)?.Parent is not Panel panel) return null;
        return panel.Children.OfType<TextBox>().FirstOrDefault();
    }

    private async void OnCreateFolder(object? sender, RoutedEventArgs e)
    {
        var box = SiblingTextBox(sender);
        // The name is handed over through the view model property before the command runs.
        Vm!.NewFolderName = box?.Text ?? "";
        await Vm.CreateFolderCommand.ExecuteAsync(null);
    }

    private async void OnUpload(object? s, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Какой файл загрузить", AllowMultiple = false });
        // A cancelled picker gives an empty list, so nothing is uploaded.
        if (files.Count > 0) await Vm!.UploadFileAsync(files[0].Path.LocalPath);
    }

    private async void OnNewVersion(object? s, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Файл для новой версии", AllowMultiple = false });
        if (files.Count > 0) await Vm!.SaveNewVersionAsync(files[0].Path.LocalPath);
    }

    private async void OnDownload(object? s, RoutedEventArgs e)
    {
        // Falls back to "file" as the suggested name when no row is selected.
        var name = Vm!.SelectedRow?.Node.Name ?? "file";
        var save = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions { Title = "Сохранить как", SuggestedFileName = name });
        // Only the target path is passed; the view model decides which version to write.
        if (save != null) await Vm.DownloadVersionAsync(save.Path.LocalPath);
    }

    private async void OnShareFolder(object? s, RoutedEventArgs e)
    {
        // The dialog gets the current folder's id and the last breadcrumb's name, or the fixed
        // fallback name when there are no breadcrumbs.
        var window = new ShareFolderWindow(Vm!.Services, Vm.Server, Vm.FolderId,
                                     Vm.Breadcrumbs.Count > 0 ? Vm.Breadcrumbs[^1].Name : "Хранилище");
        await window.ShowDialog(OwnerWindow()!);
    }

    private async void OnJoinShare(object? s, RoutedEventArgs e)
    {
        await new JoinShareWindow(Vm!.Services, Vm.Server).ShowDialog(OwnerWindow()!);
        // Refreshes after the dialog closes, whether or not anything was joined.
        await Vm.RefreshAfterJoinAsync();
    }

    // ── per-row actions on the flat listing ──

    private async void OnRowDownload(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control { DataContext: VaultRowViewModel row }) return;
        var save = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions { Title = "Сохранить как", SuggestedFileName = row.Node.Name });
        if (save != null) await Vm!.DownloadRowVersionAsync(row, save.Path.LocalPath);
    }

    private void OnRowAllVersions(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control { DataContext: VaultRowViewModel row }) return;
        // Only sets SelectedRow; the view model handles what follows.
        Vm!.SelectedRow = row;
    }

    private async void OnRowUploadVersion(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control { DataContext: VaultRowViewModel row }) return;
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Файл для новой версии", AllowMultiple = false });
        // Title and description are null here, unlike a drop conflict, where the dialog supplies
        // them.
        if (files.Count > 0) await Vm!.UploadNewVersionForRowAsync(row, files[0].Path.LocalPath, null, null);
    }

    private async void OnRowShare(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control { DataContext: VaultRowViewModel row }) return;
        // Shares the row's own node rather than the current folder as OnShareFolder does.
        var window = new ShareFolderWindow(Vm!.Services, Vm.Server, row.Node.Id, row.Node.Name);
        await window.ShowDialog(OwnerWindow()!);
    }

    private async void OnRowRename(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control { DataContext: VaultRowViewModel row }) return;
        var box = SiblingTextBox(sender);
        await Vm!.RenameRowAsync(row, box?.Text ?? "");
    }

    private async void OnRowMove(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control { DataContext: VaultRowViewModel row }) return;
        var box = SiblingTextBox(sender);
        await Vm!.MoveRowAsync(row, box?.Text ?? "");
    }

    private async void OnRowDelete(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control { DataContext: VaultRowViewModel row }) return;
        var box = SiblingTextBox(sender);
        await Vm!.DeleteRowAsync(row, box?.Text ?? "");
    }

    // The flat listing accepts intra-app node drags (move into folder) and OS file drops (upload into the current folder, or as a new version when a file of that name already exists).
    private async void OnDrop(object? s, DragEventArgs e)
    {
        // Node drags are checked first; file handling runs only when the payload is not a node id.
        if (e.Data.Get(VaultNodeDragFormat) is long nodeId)
        {
            var folderId = DropFolderIdAt(e.Source);
            if (folderId is null || folderId == nodeId) return; // no row on the drop chain, or dropping onto self
            var row = Vm!.Rows.FirstOrDefault(r => r.Node.Id == nodeId);
            // The folder id goes through the same string parameter that OnRowMove fills from its
            // text box.
            if (row is not null) await Vm.MoveRowAsync(row, folderId.Value.ToString());
            return;
        }

        var files = e.Data.GetFiles();
        if (files == null) return;
        foreach (var item in files)
        {
            var path = item.Path.LocalPath;
            // Folders and missing paths in the drop are skipped without notice.
            if (File.Exists(path))
            {
                var name = Path.GetFileName(path);
                // Matches by exact, case-sensitive name against file rows of the current listing
                // only.
                var existing = Vm!.Rows.FirstOrDefault(r => !r.IsFolder && r.Node.Name == name);
                if (existing is not null)
                {
                    var dialog = new VaultVersionConflictWindow(name);
                    // Files are handled one at a time, so each conflict dialog waits for the
                    // previous file to finish.
                    await dialog.ShowDialog(OwnerWindow()!);
                    // Cancelling skips only this file; the loop goes on with the rest.
                    if (dialog.Confirmed)
                        await Vm.UploadNewVersionForRowAsync(existing, path, dialog.VersionTitle, dialog.VersionDescription);
                }
                else
                {
                    await Vm.UploadFileAsync(path);
                }
            }
        }
    }

    // Save the selected version's title/description from the versions panel.
    private async void OnSaveVersionMeta(object? sender, RoutedEventArgs e)
    {
        // Does nothing when no version is selected.
        if (Vm!.SelectedVersion is { } v) await Vm.SaveVersionMetaAsync(v);
    }

    private async void OnConfirmDeleteVersion(object? sender, RoutedEventArgs e)
    {
        await Vm!.DeleteSelectedVersionCommand.ExecuteAsync(null);
        // The flyout closes only after the delete command has finished.
        _deleteVersionFlyout?.Hide();
    }
}
