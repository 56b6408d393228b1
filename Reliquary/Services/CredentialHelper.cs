using Reliquary.Core;

namespace Reliquary.Services;

// Credential helper git: `Reliquary credential-helper get` читает ввод git со stdin
// (host/username) и отдаёт PAT из хранилища.
public static class CredentialHelper
{
    public static int Run(string[] args)
    {
        // Only get is answered; store and erase exit with 0 so git treats them as done.
        if ((args.Length > 1 ? args[1] : "") != "get") return 0;            // store/erase — no-op

        var kv = new Dictionary<string, string>();
        string? line;
        while ((line = Console.In.ReadLine()) is not null)
        {
            // git ends its request with a blank line; reading stops there instead of waiting for
            // EOF.
            if (line.Length == 0) break;
            var eq = line.IndexOf('=');
            if (eq > 0) kv[line[..eq]] = line[(eq + 1)..];
        }
        if (!kv.TryGetValue("host", out var host) || host.Length == 0) return 0;

        try
        {
            var store = new FileSecretStore(AppConfig.ConfigDir());
            // The host may arrive as host:443; the second lookup tries it without the port.
            var pat = store.Get(host) ?? store.Get(host.Replace(":443", ""));
            if (pat is null) return 0;
            // A blank login is replaced with a fixed username, since git expects one.
            Console.Out.Write("username=" + (string.IsNullOrEmpty(pat.Login) ? "reliq" : pat.Login) + "\n");
            Console.Out.Write("password=" + pat.Pat + "\n");
        }
        catch { }
        return 0;
    }

    // Команда для entry в credential.<baseUrl>.helper. Переопределяется
    // через RELIQUARY_CREDENTIAL_HELPER; «!» — git запускает её как команду.
    public static string HelperCommand()
    {
        var over = Environment.GetEnvironmentVariable("RELIQUARY_CREDENTIAL_HELPER");
        if (!string.IsNullOrEmpty(over)) return "!" + over;
        var exe = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Reliquary" + (OperatingSystem.IsWindows() ? ".exe" : ""));
        // The path is quoted and uses forward slashes so spaces and backslashes survive git's
        // shell parsing.
        return "!\"" + exe.Replace('\\', '/') + "\" credential-helper";
    }
}
