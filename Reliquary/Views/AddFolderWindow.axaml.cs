/*
 * Dialog for adding a folder. The constructor that takes services creates an AddFolderViewModel as
 * the DataContext. The browse button puts the picked path into the view model's LocalPath and runs
 * InspectFolderCommand, and the window closes once Adopted becomes non-null.
 */
namespace Reliquary.Views;

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.ComponentModel;
using Reliquary.Shared.Services;
using Reliquary.ViewModels;

public partial class AddFolderWindow : Window
{
    public AddFolderWindow()
    {
        InitializeComponent();
        this.FindControl<Button>("CancelBtn")!.Click += (_, _) => Close();
    }

    /// <summary>
    /// Chains to the parameterless constructor first, so InitializeComponent has already run when
    /// FindControl is used here.
    /// </summary>
    public AddFolderWindow(AppServices svc) : this()
    {
        var vm = new AddFolderViewModel(svc);
        vm.PropertyChanged += (_, e) =>
        {
            // Only a non-null Adopted closes the window; setting it back to null leaves the window
            // open.
            if (e.PropertyName == nameof(AddFolderViewModel.Adopted) && vm.Adopted is not null) Close();
        };
        DataContext = vm;
        this.FindControl<Button>("BrowseBtn")!.Click += OnBrowse;
    }

    private async void OnBrowse(object? s, RoutedEventArgs e)
    {
        var result = await StorageProvider.OpenFolderPickerAsync(new Avalonia.Platform.Storage.FolderPickerOpenOptions { Title = "Какую папку добавить" });
        // An empty picker result leaves LocalPath unchanged and skips inspection.
        if (result.Count > 0 && DataContext is AddFolderViewModel vm)
        {
            vm.LocalPath = result[0].Path.LocalPath;
            await vm.InspectFolderCommand.ExecuteAsync(null);
        }
    }
}
