/*
 * Headless UI tests of the main window, built from AppServices over a temp settings folder. Start
 * writes a config with one server and some clone entries, reloads it into AppServices, and returns
 * the view model and the window. Tests then show the window, drive controls through Click and
 * FindControl, pump the dispatcher with Until, and check both the view model and the config saved
 * on disk. The tests touch global Avalonia state: the application's resources and theme, and
 * Logger.Sink, which the last test swaps for a collector and restores in finally.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Logging;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Reliquary.Core;
using Reliquary.Core.Git;
using Reliquary.Services;
using Reliquary.Shared.Services;
using Reliquary.ViewModels;
using Reliquary.Views;
using Velopack;

namespace Reliquary.Tests.Desktop;

public class MainWindowStartTests
{
    /// <summary>
    /// Brush and icon resource keys that must resolve to a non-null value under both the light and
    /// the dark variant.
    /// </summary>
    static readonly string[] Keys =
    [
        "AppAccent", "AppAccentSoft", "AppBg", "AppBorder", "AppDanger", "AppDangerBg", "AppSurface", "AppText",
        "AppTextMuted", "AppTextFaint", "AppWarnSoft", "AppLane0", "AppLane1", "AppLane2", "AppLane3", "AppLane4", "AppLane5",
        "IcoBranch", "IcoChevron", "IcoClose", "IcoDown", "IcoFolder", "IcoInbox", "IcoMark", "IcoMax", "IcoMin", "IcoMore",
        "IcoPlus", "IcoPublish", "IcoRefresh", "IcoServers", "IcoSwap", "IcoSync", "IcoUp",
    ];

    [AvaloniaFact]
    public void Main_window_opens_with_an_empty_settings_folder_and_every_resource_resolves()
    {
        // An empty folder holds no config or credentials file, so defaults are loaded.
        using var tmp = new TempDir();
        var svc = new AppServices(AppConfig.LoadFrom(tmp.Path), new FileSecretStore(tmp.Path));
        var window = new MainWindow { DataContext = new MainWindowViewModel(svc) };
        window.Show();

        Assert.Equal("Reliquary", window.Title);
        foreach (var theme in new[] { ThemeVariant.Light, ThemeVariant.Dark })
            foreach (var key in Keys)
                Assert.True(Application.Current!.TryGetResource(key, theme, out var v) && v is not null, $"{key} ({theme})");
        window.Close();
    }

    /// Settings with one server and the given clones (folders under tmp).
    static (AppServices, MainWindowViewModel, MainWindow) Start(TempDir tmp, params string[] clones)
    {
        var cfg = AppConfig.LoadFrom(tmp.Path);
        cfg.Servers.Add(new ServerRef { Id = "s1", Url = "http://127.0.0.1:9", Name = "local", Login = "alice" });
        cfg.ActiveServerId = "s1";
        foreach (var c in clones)
            cfg.Clones.Add(new CloneRef { ServerId = "s1", OwnerLogin = "alice", Name = c, Path = Path.Combine(tmp.Path, c) });
        cfg.Save();
        // A theme applier is set, so the theme menu items change Application.Current's requested
        // variant.
        var svc = new AppServices(AppConfig.LoadFrom(tmp.Path), new FileSecretStore(tmp.Path)) { Theme = new AvaloniaThemeApplier() };
        var vm = new MainWindowViewModel(svc);
        return (svc, vm, new MainWindow { DataContext = vm });
    }

    /// <summary>
    /// Raises the click event directly instead of simulating pointer input; menu items need
    /// MenuItem.ClickEvent and buttons need Button.ClickEvent.
    /// </summary>
    static void Click(Control c) => c.RaiseEvent(new RoutedEventArgs(c is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));

    /// <summary>
    /// Runs queued UI jobs every 10 ms, up to 500 times (about five seconds), then asserts, so work
    /// posted back to the UI thread can finish.
    /// </summary>
    internal static void Until(Func<bool> done, string what)
    {
        for (var i = 0; i < 500 && !done(); i++) { Dispatcher.UIThread.RunJobs(); Thread.Sleep(10); }
        Assert.True(done(), what);
    }

    [AvaloniaFact]
    public async Task Vanished_clones_are_pruned_and_closing_is_refused_while_a_transfer_runs()
    {
        using var tmp = new TempDir();
        tmp.Sub("kept");
        var (svc, vm, window) = Start(tmp, "gone", "kept");
        // The clone whose folder was never created is dropped when the view model is built, and
        // only kept remains.
        Assert.Equal(["alice/kept"], vm.Clones.Select(c => c.Title));

        // The folder vanishes while the program runs: it leaves the list when the window is activated.
        Directory.Delete(Path.Combine(tmp.Path, "kept"));
        window.Show();
        // RunJobs flushes the activation work before the list is checked.
        Dispatcher.UIThread.RunJobs();
        Assert.Empty(vm.Clones);
        Assert.Equal("Удалённый с диска репозиторий убран из списка", vm.Notice);

        var transfer = new TaskCompletionSource();
        // A transfer held pending by an incomplete TaskCompletionSource keeps the app from
        // closing.
        var run = svc.Transfers.RunItemAsync("git", "alice/kept", (_, _) => transfer.Task);
        window.Close();
        // Close is refused while the transfer runs: the window stays visible and a notice explains
        // why.
        Assert.True(window.IsVisible);
        Assert.StartsWith("Нельзя закрыть приложение", vm.Notice);
        // Completing the task and awaiting the run ends the active transfer, so the second Close
        // succeeds.
        transfer.SetResult();
        await run;
        window.Close();
        Assert.False(window.IsVisible);
    }

    [AvaloniaFact]
    public void Menu_checks_for_updates_toggles_the_launch_check_sets_the_theme_and_removes_a_clone()
    {
        using var tmp = new TempDir();
        tmp.Sub("kept");
        var (svc, vm, window) = Start(tmp, "kept");
        window.Show();

        // As Program.Main starts Velopack: this copy is not an installed one.
        VelopackApp.Build().Run();
        Click(window.FindControl<MenuItem>("UpdateMi")!);
        // The update check answers asynchronously, so the test waits for a status.
        Until(() => vm.UpdateStatus is not null, "ответ проверки обновления");
        Assert.StartsWith("Обновление доступно только для установленной версии", vm.UpdateStatus);

        var menuBtn = window.FindControl<Button>("MenuBtn")!;
        menuBtn.Flyout!.ShowAt(menuBtn);
        var onLaunch = window.FindControl<MenuItem>("UpdateOnLaunchMi")!;
        Assert.True(onLaunch.IsChecked);
        // Unchecking the item saves CheckUpdatesOnLaunch as false at once, as a fresh load of the
        // config shows.
        onLaunch.IsChecked = false;
        Assert.False(AppConfig.LoadFrom(tmp.Path).CheckUpdatesOnLaunch);

        Click(window.FindControl<MenuItem>("ThemeDarkMi")!);
        Assert.Equal(ThemeVariant.Dark, Application.Current!.RequestedThemeVariant);
        Assert.Equal("dark", AppConfig.LoadFrom(tmp.Path).Theme);
        Click(window.FindControl<MenuItem>("ThemeAutoMi")!);
        // Auto sets ThemeVariant.Default.
        Assert.Equal(ThemeVariant.Default, Application.Current.RequestedThemeVariant);

        vm.SelectedClone = vm.Clones.Single();
        // The first item of the repo list's context menu removes the selected clone from both the
        // list and the saved config.
        Click((MenuItem)window.FindControl<ListBox>("RepoList")!.ContextMenu!.Items[0]!);
        Assert.Empty(vm.Clones);
        Assert.Empty(AppConfig.LoadFrom(tmp.Path).Clones);
        window.Close();
    }

    /// <summary>
    /// Log sink that collects binding messages from controls outside the repository pane.
    /// </summary>
    sealed class BindingErrors : ILogSink
    {
        public readonly List<string> Seen = new();
        /// <summary>
        /// Only binding-area messages at warning level or above reach Log.
        /// </summary>
        public bool IsEnabled(LogEventLevel level, string area) => area == LogArea.Binding && level >= LogEventLevel.Warning;
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate) => Log(level, area, source, messageTemplate, []);
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] values)
        {
            // A path through a member that is null for now is no fault; the pane's own bindings are the
            // repository pane's part, here only the window's count.
            if (!values.Contains("Value is null.") && source is Visual v && v.FindAncestorOfType<RepoPaneView>(true) is null)
                Seen.Add(source.GetType().Name + ": " + string.Join(" | ", values));
        }
    }

    [AvaloniaFact]
    public async Task Main_window_shows_the_repo_pane_of_a_selected_clone()
    {
        using var tmp = new TempDir();
        var work = tmp.Sub("work");
        var git = GitRunner.Locate();
        await git.RunAsync(work, ["-c", "init.defaultBranch=main", "init"]);
        File.WriteAllText(Path.Combine(work, "a.txt"), "a");
        await git.RunAsync(work, ["add", "."]);
        await git.RunAsync(work, ["-c", "user.name=T", "-c", "user.email=t@localhost", "commit", "-m", "first"]);

        var errors = new BindingErrors();
        // Logger.Sink is global, so the previous sink is saved and put back in finally, even if an
        // assertion fails.
        var sink = Logger.Sink;
        Logger.Sink = errors;
        try
        {
            var (_, vm, window) = Start(tmp, "work");
            window.Show();
            // With no clone selected, the empty-state button is visible.
            Assert.True(window.FindControl<Button>("EmptyNewBtn")!.IsEffectivelyVisible);
            vm.SelectedClone = vm.Clones.Single();
            // Selecting a clone loads its pane asynchronously; waiting for the branch name shows
            // its status has been read.
            Until(() => vm.ActiveRepo?.Branch == "main", "ветка main в панели");
            Dispatcher.UIThread.RunJobs();

            // Once loaded, the pane is visible, the empty state is hidden, and the header buttons
            // show the repo title and branch.
            Assert.True(window.GetVisualDescendants().OfType<RepoPaneView>().Single().IsEffectivelyVisible);
            Assert.False(window.FindControl<Button>("EmptyNewBtn")!.IsEffectivelyVisible);
            var texts = window.FindControl<Button>("RepoBtn")!.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text);
            Assert.Contains("alice/work", texts);
            texts = window.FindControl<Button>("BranchBtn")!.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text);
            Assert.Contains("main", texts);
            window.Close();
        }
        finally { Logger.Sink = sink; }
        // Checked after the sink is restored, listing every collected binding message on failure.
        Assert.True(errors.Seen.Count == 0, string.Join("\n", errors.Seen));
    }
}
