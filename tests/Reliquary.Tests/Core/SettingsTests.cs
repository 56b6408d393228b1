using Reliquary.Core;

namespace Reliquary.Tests.Core;

public class SettingsTests
{
    [Fact]
    public void AppConfig_round_trips_and_picks_ids_names_and_the_next_active()
    {
        using var tmp = new TempDir();
        var c = AppConfig.LoadFrom(tmp.Path);
        c.Upsert(new ServerRef { Id = c.NextId(), Url = "https://a", Name = c.UniqueName("work"), CertPath = "servers/s1.crt" });
        c.Upsert(new ServerRef { Id = c.NextId(), Url = "https://b", Name = c.UniqueName("Work") });
        c.ActiveServerId = "s1";
        c.Theme = "dark";
        c.Save();

        var back = AppConfig.LoadFrom(tmp.Path);
        Assert.Equal(["s1", "s2"], back.Servers.Select(s => s.Id));
        Assert.Equal("Work-2", back.Servers[1].Name);
        Assert.Equal(("dark", "https://a"), (back.Theme, back.Active!.Url));
        Assert.Equal(Path.Combine(tmp.Path, "servers/s1.crt"), back.AbsCertPath(back.Servers[0]));
        Assert.Contains("\"active_server_id\"", File.ReadAllText(back.FilePath));

        back.Remove("s1");
        Assert.Equal("s2", back.ActiveServerId);
    }

    [Fact]
    public void FileSecretStore_keys_by_origin_and_persists()
    {
        using var tmp = new TempDir();
        var store = new FileSecretStore(tmp.Path);
        store.Set(FileSecretStore.HostOf("https://git.local:8443/"), new Secret("s1", "alice", "tok-1"));
        store.Set(FileSecretStore.HostOf("http://other"), new Secret("s2", "bob", "tok-2"));

        var again = new FileSecretStore(tmp.Path);
        Assert.Equal("tok-1", again.Get("git.local:8443")!.Pat);
        Assert.Null(again.Get("git.local"));
        again.Delete("other");
        Assert.Equal(["git.local:8443"], new FileSecretStore(tmp.Path).Hosts());
        if (!OperatingSystem.IsWindows())
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Path.Combine(tmp.Path, "credentials.json")));
    }
}
