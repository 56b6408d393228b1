/*
 * A dialog window: Cancel closes it, and with services given, it binds a view model and closes
 * once that model reports a non-null Added.
 */
using Avalonia.Controls;
using Reliquary.Shared.Services;
using Reliquary.Shared.ViewModels;

namespace Reliquary.Views;

public partial class AddServerWindow : Window
{
    public AddServerWindow()
    {
        InitializeComponent();
        this.FindControl<Button>("CancelBtn")!.Click += (_, _) => Close();
    }

    /// <summary>
    /// Chaining to the parameterless constructor loads the layout and wires Cancel before the view
    /// model is attached.
    /// </summary>
    public AddServerWindow(AppServices svc) : this()
    {
        var vm = new AddServerViewModel(svc);
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(vm.Added) && vm.Added is not null) Close();
        };
        DataContext = vm;
    }
}
