using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Reliquary.Core;
using Reliquary.ViewModels;

namespace Reliquary.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        BuildLayout();

        // Своей рамки у окна нет: заголовок двигает окно, двойной щелчок разворачивает. Двигать
        // начинаем с первым движением нажатой мыши: захват оконного менеджера сразу по нажатию
        // съел бы второй щелчок. Прозрачный фон — чтобы мышь ловили и пустые места заголовка.
        var titleBar = this.FindControl<Border>("TitleBar")!;
        titleBar.Background = Brushes.Transparent;
        PointerPressedEventArgs? press = null;
        titleBar.PointerPressed += (_, e) =>
        {
            var left = e.GetCurrentPoint(this).Properties.IsLeftButtonPressed;
            press = left && e.ClickCount == 1 ? e : null;
            if (left && e.ClickCount == 2) ToggleMaximized();
        };
        titleBar.PointerMoved += (_, _) => { if (press is { } p) { press = null; BeginMoveDrag(p); } };
        titleBar.PointerReleased += (_, _) => press = null;
        this.FindControl<Button>("MinBtn")!.Click += (_, _) => WindowState = WindowState.Minimized;
        this.FindControl<Button>("MaxBtn")!.Click += (_, _) => ToggleMaximized();
        this.FindControl<Button>("CloseBtn")!.Click += (_, _) => Close();
        this.FindControl<Button>("RefreshBtn")!.Click += (_, _) => Vm.ActiveRepo?.RefreshNowCommand.Execute(null);

        this.FindControl<Button>("CloneBtn")!.Click += OnClone;
        this.FindControl<Button>("EmptyCloneBtn")!.Click += OnClone;
        this.FindControl<Button>("NewBtn")!.Click += OnNew;
        this.FindControl<Button>("EmptyNewBtn")!.Click += OnNew;
        this.FindControl<Button>("AddFolderBtn")!.Click += (_, _) =>
            ShowDialogAndSelect(new AddFolderWindow(Vm.Services), w => ((AddFolderViewModel)w.DataContext!).Adopted);
        this.FindControl<Button>("ManageBtn")!.Click += OnManage;
        this.FindControl<MenuItem>("ManageMi")!.Click += OnManage;

        this.FindControl<MenuItem>("OpenSiteMi")!.Click += (_, _) =>
        {
            try
            {
                if (Vm.ActiveSiteUrl.Length > 0) Process.Start(new ProcessStartInfo(Vm.ActiveSiteUrl) { UseShellExecute = true });
            }
            catch { /* не критично */ }
        };
        this.FindControl<MenuItem>("UpdateMi")!.Click += (_, _) => Vm.CheckForUpdatesCommand.Execute(null);
        this.FindControl<MenuItem>("UpdateOnLaunchMi")!.Bind(MenuItem.IsCheckedProperty, new Binding("CheckUpdatesOnLaunch") { Mode = BindingMode.TwoWay });
        this.FindControl<MenuItem>("ThemeAutoMi")!.Click += (_, _) => SetTheme("auto");
        this.FindControl<MenuItem>("ThemeLightMi")!.Click += (_, _) => SetTheme("light");
        this.FindControl<MenuItem>("ThemeDarkMi")!.Click += (_, _) => SetTheme("dark");

        // Ветки читаются, когда открывается список; выбор строки — checkout.
        var branchList = this.FindControl<ListBox>("BranchList")!;
        var branchBtn = this.FindControl<Button>("BranchBtn")!;
        branchBtn.Flyout!.Opened += (_, _) => Vm.ActiveRepo?.LoadBranchesCommand.Execute(null);
        branchList.SelectionChanged += (_, _) =>
        {
            if (branchList.SelectedItem is not BranchRowViewModel row) return;
            branchList.SelectedItem = null;
            branchBtn.Flyout.Hide();
            if (!row.IsCurrent) Vm.ActiveRepo?.CheckoutCommand.Execute(row);
        };

        var remove = new MenuItem { Header = "Убрать из списка" };
        remove.Click += (_, _) => Vm.RemoveCloneFromListCommand.Execute(null);
        this.FindControl<ListBox>("RepoList")!.ContextMenu = new ContextMenu { Items = { remove } };

        // Раз в секунду — секундомер стадии переносов, раз в 5 секунд — тихое обновление репозитория.
        var ticks = 0;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) =>
        {
            Vm.Transfers.Tick();
            if (++ticks % 5 == 0 && Vm.ActiveRepo is { } repo) _ = repo.AutoRefreshAsync();
        };

        Opened += (_, _) =>
        {
            _ = Vm.LoadActiveReposAsync();
            _ = Vm.LoadMeAsync();
            _ = Vm.MaybeCheckUpdatesOnLaunchAsync();
            timer.Start();
        };
        Activated += (_, _) => Vm.SyncClonesWithDisk();
        Closing += (_, e) => e.Cancel = Vm.BlockCloseForTransfers();
        Closed += (_, _) => timer.Stop();
    }

    private MainWindowViewModel Vm => (MainWindowViewModel)DataContext!;

    private void ToggleMaximized() =>
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    private void SetTheme(string theme)
    {
        Vm.Services.Config.Theme = theme;
        Vm.Services.Config.Save();
        Vm.Services.ApplyTheme();
    }

    private void OnClone(object? s, RoutedEventArgs e) =>
        ShowDialogAndSelect(new CloneWindow(Vm.Services), w => ((CloneViewModel)w.DataContext!).Cloned);

    private void OnNew(object? s, RoutedEventArgs e) =>
        ShowDialogAndSelect(new NewRepoWindow(Vm.Services), w => ((NewRepoViewModel)w.DataContext!).Cloned);

    private void OnManage(object? s, RoutedEventArgs e) => ShowDialogAndSelect(new ServersWindow(Vm.Services), _ => null);

    /// <summary>
    /// После диалога список серверов и клонов перечитывается из конфига; новый клон (или прежний
    /// выбранный) выбирается снова.
    /// </summary>
    private async void ShowDialogAndSelect(Window dialog, Func<Window, CloneRef?> made)
    {
        var keep = Vm.SelectedClone?.Model.Path;
        var serverId = Vm.Services.Config.ActiveServerId;
        this.FindControl<Button>("RepoBtn")!.Flyout!.Hide();
        await dialog.ShowDialog(this);
        Vm.RebuildServers();
        Vm.RebuildClones();
        var path = made(dialog)?.Path ?? keep;
        Vm.SelectedClone = Vm.Clones.FirstOrDefault(c => c.Path == path);
        // A server made active in the dialog goes through the same switch as a pick in the toolbar,
        // which loads its repos and profile; the rebuild already holds it, so it is set again
        // through null.
        if (Vm.Services.Config.ActiveServerId != serverId && Vm.ActiveServer is { } active)
        {
            Vm.ActiveServer = null;
            Vm.ActiveServer = active;
            return;
        }
        _ = Vm.LoadActiveReposAsync();
        _ = Vm.LoadMeAsync();
    }

    /// <summary>
    /// One line of text: an accented lead, a space, then the rest of the text.
    /// </summary>
    private static Control BuildServerChoiceItem()
    {
        var line = new TextBlock();

        var lead = new Run();
        lead.Bind(Run.TextProperty, new Binding("Indicator"));
        // A dynamic resource rather than a fixed brush, so the lead recolours when the AppAccent
        // resource changes at run time.
        lead.Bind(TextElement.ForegroundProperty, new DynamicResourceExtension("AppAccent"));
        line.Inlines!.Add(lead);

        // A separate literal run keeps the lead and the text apart even though both are bound.
        line.Inlines.Add(new Run(" "));

        var text = new Run();
        text.Bind(Run.TextProperty, new Binding("Name"));
        line.Inlines.Add(text);

        return line;
    }

    /// <summary>
    /// A title with an error line under it, shown only when there is an error.
    /// </summary>
    private static Control BuildRepoItem()
    {
        var panel = new StackPanel { Spacing = 1 };

        var title = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 13 };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        panel.Children.Add(title);

        var error = new TextBlock { FontSize = 11 };
        error.Bind(TextBlock.TextProperty, new Binding("Note"));
        error.Classes.Add("danger");
        // Hides the line when Note is null or empty, so an entry without an error adds no blank
        // row.
        error.Bind(IsVisibleProperty, new Binding("Note") { Converter = StringConverters.IsNotNullOrEmpty });
        panel.Children.Add(error);

        return panel;
    }

    /// <summary>
    /// A branch row: icon, name (bold when current) and a "current" marker.
    /// </summary>
    private static Control BuildBranchItem()
    {
        // Auto,*,Auto keeps the icon and the marker at their natural width and gives the name all
        // the space left between them.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

        var icon = new PathIcon { Width = 12, Height = 12, Margin = new Avalonia.Thickness(0, 0, 7, 0) };
        Grid.SetColumn(icon, 0);
        icon.Bind(PathIcon.DataProperty, new DynamicResourceExtension("IcoBranch"));
        icon.Bind(PathIcon.ForegroundProperty, new DynamicResourceExtension("AppTextFaint"));
        row.Children.Add(icon);

        var name = new TextBlock { FontSize = 13 };
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.Bind(TextBlock.FontWeightProperty, new Binding("IsCurrent") { Converter = UiConverters.BoldIf });
        row.Children.Add(name);

        var current = new TextBlock { Text = "текущая", FontSize = 11 };
        Grid.SetColumn(current, 2);
        current.Classes.Add("muted");
        // The marker shows only when IsCurrent is true, matching the bold name.
        current.Bind(IsVisibleProperty, new Binding("IsCurrent"));
        row.Children.Add(current);

        return row;
    }
}
