/*
 * Builds one list row as a two-column grid, with bound title and detail text on the left and an
 * actions button on the right, plus a context menu that holds every row action. Each menu entry
 * and button only wires a click to a handler method of this view, and the text boxes carry no
 * bindings of their own. Visibility bindings on the first entries choose between a file set and a
 * folder set from the row's IsFolder value. Every call builds a fresh grid and menu, while all
 * rows share the same handler methods.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Reliquary.ViewModels;
using System;

namespace Reliquary.Views
{
    public partial class VaultView : UserControl
    {
        // Row layout: name and details on the left, ⋮ button on the right,
        // with the row's actions in its context menu.
        private Grid BuildRowItem()
        {
            // The Auto column is sized to the button and the star column takes whatever width is
            // left, so the button keeps its size while the texts share the rest.
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            row.PointerPressed += OnRowPointerPressed;
            row.PointerMoved += OnRowPointerMoved;

            var menu = new ContextMenu();
            row.ContextMenu = menu;

            var download = new MenuItem { Header = "Скачать текущую версию" };
            // The "!" in the binding path negates the bound boolean, so this entry shows only for
            // non-folders; the next file entries and their separator repeat the same test.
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
            // Without "!" these entries show only when IsFolder is true, so the file set and the
            // folder set are never visible together.
            shareFolder.Bind(Visual.IsVisibleProperty, new Binding("IsFolder"));
            shareFolder.Click += OnRowShare;
            menu.Items.Add(shareFolder);

            var folderSeparator = new Separator();
            folderSeparator.Bind(Visual.IsVisibleProperty, new Binding("IsFolder"));
            menu.Items.Add(folderSeparator);

            // Rename: name box + confirm button. The items that hold a box are not focusable, or the
            // selected item would take the focus from the box.
            var renamePanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            var renameBox = new TextBox { Width = 130 };
            renamePanel.Children.Add(renameBox);
            var renameButton = new Button { Content = "Переименовать" };
            renameButton.Click += OnRowRename;
            renamePanel.Children.Add(renameButton);
            // StaysOpenOnClick keeps the menu open when the panel is clicked, so the user can
            // click into the box and type before pressing the button.
            menu.Items.Add(new MenuItem { Header = renamePanel, StaysOpenOnClick = true, Focusable = false });

            // Move: target folder id + confirm button
            var movePanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            // OnRowMove reads the typed id from this box, its sibling in the panel.
            movePanel.Children.Add(new TextBox { Watermark = "ID папки назначения", Width = 130 });
            var moveButton = new Button { Content = "Переместить" };
            moveButton.Click += OnRowMove;
            movePanel.Children.Add(moveButton);
            menu.Items.Add(new MenuItem { Header = movePanel, StaysOpenOnClick = true, Focusable = false });

            menu.Items.Add(new Separator());

            // Delete: type the name to confirm
            var deletePanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            // OnRowDelete reads the confirmation from this box, its sibling in the panel.
            deletePanel.Children.Add(new TextBox { Watermark = "имя для подтверждения", Width = 130 });
            var deleteButton = new Button();
            // Unlike the other buttons, this label is not fixed text: it comes from DeleteLabel on
            // the data context.
            deleteButton.Bind(ContentControl.ContentProperty, new Binding("DeleteLabel"));
            // Adds a style class that style selectors can match; "label" and "ghostrow" below work
            // the same way.
            deleteButton.Classes.Add("danger");
            deleteButton.Click += OnRowDelete;
            deletePanel.Children.Add(deleteButton);
            menu.Items.Add(new MenuItem { Header = deletePanel, StaysOpenOnClick = true, Focusable = false });

            var texts = new StackPanel { Spacing = 1 };
            Grid.SetColumn(texts, 0);
            var nameText = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 13 };
            nameText.Bind(TextBlock.TextProperty, new Binding("Title"));
            texts.Children.Add(nameText);
            var detailsText = new TextBlock { FontSize = 11 };
            detailsText.Bind(TextBlock.TextProperty, new Binding("Sub"));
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
            // Binding to the resource observable, rather than reading the value once, updates the
            // icon colour whenever that resource value changes.
            icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("AppTextMuted"));
            menuButton.Content = icon;
            row.Children.Add(menuButton);

            // The caller takes ownership of the new row; this method keeps no reference to it or
            // to its menu.
            return row;
        }
    }
}
