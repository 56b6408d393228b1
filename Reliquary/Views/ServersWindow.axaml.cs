/*
 * Lists servers through a ServersViewModel and wires the Add, Relogin and Close buttons. Add and
 * Relogin each open a modal dialog and refresh the view model once it closes.
 */
using Reliquary.Shared.Services;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Reliquary.Shared.ViewModels;

namespace Reliquary.Views;

public partial class ServersWindow : Window
{
    private readonly AppServices _svc;
    public ServersWindow() { InitializeComponent(); }
    public ServersWindow(AppServices svc) : this()
    {
        _svc = svc;
        DataContext = new ServersViewModel(svc);
        this.FindControl<Button>("AddBtn")!.Click += OnAdd;
        this.FindControl<Button>("ReloginBtn")!.Click += OnRelogin;
        this.FindControl<Button>("CloseBtn")!.Click += (_, _) => Close();
    }

    /// <summary>
    /// Relies on the service constructor having set DataContext to a ServersViewModel.
    /// </summary>
    private ServersViewModel Vm => (ServersViewModel)DataContext!;

    private async void OnAdd(object? s, RoutedEventArgs e)
    {
        await new AddServerWindow(_svc).ShowDialog(this);
        // Awaiting ShowDialog makes Refresh run only after the dialog closes.
        Vm.Refresh();
    }

    private async void OnRelogin(object? s, RoutedEventArgs e)
    {
        // Does nothing when no server is selected.
        if (Vm.Selected == null) return;
        await new LoginWindow(_svc, Vm.Selected.Model).ShowDialog(this);
        Vm.Refresh();
    }
}
