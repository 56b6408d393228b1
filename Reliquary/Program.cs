/*
 * Serves as the entry point. When the first argument is credential-helper, it runs the git helper
 * and returns that exit code without starting the UI. Otherwise Velopack runs its start-up hook,
 * then the Avalonia desktop app starts.
 */
using Avalonia;
using Reliquary.Services;
using Velopack;

namespace Reliquary;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // git запускает `Reliquary credential-helper get` (см. CredentialHelper.HelperCommand).
        if (args.Length > 0 && args[0] == "credential-helper") return CredentialHelper.Run(args);

        VelopackApp.Build().Run();
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace();
}
