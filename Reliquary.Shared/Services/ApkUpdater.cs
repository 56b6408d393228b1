using Reliquary.Core;
using Reliquary.Core.Dto;
using Reliquary.Shared.Platform;

namespace Reliquary.Shared.Services;

/// <summary>Self-update of the mobile client: the server publishes the latest build on its
/// client manifest (`kind: "mobile"`, `os: "android"`), this fetches and downloads that APK
/// and hands it to the package installer (the SHA-256 verification must not be weakened).</summary>
public sealed class ApkUpdater
{
    private readonly AppServices _svc;
    private readonly IApkInstaller _installer;
    private readonly string _updatesDir;

    public ApkUpdater(AppServices svc, IApkInstaller installer, string cacheDir)
    {
        _svc = svc;
        _installer = installer;
        _updatesDir = Path.Combine(cacheDir, "updates");
    }

    /// <summary>Installed version via the shell bridge.</summary>
    public string InstalledVersion => _installer.InstalledVersion;

    public async Task<ApkCheck> CheckAsync(ServerRef server, CancellationToken ct = default)
    {
        using ServerClient client = _svc.ClientFor(server);
        ClientsManifest manifest = await client.ClientsManifestAsync(ct);
        ClientEntry? entry = PickBest(manifest.Clients ?? []);
        if (entry == null)
            return new ApkCheck(null, null); // matches nothing — the server has no build here

        // An unparsable installed version leaves `installed` as 0.0.0 with an empty tag, so any
        // parsed remote above that counts as newer.
        _ = AppVersion.TryParse(InstalledVersion, out AppVersion installed);

        // The offered version is reported either way; the install offer only for a strict upgrade.
        bool isNewer = AppVersion.TryParse(entry.Version, out AppVersion remote) && remote.CompareTo(installed) > 0;
        if (!isNewer)
        {
            // Passing null deletes every file in the updates folder, including a finished download
            // of an older offer.
            ClearDownloads(null); // nothing newer offered — drop any stale APK
            return new ApkCheck(entry.Version, null);
        }

        return new ApkCheck(
            entry.Version,
            new ApkUpdateInfo(entry.Version, entry.File, entry.Size, entry.Sha256, entry.Notes));
    }

    /// <summary>Pick this device's build: a mobile/android APK whose name and digest are safe
    /// to persist verbatim and use as a filename; prefer the highest version, then a
    /// `universal` pack.</summary>
    internal static ClientEntry? PickBest(IEnumerable<ClientEntry> entries) => entries
        .Where(
            e => e.Kind == "mobile"
                && e.Os == "android"
                && e.File.EndsWith(".apk", StringComparison.OrdinalIgnoreCase)
                && e.File == Path.GetFileName(e.File) // no path traversal via the filename
                && e.Sha256.Length == 64
                && e.Sha256.All(Uri.IsHexDigit)
                && AppVersion.TryParse(e.Version, out _))
        .OrderByDescending(
            e =>
            {
                // The filter already parsed this version, so the discarded result is always true
                // here.
                _ = AppVersion.TryParse(e.Version, out AppVersion v);
                return v;
            })
        .ThenByDescending(e => e.Arch == "universal")
        .FirstOrDefault();

    /// <summary>Download with SHA-256 verification; the file lands in `<cache>/updates/`.</summary>
    public async Task<string> DownloadAsync(
        ServerRef server,
        ApkUpdateInfo info,
        IProgress<TransferProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Checked again because the info can come from anywhere, not only from PickBest; a name
        // with directory parts could write outside the updates folder.
        if (info.File != Path.GetFileName(info.File))
            throw new InvalidOperationException("недопустимое имя файла обновления");
        _ = Directory.CreateDirectory(_updatesDir);
        // Removes older APKs first but keeps a same-named file, leaving the client call to decide
        // about that partial or finished file.
        ClearDownloads(info.File);
        string dest = Path.Combine(_updatesDir, info.File);
        using (ServerClient client = _svc.ClientFor(server))
        {
            await client.DownloadClientFileAsync(info.File, dest, info.Size, info.Sha256, progress, ct);
        }

        // Validate before offering it for install — a bad file is removed, not left to be
        // handed to the installer: wrong package, or a downgrade.
        string? problem = Inspect(dest);
        // Deletion is best effort; the caller still gets the validation message even if the file
        // stays.
        if (problem != null)
        {
            try
            {
                File.Delete(dest);
            }
            catch
            {
            }

            throw new InvalidOperationException(problem);
        }

        return dest;
    }

    /// <summary>Validates a downloaded APK before installation: right package, and a strictly
    /// newer version when its version is readable. Null = looks installable.</summary>
    public string? Inspect(string apkPath)
    {
        ApkPackage? found = _installer.ReadPackage(apkPath);
        if (found == null)
            return "скачанный файл не распознан как установочный пакет Android";
        if (!string.Equals(found.PackageName, _installer.PackageName, StringComparison.Ordinal))
            return $"в файле пакет «{found.PackageName}», а не это приложение — установка отменена";
        // When either version is unreadable the downgrade check is skipped and the package is
        // accepted on its name alone.
        if (AppVersion.TryParse(found.VersionName, out AppVersion file)
            && AppVersion.TryParse(InstalledVersion, out AppVersion installed)
            && file.CompareTo(installed) <= 0)
        {
            return $"в файле версия {found.VersionName}, она не новее установленной ({InstalledVersion}). " +
                "Скорее всего, при выкладке на сервер указана не та версия клиента — сообщите администратору.";
        }

        return null;
    }

    /// <summary>Removes leftover downloads but keeps one offered by `keep`.</summary>
    public void ClearDownloads(string? keep = null)
    {
        try
        {
            if (!Directory.Exists(_updatesDir))
                return;
            // Every per-file or folder error is swallowed, so a locked file is simply left for the
            // next call.
            foreach (string f in Directory.EnumerateFiles(_updatesDir))
            {
                if (keep == null || !string.Equals(Path.GetFileName(f), keep, StringComparison.Ordinal))
                {
                    try
                    {
                        File.Delete(f);
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
        }
    }
}
