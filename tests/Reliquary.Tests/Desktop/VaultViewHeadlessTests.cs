/*
 * Renders VaultView and MainWindow on Avalonia's headless platform and drives them with synthetic
 * pointer and keyboard input, then checks what the visual tree shows. Vault view models come from
 * VaultViewTests.VaultOf and are settled with VaultViewTests.Settle before a view is inspected.
 * After each input, Dispatcher.UIThread.RunJobs runs the queued UI work so bindings and layout
 * catch up. TwoQuickPicks checks that a second quick selection wins over a first one whose load
 * has not yet finished.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Reliquary.Core;
using Reliquary.Shared.Services;
using Reliquary.Shared.ViewModels;
using Reliquary.ViewModels;
using Reliquary.Views;

namespace Reliquary.Tests.Desktop;

[Collection(ServerFixture.Name)]
public sealed class VaultViewHeadlessTests(ServerFixture f)
{
    /// <summary>
    /// Every TextBlock text under the control, nulls included, in visual tree order.
    /// </summary>
    static IEnumerable<string?> Texts(Control c) => c.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text);

    [AvaloniaFact]
    public async Task Vault_view_lists_a_folders_rows_with_their_titles()
    {
        // A new user per test, so the vault starts empty.
        var v = await VaultViewTests.VaultOf(f, "kira", await f.NewUserAsync("kira"));
        v.NewFolderName = "Docs";
        await v.CreateFolderCommand.ExecuteAsync(null);
        var file = Path.Combine(f.NewDir(), "a.txt");
        File.WriteAllText(file, "abc");
        await v.UploadFileAsync(file);
        await VaultViewTests.Settle(v);

        var window = new Window { Content = new VaultView { DataContext = v }, Width = 1200, Height = 700 };
        // Showing the window is what applies templates and builds the visual tree that is searched
        // below.
        window.Show();
        Dispatcher.UIThread.RunJobs();
        var rows = window.GetVisualDescendants().OfType<ListBox>().Single(l => l.Name == "RowList");
        // Empty texts are dropped, and each row gives its title and then its subtitle. The folder
        // row gives "Docs/" and its kind label; the file row gives its version and size, 3 B for
        // the three bytes "abc".
        Assert.Equal(["Docs/", "папка", "a.txt", "v1 · 3 B"], Texts(rows).Where(t => !string.IsNullOrEmpty(t)));
        var tree = window.GetVisualDescendants().OfType<TreeView>().Single(t => t.Name == "OwnTreeView");
        // Contains rather than Equal, because the tree and the window hold other texts as well.
        Assert.Contains("Docs", Texts(tree));
        Assert.Contains("Хранилище", Texts(window));
        window.Close();
    }

    /// A click near the control's left edge (a window may cut off its right part) as a hand makes it: the
    /// pointer moves there, presses, releases and moves on (unless the click closed the window).
    static void Click(Control c)
    {
        var top = TopLevel.GetTopLevel(c)!;
        // The x offset is half the width but never more than 10 px, so a 100 px control is clicked
        // at 10 and a 12 px one at 6. TranslatePoint maps the point into top-level coordinates,
        // which the headless input methods expect.
        var p = c.TranslatePoint(new Point(Math.Min(c.Bounds.Width / 2, 10), c.Bounds.Height / 2), top)!.Value;
        top.MouseMove(p);
        top.MouseDown(p, MouseButton.Left);
        top.MouseUp(p, MouseButton.Left);
        // A click that closed the window leaves it hidden, and no further move is sent to it.
        if (top.IsVisible) top.MouseMove(p);
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task A_folder_name_typed_into_the_add_menu_creates_the_folder()
    {
        var v = await VaultViewTests.VaultOf(f, "lena", await f.NewUserAsync("lena"));
        var view = new VaultView { DataContext = v };
        var window = new Window { Content = view, Width = 1200, Height = 700 };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        Click(view.FindControl<Button>("AddMenuBtn")!);
        var box = view.FindControl<TextBox>("NewFolderBox")!;
        // The box is clicked first so that the typed text goes to it.
        Click(box);
        TopLevel.GetTopLevel(box)!.KeyTextInput("Отчёты");
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Отчёты", box.Text);
        // The confirming button is the only Button in the box's parent panel.
        Click(((Panel)box.Parent!).Children.OfType<Button>().Single());
        await VaultViewTests.Settle(v);
        Assert.Equal(["Отчёты"], v.Rows.Select(r => r.Node.Name));
        window.Close();
    }

    /// Two picks in a row on the UI thread, the second before anything the first started has come back.
    static async Task TwoQuickPicks(Action first, Action second, Func<Task?> load)
    {
        first();
        // Read right after the first pick, so this is the load the first pick started; the second
        // pick then starts another.
        var earlier = load();
        second();
        await (earlier ?? Task.CompletedTask);
        // ExecutionTask is read again to await the load started by the second pick.
        await (load() ?? Task.CompletedTask);
    }

    [AvaloniaFact]
    public async Task Quick_picks_show_one_files_versions_and_one_folders_breadcrumbs()
    {
        var v = await VaultViewTests.VaultOf(f, "nina", await f.NewUserAsync("nina"));
        foreach (var name in new[] { "A", "B" })
        {
            v.NewFolderName = name;
            await v.CreateFolderCommand.ExecuteAsync(null);
        }
        // y.txt comes twice; the second time its row already exists, so it becomes version 2
        // instead of a new file.
        foreach (var (name, text) in new[] { ("x.txt", "x"), ("y.txt", "y"), ("y.txt", "y2") })
        {
            var file = Path.Combine(f.NewDir(), name);
            File.WriteAllText(file, text);
            var row = v.Rows.FirstOrDefault(r => r.Node.Name == name);
            if (row is null) await v.UploadFileAsync(file);
            else await v.UploadNewVersionForRowAsync(row, file, null, null);
        }
        await VaultViewTests.Settle(v);
        VaultRowViewModel Row(string name) => v.Rows.Single(r => r.Node.Name == name);

        await TwoQuickPicks(() => v.SelectedRow = Row("x.txt"), () => v.SelectedRow = Row("y.txt"), () => v.LoadVersionsCommand.ExecutionTask);
        // Only y.txt has two versions, so v2 and v1 show that the second pick's versions are the
        // ones kept.
        Assert.Equal(["v2", "v1"], v.Versions.Select(x => x.Label));

        await TwoQuickPicks(() => v.OpenFolder(Row("A")), () => v.OpenFolder(Row("B")), () => v.LoadCommand.ExecutionTask);
        // One breadcrumb means A and B were not stacked as nested folders.
        Assert.Single(v.Breadcrumbs);
    }

    [AvaloniaFact]
    public async Task A_server_made_active_in_the_servers_window_shows_its_vault()
    {
        var dir = f.NewDir();
        // locateGit is off; nothing here needs git.
        var svc = new AppServices(AppConfig.LoadFrom(dir), new FileSecretStore(dir), locateGit: false);
        svc.StoreToken(new ServerRef { Id = "s1", Url = f.Url, Name = "первый" }, ServerFixture.Login, f.Token);
        // The same stand-in under another host name: a second server with its own token.
        var second = new ServerRef { Id = "s2", Url = f.Url.Replace("127.0.0.1", "localhost"), Name = "второй" };
        svc.StoreToken(second, "mira", await f.NewUserAsync("mira"));
        svc.Config.ActiveServerId = "s1";
        var vm = new MainWindowViewModel(svc);
        var window = new MainWindow { DataContext = vm };
        window.Show();
        // The vault button is found by its tooltip; clicking it opens the vault of the active
        // server, s1.
        Click(window.GetVisualDescendants().OfType<Button>().Single(b => (string?)ToolTip.GetTip(b) == "Хранилище"));
        Assert.Equal("s1", vm.Vault?.Server.Id);

        Click(window.FindControl<Button>("MenuBtn")!);
        Click(window.FindControl<MenuItem>("ManageMi")!);
        var dialog = window.OwnedWindows.OfType<ServersWindow>().Single();
        // The second list item is the second server, s2.
        Click(dialog.GetVisualDescendants().OfType<ListBoxItem>().ElementAt(1));
        Click(dialog.GetVisualDescendants().OfType<Button>().Single(b => (string?)b.Content == "Сделать активным"));
        Click(dialog.FindControl<Button>("CloseBtn")!);
        MainWindowStartTests.Until(() => vm.Vault?.Server.Id == "s2", "хранилище второго сервера");
        // More than one VaultView can exist; the visible one must be bound to the current Vault.
        Assert.Same(vm.Vault, window.GetVisualDescendants().OfType<VaultView>().Single(v => v.IsEffectivelyVisible).DataContext);
        window.Close();
    }
}
