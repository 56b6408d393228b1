/*
 * Checks the settings tab and the app update flow against the shared server. Publish writes an
 * android package and a one-entry clients manifest into the server's data folder; the update view
 * model then checks the manifest, compares versions, downloads and verifies the package. The first
 * test also reads settings.json in the shell's folder to check that theme and launch-check changes
 * are written at once. Both tests expect a failed install to leave cache/updates empty.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Reliquary.Core.Api;
using Reliquary.Core.Dto;
using Reliquary.Shared.ViewModels.Mobile;
using Xunit;

namespace Reliquary.Tests.Mobile;

[Collection(ServerFixture.Name)]
public sealed class SettingsAndUpdateTests(ServerFixture f)
{
    /// Publishes an android build on the stand-in's client manifest.
    void Publish(string version, string? sha256 = null)
    {
        // The manifest and packages are written under the server's data folder in clients, where
        // the update check is expected to find them.
        var dir = Path.Combine(f.Data, "clients");
        Directory.CreateDirectory(dir);
        // Five arbitrary bytes are enough: their hash and length go into the manifest unless a
        // hash is passed in.
        byte[] apk = [80, 75, 3, 4, 1];
        var file = "reliquary-" + version + ".apk";
        File.WriteAllBytes(Path.Combine(dir, file), apk);
        // A hash passed in replaces the file's own uppercase hex SHA-256, which is how the second
        // test gets a mismatch.
        var entry = new ClientEntry(file, "android", "universal", "mobile", apk.Length,
            sha256 ?? Convert.ToHexString(SHA256.HashData(apk)), version);
        // Each call overwrites the manifest, so only the latest published version is listed.
        File.WriteAllText(Path.Combine(dir, "manifest.json"),
            JsonSerializer.Serialize(new ClientsManifest([entry]), ReliquaryApiJson.Options));
    }

    [Fact]
    public async Task Settings_change_theme_and_launch_check_open_the_site_and_servers_and_offer_a_newer_build()
    {
        var (shell, phone, dir) = Phone.SignedIn(f.Url, ServerFixture.Login, f.Token);
        await shell.StartAsync();
        shell.SelectTab(MobileTab.Settings);
        Assert.Equal("Настройки", shell.Title);
        var settings = shell.Settings;
        // On a fresh settings folder one cycle gives the light theme.
        settings.CycleTheme();
        Assert.Equal("Светлая", settings.ThemeLabel);
        // Both changes are expected in settings.json right away, under the snake_case keys
        // asserted below.
        settings.CheckUpdatesOnLaunch = false;
        Assert.Contains("\"theme\":\"light\"", File.ReadAllText(Path.Combine(dir, "settings.json")));
        Assert.Contains("\"check_updates_on_launch\":false", File.ReadAllText(Path.Combine(dir, "settings.json")));
        await settings.OpenSiteAsync();
        Assert.Equal(f.Url, Assert.Single(phone.Urls));
        settings.ManageServers();
        Assert.Equal("Серверы", shell.Title);

        // An older build is not offered; a newer one is, downloaded with its SHA-256 checked, and the
        // installer stand-in (no device here) refuses the file.
        Publish("0.1.0");
        // StartAsync starts a quiet update check of its own; waiting until Busy clears keeps it
        // from overlapping the explicit check.
        await Phone.Until(() => !settings.Update.Busy, "тихая проверка при запуске");
        await settings.Update.CheckAsync();
        Assert.False(settings.Update.IsAvailable);
        // 0.1.0 is below the running 1.0.0, so nothing is offered.
        Assert.Equal("Установлена последняя версия (1.0.0).", settings.Update.Status);
        Publish("9.9.9");
        await settings.Update.CheckAsync();
        Assert.Equal("Доступна новая версия 9.9.9", settings.Update.AvailableText);
        await settings.Update.InstallAsync();
        // The hash matches, so the download passes, but installing the five-byte file fails.
        Assert.Equal("Не удалось обновиться: скачанный файл не распознан как установочный пакет Android", settings.Update.Status);
        // The rejected download is not kept in the cache.
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(dir, "cache", "updates")));
    }

    [Fact]
    public async Task Update_with_a_wrong_sha256_is_refused_and_not_kept()
    {
        var (shell, _, dir) = Phone.SignedIn(f.Url, ServerFixture.Login, f.Token);
        Publish("9.9.8", new string('0', 64));
        // No StartAsync here: the shell's update view model is used directly.
        await shell.Update.CheckAsync();
        await shell.Update.InstallAsync();
        // The package hash differs from the manifest's, so install stops before any install step
        // and names the file.
        Assert.StartsWith("Не удалось обновиться: файл reliquary-9.9.8.apk не совпал с манифестом", shell.Update.Status);
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(dir, "cache", "updates")));
    }
}
