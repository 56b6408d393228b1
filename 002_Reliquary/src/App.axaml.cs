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
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var svc = AppServices.Load();
            svc.Theme = new AvaloniaThemeApplier();
            svc.ApplyTheme();
            var vm = new MainWindowViewModel(svc);
            desktop.MainWindow = new MainWindow { DataContext = vm };
            _ = vm.LoadActiveReposAsync();
            _ = vm.LoadMeAsync();
            _ = vm.MaybeCheckUpdatesOnLaunchAsync();
        }
        base.OnFrameworkInitializationCompleted();
    }
}
