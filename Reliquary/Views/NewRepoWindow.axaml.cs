/*
 * Window for creating a repository: it lets the user pick a parent folder for the view model and
 * closes once the view model's Cloned becomes non-null.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Reliquary.Shared.Services;
using Reliquary.ViewModels;

namespace Reliquary.Views;

public partial class NewRepoWindow : Window
{
    public NewRepoWindow()
    {
        InitializeComponent();
        this.FindControl<Button>("CancelBtn").Click += (_, _) => Close();
    }

    /// <summary>
    /// Chains to the parameterless constructor, so the Cancel handler is wired first.
    /// </summary>
    public NewRepoWindow(AppServices svc) : this()
    {
        var vm = new NewRepoViewModel(svc);
        vm.PropertyChanged += (_, e) =>
        {
            // Closes only when Cloned is set to a non-null value.
            if (e.PropertyName == nameof(NewRepoViewModel.Cloned) && vm.Cloned != null) Close();
        };
        DataContext = vm;
        this.FindControl<Button>("BrowseBtn").Click += OnBrowse;
    }

    private async void OnBrowse(object? s, RoutedEventArgs e)
    {
        var picks = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions());
        // Only the first chosen folder is used; with no selection, DestinationParent keeps its
        // value.
        if (picks.Count > 0 && DataContext is NewRepoViewModel vm)
            vm.DestinationParent = picks[0].Path.LocalPath;
    }
}
