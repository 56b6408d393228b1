/*
 * Locates a working git executable by probing candidate paths in order and returning the first
 * that answers `--version` with exit code 0, or a null path plus a user-facing error message.
 * Candidates are produced lazily, so probing stops at the first success and later paths are never
 * launched.
 */
using System.Diagnostics;

namespace Reliquary.Core.Git;

public static class GitLocator
{
    public static (string? Path, string? Error) Find(string? appDir = null)
    {
        foreach (var c in Candidates(appDir))
            if (Works(c)) return (c, null);
        return (null, "Git не найден. Установите Git (git-scm.com) и перезапустите приложение.");
    }

    private static IEnumerable<string> Candidates(string? appDir)
    {
        // A bare name lets the process launcher resolve it through PATH, so a git found there wins
        // over the fixed locations below.
        yield return "git"; // PATH first
        if (OperatingSystem.IsWindows())
        {
            var pf = Environment.GetEnvironmentVariable("ProgramFiles") ?? @"C:\Program Files";
            var pf86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? @"C:\Program Files (x86)";
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            yield return Path.Combine(pf, "Git", "cmd", "git.exe");
            yield return Path.Combine(pf86, "Git", "cmd", "git.exe");
            yield return Path.Combine(local, "Programs", "Git", "cmd", "git.exe");
            // Checked after the installed locations, so a system git takes precedence over the
            // bundled copy.
            if (appDir is not null)
                // Bundled Git beside the exe.
                yield return Path.Combine(appDir, "git", "cmd", "git.exe");
        }
        else
        {
            yield return "/usr/bin/git";
            yield return "/usr/local/bin/git";
            yield return "/opt/homebrew/bin/git";
            if (appDir is not null)
                yield return Path.Combine(appDir, "git", "bin", "git");
        }
    }

    private static bool Works(string path)
    {
        try
        {
            var psi = new ProcessStartInfo(path, "--version")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var p = Process.Start(psi);
            if (p is null) return false;
            p.WaitForExit(3_000);
            // A candidate still running after the 3-second wait counts as not working, as does any
            // nonzero exit code.
            return p.HasExited && p.ExitCode == 0;
        }
        catch { return false; }
    }
}
