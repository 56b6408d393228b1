/*
 * Avalonia window whose XAML-built controls are wired once by the base constructor, with a
 * RegisterViewModel for the given server supplying bindings.
 */
using Avalonia.Controls;
using Reliquary.Core;
using Reliquary.Shared.Services;
using Reliquary.Shared.ViewModels;

namespace Reliquary.Views;

public partial class RegisterWindow : Window
{
    public RegisterWindow()
    {
        InitializeComponent();
        this.FindControl<Button>("CancelBtn")!.Click += (_, _) => Close();
    }

    /// <summary>
    /// Chains to this() so controls and Cancel handler exist before DataContext is set.
    /// </summary>
    public RegisterWindow(AppServices svc, ServerRef server) : this()
    {
        DataContext = new RegisterViewModel(svc, server);
    }
}
