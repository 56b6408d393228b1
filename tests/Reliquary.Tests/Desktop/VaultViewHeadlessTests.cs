using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Reliquary.Views;

namespace Reliquary.Tests.Desktop;

[Collection(ServerFixture.Name)]
public sealed class VaultViewHeadlessTests(ServerFixture f)
{
    static IEnumerable<string?> Texts(Control c) => c.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text);

    [AvaloniaFact]
    public async Task Vault_view_lists_a_folders_rows_with_their_titles()
    {
        var v = await VaultViewTests.VaultOf(f, "kira", await f.NewUserAsync("kira"));
        v.NewFolderName = "Docs";
        await v.CreateFolderCommand.ExecuteAsync(null);
        var file = Path.Combine(f.NewDir(), "a.txt");
        File.WriteAllText(file, "abc");
        await v.UploadFileAsync(file);
        await VaultViewTests.Settle(v);

        var window = new Window { Content = new VaultView { DataContext = v }, Width = 1200, Height = 700 };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        var rows = window.GetVisualDescendants().OfType<ListBox>().Single(l => l.Name == "RowList");
        Assert.Equal(["Docs/", "папка", "a.txt", "v1 · 3 B"], Texts(rows).Where(t => !string.IsNullOrEmpty(t)));
        var tree = window.GetVisualDescendants().OfType<TreeView>().Single(t => t.Name == "OwnTreeView");
        Assert.Contains("Docs", Texts(tree));
        Assert.Contains("Хранилище", Texts(window));
        window.Close();
    }

    [AvaloniaFact]
    public void Conflict_window_reports_the_confirmed_title_and_description()
    {
        var w = new VaultVersionConflictWindow("a.txt");
        w.Show();
        w.FindControl<TextBox>("TitleBox")!.Text = "вторая";
        w.FindControl<TextBox>("DescriptionBox")!.Text = "правка";
        w.FindControl<Button>("ConfirmBtn")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(w.Confirmed);
        Assert.Equal(("вторая", "правка"), (w.VersionTitle, w.VersionDescription));
    }
}
