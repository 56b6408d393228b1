using Avalonia.Controls;
using Reliquary.ViewModels;

namespace Reliquary.Views;

public partial class RepoPaneView : UserControl
{
    public RepoPaneView()
    {
        BuildLayout();

        // Tab lazy-load: trigger commits/issues fetch on tab switch
        Tabs.SelectionChanged += OnTabChanged;
    }

    private RepoPaneViewModel? Vm => DataContext as RepoPaneViewModel;

    private async void OnTabChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Without a RepoPaneViewModel DataContext, the switch is neither recorded nor loaded; the
        // selection changes of the lists inside the tabs bubble up here too and are not a switch.
        if (Vm is not { } vm || e.Source is not TabControl tc) return;
        // Recorded before awaiting, so ActiveTab matches the selection while a load runs.
        vm.ActiveTab = tc.SelectedIndex;
        // Index 0 (changes) loads nothing here.
        if (tc.SelectedIndex == 1)   // Commits
            await vm.LoadHistoryCommand.ExecuteAsync(null);
        else if (tc.SelectedIndex == 2)  // Issues
            await vm.LoadIssuesCommand.ExecuteAsync(null);
    }
}
