using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using Reliquary.Core;
using Reliquary.Shared.Services;
using Reliquary.ViewModels;
using Reliquary.Views;

namespace Reliquary.Tests.Desktop;

public class MainWindowStartTests
{
    static readonly string[] Keys =
    [
        "AppAccent", "AppAccentSoft", "AppBg", "AppBorder", "AppDanger", "AppDangerBg", "AppSurface", "AppText",
        "AppTextMuted", "AppTextFaint", "AppWarnSoft", "AppLane0", "AppLane1", "AppLane2", "AppLane3", "AppLane4", "AppLane5",
        "IcoBranch", "IcoChevron", "IcoClose", "IcoDown", "IcoFolder", "IcoInbox", "IcoMark", "IcoMax", "IcoMin", "IcoMore",
        "IcoPlus", "IcoPublish", "IcoRefresh", "IcoServers", "IcoSwap", "IcoSync", "IcoUp",
    ];

    [AvaloniaFact]
    public void Main_window_opens_with_an_empty_settings_folder_and_every_resource_resolves()
    {
        using var tmp = new TempDir();
        var svc = new AppServices(AppConfig.LoadFrom(tmp.Path), new FileSecretStore(tmp.Path));
        var window = new MainWindow { DataContext = new MainWindowViewModel(svc) };
        window.Show();

        Assert.Equal("Reliquary", window.Title);
        foreach (var theme in new[] { ThemeVariant.Light, ThemeVariant.Dark })
            foreach (var key in Keys)
                Assert.True(Application.Current!.TryGetResource(key, theme, out var v) && v is not null, $"{key} ({theme})");
        window.Close();
    }
}
