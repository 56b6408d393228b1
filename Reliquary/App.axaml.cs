/*
 * Handles desktop start-up: loads the app services, attaches the Avalonia theme applier and
 * applies the theme, then creates the main window and its view model.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Reliquary.Services;
using Reliquary.Shared.Services;
using Reliquary.ViewModels;
using Reliquary.Views;

namespace Reliquary;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Only the classic desktop lifetime gets a window; other lifetimes fall straight through
        // to the base call.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var svc = AppServices.Load();
            svc.Theme = new AvaloniaThemeApplier();
            svc.ApplyTheme();
            desktop.MainWindow = new MainWindow { DataContext = new MainWindowViewModel(svc) };
        }
        base.OnFrameworkInitializationCompleted();
    }
}
