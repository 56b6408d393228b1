using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Reliquary.Tests.Desktop.HeadlessApp))]

namespace Reliquary.Tests.Desktop;

/// The program's own App on Avalonia's headless platform, for [AvaloniaFact] tests.
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
