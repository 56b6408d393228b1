/*
 * Window that gathers clone settings through CloneViewModel, fills the destination from a folder
 * picker, and closes itself once the view model reports a clone.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Reliquary.Shared.Services;
using Reliquary.ViewModels;

namespace Reliquary.Views;

public partial class CloneWindow : Window
{
    public CloneWindow()
    {
        InitializeComponent();
        this.FindControl<Button>("CancelBtn")!.Click += (_, _) => Close();
    }

    /// <summary>
    /// Chains to the parameterless constructor first, so controls exist before handlers are
    /// attached.
    /// </summary>
    public CloneWindow(AppServices svc) : this()
    {
        var vm = new CloneViewModel(svc);
        vm.PropertyChanged += (_, e) =>
        {
            // Only a non-null Cloned closes the window; resetting it to null does not.
            if (e.PropertyName == nameof(CloneViewModel.Cloned) && vm.Cloned != null)
                Close();
        };
        DataContext = vm;

        this.FindControl<Button>("BrowseBtn")!.Click += OnBrowse;
    }

    private async void OnBrowse(object? s, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Куда клонировать",
        });
        // An empty picker result leaves the destination unchanged; only the first folder is used.
        if (folders.Count > 0 && DataContext is CloneViewModel vm)
            vm.DestinationParent = folders[0].Path.LocalPath;
    }
}
