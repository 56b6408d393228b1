using System.Security.Cryptography;
using System.Text.Json;
using Reliquary.Core;
using Reliquary.Core.Api;
using Reliquary.Core.Dto;
using Reliquary.Server;
using Xunit;

namespace Reliquary.Tests;

[Collection(ServerFixture.Name)]
public sealed class ClientsAndHttpsTests(ServerFixture f)
{
    [Fact]
    public async Task Client_files_are_listed_and_a_wrong_sha256_is_refused()
    {
        var dir = Path.Combine(f.Data, "clients");
        Directory.CreateDirectory(dir);
        byte[] apk = [1, 2, 3, 4];
        File.WriteAllBytes(Path.Combine(dir, "app.apk"), apk);
        var good = new ClientEntry("app.apk", "android", "arm64", "apk", 4, Convert.ToHexString(SHA256.HashData(apk)), "1.0");
        File.WriteAllText(Path.Combine(dir, "manifest.json"),
            JsonSerializer.Serialize(new ClientsManifest([good, good with { Sha256 = new string('0', 64), Version = "bad" }]), ReliquaryApiJson.Options));

        using var c = f.Client(f.Token);
        var manifest = await c.ClientsManifestAsync();
        Assert.Equal(["1.0", "bad"], manifest.Clients.Select(x => x.Version));
        var dest = Path.Combine(f.NewDir(), "app.apk");
        await c.DownloadClientFileAsync("app.apk", dest, 4, manifest.Clients[0].Sha256);
        Assert.Equal(apk, File.ReadAllBytes(dest));
        await Assert.ThrowsAsync<InvalidDataException>(() => c.DownloadClientFileAsync("app.apk", dest, 4, manifest.Clients[1].Sha256));
        Assert.False(File.Exists(dest));
    }

    [Fact]
    public async Task Https_serves_a_kept_self_signed_certificate_and_data_survives_a_restart()
    {
        var data = f.NewDir();
        string[] args = ["--https", "--urls", "http://127.0.0.1:0", "--data", data, "--user", "ivan:password-ivan"];
        string fingerprint;
        await using (var app = await ServerApp.Start(args))
        {
            var url = app.Urls.First();
            Assert.StartsWith("https://", url);
            var probe = await TlsProbe.ProbeAsync(url);
            Assert.False(probe.SystemTrusted);
            fingerprint = probe.Fingerprint!;
            var pem = Path.Combine(data, "pinned.pem");
            File.WriteAllText(pem, probe.LeafPem);
            using var c = new ServerClient(url, null, pem);
            using var ivan = new ServerClient(url, (await c.LoginTokenAsync("ivan", "password-ivan")).Token, pem);
            await ivan.CreateRepoAsync(new CreateRepoRequest("kept"));
        }
        await using (var app = await ServerApp.Start(args[..^2]))
        {
            var url = app.Urls.First();
            Assert.Equal(fingerprint, (await TlsProbe.ProbeAsync(url)).Fingerprint);
            using var c = new ServerClient(url, null, Path.Combine(data, "pinned.pem"));
            using var ivan = new ServerClient(url, (await c.LoginTokenAsync("ivan", "password-ivan")).Token, Path.Combine(data, "pinned.pem"));
            Assert.Equal("kept", (await ivan.ReposAsync()).Single().Name);
        }
    }
}
