/*
 * Builds the vault screen in code: a header with the current path and action buttons, an error
 * line, a notices panel, and a body with three columns holding the folder trees, the file rows,
 * and details of the selected file and its versions. Almost all state reaches the controls through
 * bindings on the inherited DataContext, such as PathText, Rows, SelectedRow and Versions.
 * Selection and text edits flow back through two-way bindings. Several controls are named and
 * registered in one NameScope, which is attached to the view and completed at the very end. Menu
 * items and confirm buttons call the class's click handlers.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Styling;
using Reliquary.Shared.ViewModels;

namespace Reliquary.Views;

public partial class VaultView : UserControl
{
    /// <summary>
    /// Does all layout in one pass and replaces Content with a new root. Every Register call must
    /// run before the scope is attached and completed at the bottom.
    /// </summary>
    private void BuildLayout()
    {
        // Collects the named controls so they can be found by name from the view. Each name is
        // registered once, here and nowhere else.
        var scope = new NameScope();

        // Binds each TreeViewItem's IsExpanded two-way to the IsExpanded property of its node,
        // which is the item's DataContext. Expanding a node in the UI writes back to the node, and
        // changing the node expands or collapses the item.
        Styles.Add(new Style(x => x.OfType<TreeViewItem>())
        {
            Setters =
            {
                new Setter(TreeViewItem.IsExpandedProperty, new Binding("IsExpanded") { Mode = BindingMode.TwoWay })
            }
        });
        // Any TextBlock with the "current" class uses the AppAccent dynamic resource, so a theme
        // switch recolours it. The root label toggles this class through BindClass.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("current"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("AppAccent")),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold)
            }
        });

        // In this DockPanel the top-docked children stack in the order they are added. The last
        // child, the body grid, fills whatever space is left.
        var root = new DockPanel { Margin = new Thickness(16) };
        Content = root;

        // ── заголовок
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 4)
        };
        // Docked first, so the header sits above the error line and the notices.
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var title = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(title, 0);
        title.Bind(TextBlock.TextProperty, new Binding("PathText"));
        title.Classes.Add("dtitle");
        header.Children.Add(title);

        var headerButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        Grid.SetColumn(headerButtons, 1);
        header.Children.Add(headerButtons);

        // This named button gets no command or click handler here. Its name registration is what
        // lets the view find it and attach behaviour.
        var joinShareBtn = new Button { Content = "Присоединиться по ссылке…", Name = "JoinShareBtn" };
        scope.Register("JoinShareBtn", joinShareBtn);
        headerButtons.Children.Add(joinShareBtn);

        var shareFolderBtn = new Button { Content = "Поделиться этой папкой…", Name = "ShareFolderBtn" };
        scope.Register("ShareFolderBtn", shareFolderBtn);
        // Shown only while CanShareCurrentFolder is true.
        shareFolderBtn.Bind(IsVisibleProperty, new Binding("CanShareCurrentFolder"));
        headerButtons.Children.Add(shareFolderBtn);

        var upBtn = new Button { Content = "Наверх" };
        upBtn.Bind(Button.CommandProperty, new Binding("GoUpCommand"));
        // The leading "!" negates the bound AtRoot value, so Up is disabled while the view is at
        // the root.
        upBtn.Bind(IsEnabledProperty, new Binding("!AtRoot"));
        headerButtons.Children.Add(upBtn);

        var refreshBtn = new Button { Content = "Обновить" };
        refreshBtn.Bind(Button.CommandProperty, new Binding("LoadCommand"));
        headerButtons.Children.Add(refreshBtn);

        var addMenuBtn = new Button { Content = "+ Добавить", Name = "AddMenuBtn" };
        addMenuBtn.Classes.Add("primary");
        scope.Register("AddMenuBtn", addMenuBtn);
        headerButtons.Children.Add(addMenuBtn);

        // ── ошибка
        var errorText = new TextBlock
        {
            FontSize = 13,
            Margin = new Thickness(0, 0, 0, 10),
            TextWrapping = TextWrapping.Wrap
        };
        DockPanel.SetDock(errorText, Dock.Top);
        errorText.Bind(TextBlock.TextProperty, new Binding("Error"));
        errorText.Classes.Add("danger");
        // Both bindings read Error. The text shows it, and the converter hides the block when
        // Error is null or empty, so no blank gap is left.
        errorText.Bind(IsVisibleProperty, new Binding("Error") { Converter = StringConverters.IsNotNullOrEmpty });
        root.Children.Add(errorText);

        // ── уведомления
        var noticesBorder = new Border
        {
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 0, 0, 10)
        };
        DockPanel.SetDock(noticesBorder, Dock.Top);
        noticesBorder.Classes.Add("panel");
        // The whole notices panel is hidden unless HasServerUploads is true.
        noticesBorder.Bind(IsVisibleProperty, new Binding("HasServerUploads"));
        root.Children.Add(noticesBorder);

        // The template ignores both lambda arguments and builds a fresh control for each notice.
        // That control's DataContext is the string itself.
        var notices = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildNoticeItem())
        };
        notices.Bind(ItemsControl.ItemsSourceProperty, new Binding("ServerUploads"));
        noticesBorder.Child = notices;

        // ── основная сетка
        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("220,14,300,16,*") };
        root.Children.Add(body);

        // ── дерево папок
        var treeBorder = new Border();
        Grid.SetColumn(treeBorder, 0);
        treeBorder.Classes.Add("panel");
        body.Children.Add(treeBorder);

        var treeScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        treeBorder.Child = treeScroll;

        var treeStack = new StackPanel { Spacing = 2, Margin = new Thickness(4) };
        treeScroll.Content = treeStack;

        var rootBtn = new Button
        {
            Name = "RootBtn",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left
        };
        scope.Register("RootBtn", rootBtn);
        rootBtn.Classes.Add("ghostrow");
        treeStack.Children.Add(rootBtn);

        var rootContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        rootBtn.Content = rootContent;

        var rootIcon = new PathIcon { Width = 13, Height = 13 };
        // Looks up the icon for the current theme variant. If there is no Application, the ?.
        // yields null and "== true" is false, so the icon stays empty. A resource that is not a
        // Geometry also leaves Data null through "as".
        if (Application.Current?.TryGetResource("IcoInbox", Application.Current.ActualThemeVariant, out var inboxIcon) == true)
            rootIcon.Data = inboxIcon as Geometry;
        rootContent.Children.Add(rootIcon);

        var rootLabel = new TextBlock { Text = "Хранилище", FontSize = 13 };
        // Adds the "current" class while IsRootCurrent is true and removes it otherwise, which
        // accents the label when the root is the open folder.
        rootLabel.BindClass("current", new Binding("IsRootCurrent"), null!);
        rootContent.Children.Add(rootLabel);

        // The own-folder tree reads OwnTree. Each node's Children binding supplies its sub-nodes,
        // and BuildFolderNode draws each node.
        var ownTreeView = new TreeView
        {
            Name = "OwnTreeView",
            SelectionMode = SelectionMode.Single,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            ItemTemplate = new TreeDataTemplate
            {
                ItemsSource = new Binding("Children"),
                Content = TemplateOf(BuildFolderNode)
            }
        };
        scope.Register("OwnTreeView", ownTreeView);
        ownTreeView.Bind(ItemsControl.ItemsSourceProperty, new Binding("OwnTree"));
        treeStack.Children.Add(ownTreeView);

        var sharedLabel = new TextBlock
        {
            Text = "ОБЩИЕ ПАПКИ",
            FontSize = 10,
            Margin = new Thickness(6, 12, 0, 2)
        };
        sharedLabel.Classes.Add("label");
        // The count binds directly to the boolean IsVisible, so a count of zero hides the "shared
        // folders" heading.
        sharedLabel.Bind(IsVisibleProperty, new Binding("SharedRoots.Count"));
        treeStack.Children.Add(sharedLabel);

        var sharedTreeView = new TreeView
        {
            Name = "SharedTreeView",
            SelectionMode = SelectionMode.Single,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            ItemTemplate = new TreeDataTemplate
            {
                ItemsSource = new Binding("Children"),
                Content = TemplateOf(BuildSharedFolderNode)
            }
        };
        scope.Register("SharedTreeView", sharedTreeView);
        sharedTreeView.Bind(ItemsControl.ItemsSourceProperty, new Binding("SharedRoots"));
        // The same count test hides the shared tree itself when there are no shared roots.
        sharedTreeView.Bind(IsVisibleProperty, new Binding("SharedRoots.Count"));
        treeStack.Children.Add(sharedTreeView);

        // ── список файлов
        var rowsPanel = new DockPanel();
        Grid.SetColumn(rowsPanel, 2);
        body.Children.Add(rowsPanel);

        // The drop zone is the only child of rowsPanel, so it fills the middle column. It is
        // registered by name so it can be found later.
        var dropZone = new Border { Name = "DropZone" };
        scope.Register("DropZone", dropZone);
        dropZone.Classes.Add("panel");
        rowsPanel.Children.Add(dropZone);

        var rowList = new ListBox
        {
            Name = "RowList",
            Padding = new Thickness(4),
            ItemTemplate = new FuncDataTemplate<VaultRowViewModel>((_, _) => BuildRowItem())
        };
        scope.Register("RowList", rowList);
        rowList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
        // Two-way: clicking a row sets SelectedRow, and setting SelectedRow from the view model
        // selects that row in the list.
        rowList.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedRow") { Mode = BindingMode.TwoWay });
        dropZone.Child = rowList;

        // This box lives inside a context-menu header, so it is not in the visual tree until the
        // menu opens. It is registered so it can still be found by name.
        var newFolderBox = new TextBox { Name = "NewFolderBox", Watermark = "имя папки", Width = 150 };
        scope.Register("NewFolderBox", newFolderBox);

        var createFolderBtn = new Button { Content = "+ Папка" };
        createFolderBtn.Click += OnCreateFolder;

        // StaysOpenOnClick keeps the menu open while the user types a name into the header box or
        // clicks its button.
        var createFolderItem = new MenuItem
        {
            // Not focusable: a selected menu item takes the focus from the name box in its header.
            StaysOpenOnClick = true,
            Focusable = false,
            Header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Children = { newFolderBox, createFolderBtn }
            }
        };

        var uploadItem = new MenuItem { Header = "Загрузить файл…" };
        uploadItem.Click += OnUpload;

        // Right-clicking the file list offers folder creation and file upload. Both actions use
        // click handlers rather than commands.
        rowList.ContextMenu = new ContextMenu { Items = { createFolderItem, uploadItem } };

        // ── правая панель
        var detailsPanel = new DockPanel();
        Grid.SetColumn(detailsPanel, 4);
        // The whole details column is disabled while no file is selected.
        detailsPanel.Bind(IsEnabledProperty, new Binding("HasSelectedFile"));
        body.Children.Add(detailsPanel);

        var fileHeader = new StackPanel { Spacing = 8, Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(fileHeader, Dock.Top);
        detailsPanel.Children.Add(fileHeader);

        var fileTitleGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        fileHeader.Children.Add(fileTitleGrid);

        var fileTitle = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(fileTitle, 0);
        // FallbackValue is shown whenever the path cannot be resolved, for example while
        // SelectedRow is null.
        fileTitle.Bind(TextBlock.TextProperty, new Binding("SelectedRow.Node.Name") { FallbackValue = "Выберите файл слева" });
        fileTitle.Classes.Add("dtitle");
        fileTitleGrid.Children.Add(fileTitle);

        var newVersionBtn = new Button { Content = "Загрузить новую версию…", Name = "NewVersionBtn" };
        Grid.SetColumn(newVersionBtn, 1);
        newVersionBtn.Classes.Add("primary");
        scope.Register("NewVersionBtn", newVersionBtn);
        fileTitleGrid.Children.Add(newVersionBtn);

        var renameGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        fileHeader.Children.Add(renameGrid);

        var renameBox = new TextBox();
        Grid.SetColumn(renameBox, 0);
        renameBox.Bind(TextBox.TextProperty, new Binding("RenameText") { Mode = BindingMode.TwoWay });
        renameGrid.Children.Add(renameBox);

        var renameBtn = new Button { Content = "Переименовать", Margin = new Thickness(6, 0, 0, 0) };
        Grid.SetColumn(renameBtn, 1);
        renameBtn.Bind(Button.CommandProperty, new Binding("RenameSelectedCommand"));
        renameGrid.Children.Add(renameBtn);

        var deleteFileBtn = new Button { Content = "Удалить файл", Margin = new Thickness(6, 0, 0, 0) };
        Grid.SetColumn(deleteFileBtn, 2);
        deleteFileBtn.Classes.Add("danger");
        deleteFileBtn.Bind(Button.CommandProperty, new Binding("DeleteSelectedCommand"));
        renameGrid.Children.Add(deleteFileBtn);

        var versionsBorder = new Border();
        versionsBorder.Classes.Add("panel");
        detailsPanel.Children.Add(versionsBorder);

        var versionsPanel = new DockPanel();
        versionsBorder.Child = versionsPanel;

        var versionEditor = new StackPanel { Spacing = 6, Margin = new Thickness(0, 10, 0, 0) };
        // This editor is docked Bottom and added before versionList. That order lets the list, as
        // the last child, fill the space above the editor. Reversing the two adds would break the
        // layout.
        DockPanel.SetDock(versionEditor, Dock.Bottom);
        // Editing, downloading and deleting are disabled until a version is selected.
        versionEditor.Bind(IsEnabledProperty, new Binding("HasSelectedVersion"));
        versionsPanel.Children.Add(versionEditor);

        var versionMetaGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,Auto") };
        versionEditor.Children.Add(versionMetaGrid);

        var versionNameBox = new TextBox { Watermark = "название версии" };
        Grid.SetColumn(versionNameBox, 0);
        // Edits go into the selected version's TitleEdit and DescriptionEdit fields. The Save
        // button's click handler is what acts on them.
        versionNameBox.Bind(TextBox.TextProperty, new Binding("SelectedVersion.TitleEdit") { Mode = BindingMode.TwoWay });
        versionMetaGrid.Children.Add(versionNameBox);

        var versionDescriptionBox = new TextBox
        {
            Watermark = "описание",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 80,
            Margin = new Thickness(6, 0, 0, 0)
        };
        Grid.SetColumn(versionDescriptionBox, 1);
        versionDescriptionBox.Bind(TextBox.TextProperty, new Binding("SelectedVersion.DescriptionEdit") { Mode = BindingMode.TwoWay });
        versionMetaGrid.Children.Add(versionDescriptionBox);

        var saveVersionMetaBtn = new Button { Content = "Сохранить", Margin = new Thickness(6, 0, 0, 0) };
        Grid.SetColumn(saveVersionMetaBtn, 2);
        // Saving uses a click handler, not a command binding.
        saveVersionMetaBtn.Click += OnSaveVersionMeta;
        versionMetaGrid.Children.Add(saveVersionMetaBtn);

        var versionButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        versionEditor.Children.Add(versionButtons);

        var downloadBtn = new Button { Content = "Скачать версию…", Name = "DownloadBtn" };
        downloadBtn.Classes.Add("primary");
        scope.Register("DownloadBtn", downloadBtn);
        versionButtons.Children.Add(downloadBtn);

        var deleteVersionBtn = new Button { Content = "Удалить версию", Name = "DeleteVersionBtn" };
        deleteVersionBtn.Classes.Add("danger");
        scope.Register("DeleteVersionBtn", deleteVersionBtn);
        versionButtons.Children.Add(deleteVersionBtn);

        // This panel is the content of the confirmation flyout. MaxWidth 260 makes the warning
        // text wrap instead of stretching the popup.
        var confirmPanel = new StackPanel { Spacing = 8, MaxWidth = 260, Margin = new Thickness(4) };
        confirmPanel.Children.Add(new TextBlock
        {
            Text = "Это действие удалит версию файла полностью. Вы уверены?",
            TextWrapping = TextWrapping.Wrap
        });

        var versionInfo = new TextBlock { FontSize = 11 };
        // Shows the selected version's Sub text inside the confirmation, so the user can see which
        // version they are about to delete.
        versionInfo.Bind(TextBlock.TextProperty, new Binding("SelectedVersion.Sub"));
        versionInfo.Classes.Add("label");
        confirmPanel.Children.Add(versionInfo);

        var confirmDeleteBtn = new Button { Content = "Да, удалить версию", HorizontalAlignment = HorizontalAlignment.Left };
        confirmDeleteBtn.Classes.Add("danger");
        confirmDeleteBtn.Click += OnConfirmDeleteVersion;
        confirmPanel.Children.Add(confirmDeleteBtn);

        // Clicking "delete version" only opens this flyout above the button. The actual deletion
        // runs from confirmDeleteBtn's click handler.
        deleteVersionBtn.Flyout = new Flyout { Placement = PlacementMode.Top, Content = confirmPanel };

        var versionList = new ListBox
        {
            Name = "VersionList",
            Padding = new Thickness(4),
            ItemTemplate = new FuncDataTemplate<VaultVersionRowViewModel>((_, _) => BuildVersionItem())
        };
        scope.Register("VersionList", versionList);
        versionList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Versions"));
        // Two-way, like the row list: the list selection and SelectedVersion stay in step.
        versionList.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedVersion") { Mode = BindingMode.TwoWay });
        versionsPanel.Children.Add(versionList);

        // Attaches the filled scope to the view and then completes it. Every named control above
        // must already be registered at this point.
        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>
    /// Adapts a plain control builder to the Func&lt;IServiceProvider?, object?&gt; shape that
    /// TreeDataTemplate.Content takes. The service provider is ignored. Each call builds a new
    /// control with its own empty NameScope, so names used inside a node never clash with the
    /// view's scope.
    /// </summary>
    private static Func<IServiceProvider?, object?> TemplateOf(Func<Control> build) =>
        _ => new TemplateResult<Control>(build(), new NameScope());
}
