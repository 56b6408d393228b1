using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Reliquary.Models;
using Reliquary.ViewModels;
using System;

namespace Reliquary.Views
{
    public partial class VaultView : UserControl
    {
        public VaultView()
        {
            AvaloniaXamlLoader.Load(this);
        }

        // Row layout: name and details on the left, ⋮ button on the right,
        // with the row's actions in its context menu.
        private Grid BuildItemRow()
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            row.PointerPressed += OnRowPointerPressed;
            row.PointerMoved += OnRowPointerMoved;

            var menu = new ContextMenu();
            row.ContextMenu = menu;

            var download = new MenuItem { Header = "Скачать текущую версию" };
            // The file-only items and their separator bind to the negated IsFolder, and the
            // folder-only items bind to IsFolder, so each row shows exactly one of the two groups.
            download.Bind(Visual.IsVisibleProperty, new Binding("!IsFolder"));
            download.Click += OnRowDownload;
            menu.Items.Add(download);

            var allVersions = new MenuItem { Header = "Все версии…" };
            allVersions.Bind(Visual.IsVisibleProperty, new Binding("!IsFolder"));
            allVersions.Click += OnRowAllVersions;
            menu.Items.Add(allVersions);

            var uploadVersion = new MenuItem { Header = "Загрузить новую версию…" };
            uploadVersion.Bind(Visual.IsVisibleProperty, new Binding("!IsFolder"));
            uploadVersion.Click += OnRowUploadVersion;
            menu.Items.Add(uploadVersion);

            var fileSeparator = new Separator();
            fileSeparator.Bind(Visual.IsVisibleProperty, new Binding("!IsFolder"));
            menu.Items.Add(fileSeparator);

            var shareFolder = new MenuItem { Header = "Поделиться этой папкой…" };
            shareFolder.Bind(Visual.IsVisibleProperty, new Binding("IsFolder"));
            shareFolder.Click += OnRowShare;
            menu.Items.Add(shareFolder);

            var folderSeparator = new Separator();
            folderSeparator.Bind(Visual.IsVisibleProperty, new Binding("IsFolder"));
            menu.Items.Add(folderSeparator);

            // Rename: name box + confirm button
            var renamePanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            var renameBox = new TextBox { Width = 130 };
            // The rename box is two-way bound to RenameEdit.Name, so the text that EnterRenameEdit
            // sets shows up here.
            renameBox.Bind(TextBox.TextProperty, new Binding("RenameEdit.Name"));
            renamePanel.Children.Add(renameBox);
            var renameButton = new Button { Content = "Переименовать" };
            renameButton.Click += OnRowRename;
            renamePanel.Children.Add(renameButton);
            menu.Items.Add(new MenuItem { Header = renamePanel });

            // Move: target folder id + confirm button
            var movePanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            // This box has no binding, and OnRowMove reads nothing from it, so the typed ID
            // reaches ApplyMoveToCommand only through whatever the view model reads.
            movePanel.Children.Add(new TextBox { Watermark = "ID папки назначения", Width = 130 });
            var moveButton = new Button { Content = "Переместить" };
            moveButton.Click += OnRowMove;
            movePanel.Children.Add(moveButton);
            menu.Items.Add(new MenuItem { Header = movePanel });

            menu.Items.Add(new Separator());

            // Delete: type the name to confirm
            var deletePanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            // The confirmation text is not bound either, and OnRowDelete passes only the item to
            // EnterDeleteCommand.
            deletePanel.Children.Add(new TextBox { Watermark = "имя для подтверждения", Width = 130 });
            var deleteButton = new Button();
            // The label comes from the item's DeleteLabel, so it can change with the item's state.
            deleteButton.Bind(ContentControl.ContentProperty, new Binding("DeleteLabel"));
            deleteButton.Classes.Add("danger");
            deleteButton.Click += OnRowDelete;
            deletePanel.Children.Add(deleteButton);
            menu.Items.Add(new MenuItem { Header = deletePanel });

            var texts = new StackPanel { Spacing = 1 };
            Grid.SetColumn(texts, 0);
            var nameText = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 13 };
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            texts.Children.Add(nameText);
            var detailsText = new TextBlock { FontSize = 11 };
            detailsText.Bind(TextBlock.TextProperty, new Binding("Details"));
            detailsText.Classes.Add("label");
            texts.Children.Add(detailsText);
            row.Children.Add(texts);

            var menuButton = new Button
            {
                Padding = new Thickness(6, 4, 6, 4),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(menuButton, 1);
            menuButton.Classes.Add("ghostrow");
            menuButton.Click += OnRowMenuButton;
            ToolTip.SetTip(menuButton, "Действия");
            var icon = new PathIcon
            {
                Data = this.FindResource("IcoMore") as Geometry,
                Width = 16,
                Height = 16,
            };
            // The icon brush follows the resource through an observable, so it updates when the
            // theme changes.
            icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("AppTextMuted"));
            menuButton.Content = icon;
            row.Children.Add(menuButton);

            return row;
        }

        private void OnRowPointerMoved(object? sender, PointerEventArgs e)
        {
            if (sender is Control row && row.DataContext is VaultItem item)
            {
                if (DataContext is VaultViewModel vm)
                {
                    // The position is taken relative to the row, so the view model gets row-local
                    // coordinates.
                    vm.HandleRowPointerMove(item, e.GetPosition(row));
                }
            }
        }

        private void OnRowPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (sender is Control row && row.DataContext is VaultItem item)
            {
                var props = e.GetCurrentPoint(row).Properties;
                // Right-click opens the menu and returns before the left-button branch, so the
                // view model never sees a right press as a row press or a drag start.
                if (props.IsRightButtonPressed)
                {
                    // Open context menu on right-click
                    if (row.ContextMenu != null)
                    {
                        row.ContextMenu.Open(row);
                        // Marking the event handled stops it reaching parents, so the menu is not
                        // opened a second time by default handling.
                        e.Handled = true;
                    }
                    return;
                }
                // ClickCount is passed so the view model can tell single clicks from double
                // clicks.
                if (props.IsLeftButtonPressed && DataContext is VaultViewModel vm)
                    vm.HandleRowPointerPress(item, e.GetPosition(row), e.ClickCount);
            }
        }

        // Generic handlers for context-menu and ⋮ button actions.
        // Resolve the click target through to its row's DataContext, then run the
        // matching VM command.
        private void OnRowDelete(object? sender, RoutedEventArgs e) =>
            OnRowAction(sender, (vm, item) => vm.EnterDeleteCommand.Execute(item));
        private void OnRowRename(object? sender, RoutedEventArgs e) =>
            OnRowAction(sender, (vm, item) =>
            {
                // Folders rename through the view model command, while files are edited inline on
                // the item itself.
                if (item.IsFolder)
                {
                    vm.RenameFolderCommand.Execute(item);
                    return;
                }
                // Pre-fill the row Name editor with the item's current
                // filename (without extension) so the user just edits in
                // place instead of retyping.
                if (item.SelectedVersion is { } v)
                {
                    // For example, "report.v2.pdf" gives "report.v2", so only the last extension
                    // is dropped.
                    var current = System.IO.Path.GetFileNameWithoutExtension(v.FileName);
                    item.EnterRenameEdit(current);
                }
                else
                {
                    item.IsRenaming = true;
                }
            });
        private void OnRowShare(object? sender, RoutedEventArgs e) =>
            OnRowAction(sender, (vm, item) =>
            {
                // The share menu item is shown only for folders, but this still routes a file to
                // ShareFileCommand if it is reached.
                if (item.IsFolder) vm.ShareFolderCommand.Execute(item);
                else vm.ShareFileCommand.Execute(item);
            });
        private void OnRowMove(object? sender, RoutedEventArgs e) =>
            OnRowAction(sender, (vm, item) => vm.ApplyMoveToCommand.Execute(item));
        private void OnRowUploadVersion(object? sender, RoutedEventArgs e) =>
            OnRowAction(sender, (vm, item) => vm.UploadVersionCommand.Execute(item));
        private void OnRowDownload(object? sender, RoutedEventArgs e) =>
            OnRowAction(sender, (vm, item) => vm.DownloadSelectedVersionCommand.Execute(item));
        private void OnRowAllVersions(object? sender, RoutedEventArgs e) =>
            OnRowAction(sender, (vm, item) => vm.SelectedVersionsItem = item);

        // Menu item clicks go through MenuItem.Click too, so the same handler
        // shape works regardless of whether the action button is in the row or in
        // the ContextMenu.
        private void OnRowAction(object? sender, Action<VaultViewModel, VaultItem> run)
        {
            if (sender is not Control c) return;
            if (c.DataContext is not VaultItem item) return;
            // Returning here means no command runs for a GhostLabelItem, whichever button or menu
            // item was clicked.
            if (item is GhostLabelItem) return;   // ghost rows are pure drag affordances
            // A MenuItem inside a ContextMenu may carry a DataContext other than the row it was
            // opened for, so the menu's PlacementTarget wins whenever it resolves to a different
            // VaultItem. The ⋮ button sets PlacementTarget to itself, and the button shares the
            // row's DataContext.
            if (c is MenuItem mi && mi.Parent is ContextMenu cm
                && cm.PlacementTarget?.DataContext is VaultItem targetItem && targetItem != item)
            {
                item = targetItem;
            }
            if (DataContext is VaultViewModel vm)
                run(vm, item);
        }

        // ⋮ button: open the row's context menu just below the button.
        private void OnRowMenuButton(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button b) return;
            // The button has no menu of its own, so this falls back to the parent row's menu. That
            // parent is the Grid built in BuildItemRow.
            if ((b.ContextMenu ?? (b.Parent as Control)?.ContextMenu) is { } cm)
            {
                // This must be set before Open, or the menu keeps the target from its last opening
                // and OnRowAction resolves the wrong item.
                cm.PlacementTarget = b;
                // A zero-size rectangle at the button's bottom edge (y = Bounds.Height) anchors
                // the menu under the button instead of at the pointer.
                cm.PlacementRect = new Avalonia.Rect(0, b.Bounds.Height, 0, 0);
                cm.Open(b);
                e.Handled = true;
            }
        }
    }
}
