using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Reliquary.Shared.Services;
using Reliquary.Shared.ViewModels;
using Reliquary.ViewModels;

namespace Reliquary.Views {
    public partial class MainWindow : Window {
        /// <summary>
        /// Builds the whole window in code. Every named control goes into one NameScope, which is
        /// attached to the window and completed only after all builders have run.
        /// </summary>
        private void BuildLayout() {
            var scope = new NameScope();

            Width = 1120;
            Height = 720;
            MinWidth = 860;
            MinHeight = 560;
            Title = "Reliquary";
            BindResource(this, TemplatedControl.BackgroundProperty, "AppBg");
            // With no system chrome and a zero title-bar height, the only title bar is the one
            // built by BuildTitleBar, which supplies its own minimise, maximise and close buttons.
            ExtendClientAreaToDecorationsHint = true;
            ExtendClientAreaChromeHints = ExtendClientAreaChromeHints.NoChrome;
            ExtendClientAreaTitleBarHeightHint = 0;

            var root = new DockPanel();
            Content = root;

            // Order matters: DockPanel stacks the Top-docked children in the order added, so the
            // banners appear between the toolbar and the transfers list. BuildBody is added last
            // and is not docked, so it fills the space left over.
            root.Children.Add(BuildTitleBar(scope));
            root.Children.Add(BuildToolbar(scope));
            root.Children.Add(BuildErrorBanner());
            root.Children.Add(BuildUpdateBanner());
            // The same builder serves two banners. The first argument is the binding path for both
            // the text and the visibility, and the second is the path of the command that hides
            // the banner.
            root.Children.Add(BuildNoticeBanner("Notice", "DismissNoticeCommand"));
            root.Children.Add(BuildNoticeBanner("UpdateStatus", "DismissUpdateCommand"));
            root.Children.Add(BuildTransfers());
            root.Children.Add(BuildBody(scope));

            // All Named calls happen inside the builders above, so every name is registered before
            // the scope is attached and completed.
            NameScope.SetNameScope(this, scope);
            scope.Complete();
        }

        /// <summary>
        /// Returns null when the key is missing or the resource is not a Geometry; the icon then
        /// draws nothing.
        /// </summary>
        private Geometry? FindIcon(string key) => this.FindResource(key) as Geometry;

        private PathIcon MakeIcon(string key, double size) {
            return new PathIcon { Data = FindIcon(key), Width = size, Height = size };
        }

        /// <summary>
        /// Binding to the resource observable, instead of reading the value once, lets the property
        /// follow later changes to the resource, such as a theme switch.
        /// </summary>
        private static void BindResource(Control control, AvaloniaProperty property, string key) {
            control.Bind(property, control.GetResourceObservable(key));
        }

        /// <summary>
        /// Sets Name and registers the control under it in the given scope. Each name must be
        /// unique within that scope.
        /// </summary>
        private static T Named<T>(NameScope scope, string name, T control) where T : StyledElement {
            control.Name = name;
            scope.Register(name, control);
            return control;
        }

        /// <summary>
        /// Takes a column spec such as "Auto,*,Auto": Auto columns size to their content and the
        /// star column takes the rest.
        /// </summary>
        private static Grid MakeGrid(string columns) {
            return new Grid { ColumnDefinitions = new ColumnDefinitions(columns) };
        }

        /// <summary>
        /// Brand goes in column 0 and window buttons in column 2. The empty star column between
        /// them pushes the buttons to the right edge.
        /// </summary>
        private Control BuildTitleBar(NameScope scope) {
            var brand = new StackPanel {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(brand, 0);
            var mark = MakeIcon("IcoMark", 15);
            BindResource(mark, TemplatedControl.ForegroundProperty, "AppAccent");
            brand.Children.Add(mark);
            var appName = new TextBlock {
                Text = "Reliquary",
                FontWeight = FontWeight.SemiBold,
                FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center
            };
            BindResource(appName, TextBlock.ForegroundProperty, "AppText");
            brand.Children.Add(appName);

            var chrome = new StackPanel { Orientation = Orientation.Horizontal };
            Grid.SetColumn(chrome, 2);
            var minBtn = Named(scope, "MinBtn", new Button { Content = MakeIcon("IcoMin", 13) });
            minBtn.Classes.Add("chrome");
            chrome.Children.Add(minBtn);
            var maxBtn = Named(scope, "MaxBtn", new Button { Content = MakeIcon("IcoMax", 12) });
            maxBtn.Classes.Add("chrome");
            chrome.Children.Add(maxBtn);
            var closeBtn = Named(scope, "CloseBtn", new Button { Content = MakeIcon("IcoClose", 13) });
            closeBtn.Classes.Add("chrome");
            closeBtn.Classes.Add("close");
            chrome.Children.Add(closeBtn);

            var grid = MakeGrid("Auto,*,Auto");
            grid.Children.Add(brand);
            grid.Children.Add(chrome);

            var bar = Named(scope, "TitleBar", new Border {
                Height = 34,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = grid
            });
            bar.Classes.Add("rail");
            DockPanel.SetDock(bar, Dock.Top);
            return bar;
        }

        private Control BuildToolbar(NameScope scope) {
            var left = new StackPanel {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(left, 0);
            // The "!" negates the bound value, so the repository, branch and sync controls are
            // hidden while the vault is shown.
            left.Bind(Visual.IsVisibleProperty, new Binding("!ShowingVault"));
            left.Children.Add(BuildRepoButton(scope));
            left.Children.Add(BuildBranchButton(scope));
            left.Children.Add(BuildSyncButton(scope));

            var refreshBtn = Named(scope, "RefreshBtn", new Button {
                VerticalAlignment = VerticalAlignment.Center,
                Height = 40,
                Width = 38,
                Content = MakeIcon("IcoRefresh", 16)
            });
            refreshBtn.Classes.Add("rail");
            // Refresh is disabled when there is no active repository.
            refreshBtn.Bind(InputElement.IsEnabledProperty, new Binding("HasActiveRepo"));
            ToolTip.SetTip(refreshBtn, "Обновить: перечитать локальные изменения и проверить сервер");
            left.Children.Add(refreshBtn);

            var status = new TextBlock {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(14, 0, 14, 0),
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(status, 1);
            status.Bind(TextBlock.TextProperty, new Binding("ActiveRepo.SyncLine"));
            status.Classes.Add("muted");
            status.Bind(Visual.IsVisibleProperty, new Binding("!ShowingVault"));

            var right = new StackPanel {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(right, 2);

            var reposBtn = new Button { Content = MakeIcon("IcoBranch", 16) };
            reposBtn.Classes.Add("rail");
            // The two view buttons bind the "on" class to opposite values of ShowingVault, so
            // exactly one of them is marked at a time.
            reposBtn.BindClass("on", new Binding("!ShowingVault"), null);
            reposBtn.Bind(Button.CommandProperty, new Binding("ShowReposCommand"));
            ToolTip.SetTip(reposBtn, "Репозитории");
            right.Children.Add(reposBtn);

            var vaultBtn = new Button { Content = MakeIcon("IcoInbox", 16) };
            vaultBtn.Classes.Add("rail");
            vaultBtn.BindClass("on", new Binding("ShowingVault"), null);
            vaultBtn.Bind(Button.CommandProperty, new Binding("ShowVaultCommand"));
            // The vault can be opened only when a server is selected; a null ActiveServer disables
            // the button.
            vaultBtn.Bind(InputElement.IsEnabledProperty, new Binding("ActiveServer") { Converter = ObjectConverters.IsNotNull });
            ToolTip.SetTip(vaultBtn, "Хранилище");
            right.Children.Add(vaultBtn);

            // Named registration makes the menu button and its items findable by name in the
            // scope. No command is bound to them in this builder.
            var menuBtn = Named(scope, "MenuBtn", new Button());
            menuBtn.Classes.Add("rail");
            ToolTip.SetTip(menuBtn, "Меню");
            var menu = new MenuFlyout();
            menu.Items.Add(Named(scope, "OpenSiteMi", new MenuItem { Header = "Открыть сайт" }));
            menu.Items.Add(Named(scope, "ManageMi", new MenuItem { Header = "Управление серверами…" }));
            menu.Items.Add(new Separator());
            menu.Items.Add(Named(scope, "UpdateMi", new MenuItem { Header = "Проверить обновление…" }));
            // CheckBox toggle type shows a check mark; IsChecked is not bound here.
            menu.Items.Add(Named(scope, "UpdateOnLaunchMi", new MenuItem {
                Header = "Проверять обновления при запуске",
                ToggleType = MenuItemToggleType.CheckBox
            }));
            menu.Items.Add(new Separator());
            menu.Items.Add(Named(scope, "ThemeAutoMi", new MenuItem { Header = "Тема: как в системе" }));
            menu.Items.Add(Named(scope, "ThemeLightMi", new MenuItem { Header = "Тема: светлая" }));
            menu.Items.Add(Named(scope, "ThemeDarkMi", new MenuItem { Header = "Тема: тёмная" }));
            menuBtn.Flyout = menu;
            menuBtn.Content = MakeIcon("IcoServers", 17);
            right.Children.Add(menuBtn);

            var grid = MakeGrid("Auto,*,Auto");
            grid.Margin = new Thickness(12, 0, 12, 0);
            grid.Children.Add(left);
            grid.Children.Add(status);
            grid.Children.Add(right);

            var toolbar = new Border {
                Height = 58,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = grid
            };
            toolbar.Classes.Add("toolbar");
            DockPanel.SetDock(toolbar, Dock.Top);
            return toolbar;
        }

        private Control BuildRepoButton(NameScope scope) {
            // MinWidth keeps the button from shrinking when the repository label is short.
            var repoBtn = Named(scope, "RepoBtn", new Button { MinWidth = 180 });
            repoBtn.Classes.Add("toolbtn");

            var panel = new StackPanel { Width = 280, Spacing = 4 };

            var serverLabel = new TextBlock { Text = "Сервер", Margin = new Thickness(6, 4, 6, 0) };
            serverLabel.Classes.Add("label");
            panel.Children.Add(serverLabel);

            // The item template is typed to ServerChoice, so it applies only to items of that
            // type.
            var serverBox = new ComboBox {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(4, 0, 4, 0),
                ItemTemplate = new FuncDataTemplate<ServerChoice>((_, _) => BuildServerChoiceItem())
            };
            serverBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Servers"));
            // TwoWay lets picking a server in the list write back to ActiveServer, not just
            // display it.
            serverBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("ActiveServer") { Mode = BindingMode.TwoWay });
            panel.Children.Add(serverBox);

            var reposLabel = new TextBlock { Text = "Локальные репозитории", Margin = new Thickness(6, 8, 6, 0) };
            reposLabel.Classes.Add("label");
            panel.Children.Add(reposLabel);

            var repoList = Named(scope, "RepoList", new ListBox {
                MaxHeight = 240,
                ItemTemplate = new FuncDataTemplate<CloneRowViewModel>((_, _) => BuildRepoItem())
            });
            repoList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Clones"));
            // TwoWay: selecting a clone in the list sets SelectedClone.
            repoList.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedClone") { Mode = BindingMode.TwoWay });
            panel.Children.Add(repoList);

            panel.Children.Add(new Separator { Margin = new Thickness(0, 4, 0, 4) });

            var cloneBtn = Named(scope, "CloneBtn", new Button { Content = "Клонировать репозиторий…" });
            cloneBtn.Classes.Add("ghostrow");
            panel.Children.Add(cloneBtn);
            var newBtn = Named(scope, "NewBtn", new Button { Content = "Создать репозиторий…" });
            newBtn.Classes.Add("ghostrow");
            panel.Children.Add(newBtn);
            var addFolderBtn = Named(scope, "AddFolderBtn", new Button { Content = "Добавить папку…" });
            addFolderBtn.Classes.Add("ghostrow");
            panel.Children.Add(addFolderBtn);
            var manageBtn = Named(scope, "ManageBtn", new Button { Content = "Управление серверами…" });
            manageBtn.Classes.Add("ghostrow");
            panel.Children.Add(manageBtn);

            // The flyout opens below the button, aligned to its left edge.
            repoBtn.Flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft, Content = panel };

            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(text, 0);
            var caption = new TextBlock { Text = "Репозиторий" };
            caption.Classes.Add("tb-caption");
            text.Children.Add(caption);
            var value = new TextBlock();
            value.Classes.Add("tb-value");
            value.Bind(TextBlock.TextProperty, new Binding("RepoLabel"));
            text.Children.Add(value);

            var chevron = MakeIcon("IcoChevron", 14);
            Grid.SetColumn(chevron, 1);
            chevron.Margin = new Thickness(8, 0, 0, 0);
            BindResource(chevron, TemplatedControl.ForegroundProperty, "AppTextMuted");
            chevron.VerticalAlignment = VerticalAlignment.Center;

            // The "*,Auto" split keeps the chevron at the right edge however wide the button
            // grows.
            var content = MakeGrid("*,Auto");
            content.Children.Add(text);
            content.Children.Add(chevron);
            repoBtn.Content = content;
            return repoBtn;
        }

        private Control BuildBranchButton(NameScope scope) {
            var branchBtn = Named(scope, "BranchBtn", new Button { MinWidth = 150 });
            branchBtn.Classes.Add("toolbtn");
            branchBtn.Bind(InputElement.IsEnabledProperty, new Binding("HasActiveRepo"));

            var panel = new StackPanel { Width = 260, Spacing = 4 };

            var branchList = Named(scope, "BranchList", new ListBox {
                MaxHeight = 280,
                ItemTemplate = new FuncDataTemplate<BranchRowViewModel>((_, _) => BuildBranchItem())
            });
            // Bound through ActiveRepo, so the list is empty when no repository is active.
            branchList.Bind(ItemsControl.ItemsSourceProperty, new Binding("ActiveRepo.Branches"));
            panel.Children.Add(branchList);

            panel.Children.Add(new Separator { Margin = new Thickness(0, 4, 0, 4) });

            var newBranch = MakeGrid("*,Auto");
            newBranch.Margin = new Thickness(4, 0, 4, 2);
            var nameBox = new TextBox { Watermark = "новая ветка от HEAD" };
            Grid.SetColumn(nameBox, 0);
            // TwoWay lets the typed name reach NewBranchName, where the Create button's command
            // can read it.
            nameBox.Bind(TextBox.TextProperty, new Binding("ActiveRepo.NewBranchName") { Mode = BindingMode.TwoWay });
            newBranch.Children.Add(nameBox);
            var createBtn = new Button { Content = "Создать", Margin = new Thickness(6, 0, 0, 0) };
            Grid.SetColumn(createBtn, 1);
            createBtn.Bind(Button.CommandProperty, new Binding("ActiveRepo.CreateBranchCommand"));
            newBranch.Children.Add(createBtn);
            panel.Children.Add(newBranch);

            branchBtn.Flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft, Content = panel };

            var branchIcon = MakeIcon("IcoBranch", 14);
            Grid.SetColumn(branchIcon, 0);
            branchIcon.Margin = new Thickness(0, 0, 8, 0);
            BindResource(branchIcon, TemplatedControl.ForegroundProperty, "AppTextMuted");
            branchIcon.VerticalAlignment = VerticalAlignment.Center;

            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(text, 1);
            var caption = new TextBlock { Text = "Ветка" };
            caption.Classes.Add("tb-caption");
            text.Children.Add(caption);
            var value = new TextBlock();
            value.Classes.Add("tb-value");
            // The fallback dash is shown when the path cannot resolve, for example when ActiveRepo
            // is null.
            value.Bind(TextBlock.TextProperty, new Binding("ActiveRepo.Branch") { FallbackValue = "—" });
            text.Children.Add(value);

            var chevron = MakeIcon("IcoChevron", 14);
            Grid.SetColumn(chevron, 2);
            chevron.Margin = new Thickness(8, 0, 0, 0);
            BindResource(chevron, TemplatedControl.ForegroundProperty, "AppTextMuted");
            chevron.VerticalAlignment = VerticalAlignment.Center;

            var content = MakeGrid("Auto,*,Auto");
            content.Children.Add(branchIcon);
            content.Children.Add(text);
            content.Children.Add(chevron);
            branchBtn.Content = content;
            return branchBtn;
        }

        private Control BuildSyncButton(NameScope scope) {
            var syncBtn = Named(scope, "SyncBtn", new Button { MinWidth = 170 });
            syncBtn.Classes.Add("toolbtn");
            syncBtn.Classes.Add("accent");
            syncBtn.Bind(InputElement.IsEnabledProperty, new Binding("HasActiveRepo"));
            syncBtn.Bind(Button.CommandProperty, new Binding("ActiveRepo.SyncCommand"));

            var syncIcon = new PathIcon {
                Width = 15,
                Height = 15,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(syncIcon, 0);
            // SyncIcon goes through UiConverters.Icon. The fallback geometry is looked up once at
            // build time, so it will not follow a later resource change.
            syncIcon.Bind(PathIcon.DataProperty, new Binding("ActiveRepo.SyncIcon") {
                Converter = UiConverters.Icon,
                FallbackValue = FindIcon("IcoSync")
            });

            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(text, 1);
            var title = new TextBlock();
            title.Classes.Add("tb-value");
            // The fallback texts apply when ActiveRepo is null; the button itself is then disabled
            // by HasActiveRepo.
            title.Bind(TextBlock.TextProperty, new Binding("ActiveRepo.SyncLabel") { FallbackValue = "Получить изменения" });
            text.Children.Add(title);
            var subtitle = new TextBlock();
            subtitle.Classes.Add("tb-caption");
            subtitle.Bind(TextBlock.TextProperty, new Binding("ActiveRepo.SyncSub") { FallbackValue = "" });
            text.Children.Add(subtitle);

            var content = MakeGrid("Auto,*");
            content.Children.Add(syncIcon);
            content.Children.Add(text);
            syncBtn.Content = content;
            return syncBtn;
        }

        private Control BuildErrorBanner() {
            var message = new TextBlock {
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(message, 0);
            message.Bind(TextBlock.TextProperty, new Binding("Error"));

            var hideBtn = new Button { Content = MakeIcon("IcoClose", 12) };
            Grid.SetColumn(hideBtn, 1);
            hideBtn.Classes.Add("rail");
            hideBtn.Bind(Button.CommandProperty, new Binding("DismissErrorCommand"));
            ToolTip.SetTip(hideBtn, "Скрыть");

            var grid = MakeGrid("*,Auto");
            grid.Children.Add(message);
            grid.Children.Add(hideBtn);

            var banner = new Border {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(12, 6, 12, 6),
                Child = grid
            };
            banner.Classes.Add("rail");
            DockPanel.SetDock(banner, Dock.Top);
            // The banner is shown only while Error is neither null nor empty; the hide command is
            // expected to clear it.
            banner.Bind(Visual.IsVisibleProperty, new Binding("Error") { Converter = StringConverters.IsNotNullOrEmpty });
            return banner;
        }

        private Control BuildUpdateBanner() {
            var message = new TextBlock {
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12.5
            };
            Grid.SetColumn(message, 0);
            // StringFormat puts the version string into the sentence in place of {0}.
            message.Bind(TextBlock.TextProperty, new Binding("UpdateAvailableVersion") { StringFormat = "Доступна новая версия {0}" });

            // The range 0 to 100 makes UpdateProgress a percentage.
            var progress = new ProgressBar {
                Width = 140,
                Height = 6,
                VerticalAlignment = VerticalAlignment.Center,
                Minimum = 0,
                Maximum = 100
            };
            Grid.SetColumn(progress, 1);
            progress.Bind(RangeBase.ValueProperty, new Binding("UpdateProgress"));
            progress.Bind(Visual.IsVisibleProperty, new Binding("UpdateBusy"));

            var installBtn = new Button { Content = "Установить и перезапустить" };
            Grid.SetColumn(installBtn, 2);
            installBtn.Classes.Add("primary");
            // While an update is busy, both buttons are disabled and only the progress bar is
            // shown.
            installBtn.Bind(InputElement.IsEnabledProperty, new Binding("!UpdateBusy"));
            installBtn.Bind(Button.CommandProperty, new Binding("InstallUpdateCommand"));

            var laterBtn = new Button { Content = "Позже" };
            Grid.SetColumn(laterBtn, 3);
            laterBtn.Bind(InputElement.IsEnabledProperty, new Binding("!UpdateBusy"));
            laterBtn.Bind(Button.CommandProperty, new Binding("DismissUpdateCommand"));

            var grid = MakeGrid("*,Auto,Auto,Auto");
            grid.ColumnSpacing = 8;
            grid.Children.Add(message);
            grid.Children.Add(progress);
            grid.Children.Add(installBtn);
            grid.Children.Add(laterBtn);

            var banner = new Border {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(12, 7, 12, 7),
                Child = grid
            };
            banner.Classes.Add("rail");
            DockPanel.SetDock(banner, Dock.Top);
            // The whole banner's visibility depends on UpdateAvailableVersion alone, so the
            // progress bar disappears with it if that value is cleared.
            banner.Bind(Visual.IsVisibleProperty, new Binding("UpdateAvailableVersion") { Converter = StringConverters.IsNotNullOrEmpty });
            return banner;
        }

        /// <summary>
        /// The text parameter is a binding path, not literal text. The banner stays hidden while
        /// the bound string is null or empty.
        /// </summary>
        private Control BuildNoticeBanner(string text, string dismiss) {
            var message = new TextBlock {
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(message, 0);
            message.Classes.Add("muted");
            message.Bind(TextBlock.TextProperty, new Binding(text));

            var hideBtn = new Button { Content = MakeIcon("IcoClose", 12) };
            Grid.SetColumn(hideBtn, 1);
            hideBtn.Classes.Add("rail");
            hideBtn.Bind(Button.CommandProperty, new Binding(dismiss));
            ToolTip.SetTip(hideBtn, "Скрыть");

            var grid = MakeGrid("*,Auto");
            grid.Children.Add(message);
            grid.Children.Add(hideBtn);

            var banner = new Border {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(12, 6, 12, 6),
                Child = grid
            };
            banner.Classes.Add("rail");
            DockPanel.SetDock(banner, Dock.Top);
            banner.Bind(Visual.IsVisibleProperty, new Binding(text) { Converter = StringConverters.IsNotNullOrEmpty });
            return banner;
        }

        private Control BuildTransfers() {
            var transfers = new ItemsControl {
                Margin = new Thickness(12, 8, 12, 0),
                ItemTemplate = new FuncDataTemplate<TransferItem>((_, _) => BuildTransferItem())
            };
            DockPanel.SetDock(transfers, Dock.Top);
            transfers.Bind(ItemsControl.ItemsSourceProperty, new Binding("Transfers.Active"));
            // The transfers list takes space only while Transfers.HasActive is true.
            transfers.Bind(Visual.IsVisibleProperty, new Binding("Transfers.HasActive"));
            return transfers;
        }

        private Control BuildBody(NameScope scope) {
            // A plain Panel puts every child in the same area, so the three views overlap. Their
            // visibility flags decide which one shows, and if several are true, the later child is
            // drawn on top.
            var body = new Panel();

            var empty = new StackPanel {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 8,
                MaxWidth = 360
            };
            empty.Bind(Visual.IsVisibleProperty, new Binding("ShowEmptyRepoState"));

            var inbox = MakeIcon("IcoInbox", 26);
            BindResource(inbox, TemplatedControl.ForegroundProperty, "AppTextFaint");
            inbox.HorizontalAlignment = HorizontalAlignment.Center;
            empty.Children.Add(inbox);

            var heading = new TextBlock { Text = "Репозиторий не выбран", HorizontalAlignment = HorizontalAlignment.Center };
            heading.Classes.Add("h1");
            empty.Children.Add(heading);

            var hint = new TextBlock {
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Text = "Выберите локальный репозиторий в списке «Репозиторий», либо клонируйте или создайте новый."
            };
            hint.Classes.Add("muted");
            empty.Children.Add(hint);

            var actions = new StackPanel {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 0)
            };
            actions.Children.Add(Named(scope, "EmptyCloneBtn", new Button { Content = "Клонировать…" }));
            var emptyNewBtn = Named(scope, "EmptyNewBtn", new Button { Content = "Создать…" });
            emptyNewBtn.Classes.Add("primary");
            actions.Children.Add(emptyNewBtn);
            empty.Children.Add(actions);

            body.Children.Add(empty);

            var pane = new ContentControl {
                ContentTemplate = new FuncDataTemplate<RepoPaneViewModel>((_, _) => BuildRepoPane())
            };
            pane.Bind(ContentControl.ContentProperty, new Binding("ActiveRepo"));
            pane.Bind(Visual.IsVisibleProperty, new Binding("ShowRepoPane"));
            // The template is typed to RepoPaneViewModel and applies when the bound ActiveRepo is
            // of that type.
            body.Children.Add(pane);

            var vault = new ContentControl {
                ContentTemplate = new FuncDataTemplate<VaultViewModel>((_, _) => BuildVaultPane())
            };
            vault.Bind(ContentControl.ContentProperty, new Binding("Vault"));
            vault.Bind(Visual.IsVisibleProperty, new Binding("ShowingVault"));
            // Added last, so the vault draws above the other views whenever it is visible.
            body.Children.Add(vault);

            return body;
        }
    }
}
