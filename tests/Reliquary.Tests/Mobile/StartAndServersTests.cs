/*
 * Takes a phone shell from an empty settings folder through adding two servers: the shared http
 * fixture, and a second ServerApp started with --https and a self-signed certificate. It then
 * covers the servers page: re-trust, login, registration by invite, switching and removal. The
 * test expects ids in adding order, s1 for the fixture and s2 for the https server. Last, it
 * reopens the same settings folder with Phone.Start(dir) to check that a server whose token was
 * forgotten starts on the login page.
 */
using Reliquary.Server;
using Reliquary.Shared.ViewModels.Mobile;
using Xunit;

namespace Reliquary.Tests.Mobile;

[Collection(ServerFixture.Name)]
public sealed class StartAndServersTests(ServerFixture f)
{
    [Fact]
    public async Task Start_adds_servers_logs_in_registers_and_switches()
    {
        var (shell, _, dir) = Phone.Start();
        await shell.StartAsync();
        // With no servers configured, the shell starts on the add-server page.
        Assert.Equal("Добавить сервер", shell.Title);

        // http: probe, log in, land on the repos tab of the new server.
        var add = Assert.IsType<AddServerPageViewModel>(shell.Nav.Current);
        add.Inner.Url = f.Url;
        await add.Inner.ProbeCommand.ExecuteAsync(null);
        // A plain http URL is flagged insecure, and the probe succeeding shows the login fields.
        Assert.True(add.Insecure && add.ShowLogin);
        (add.Inner.Login, add.Inner.Password) = (ServerFixture.Login, ServerFixture.Password);
        await add.Inner.LoginAndAddCommand.ExecuteAsync(null);
        Assert.Equal("Репозитории", shell.Title);
        // The profile loads in the background, so it is polled.
        await Phone.Until(() => shell.Me?.Login == ServerFixture.Login, "профиль alice");

        shell.SelectTab(MobileTab.Vault);
        Assert.Equal("s1", shell.Vault?.Server.Id);

        // https with a self-signed certificate: trusted by its fingerprint.
        await using var tls = await ServerApp.Start(["--https", "--urls", "http://127.0.0.1:0", "--data", f.NewDir(),
            "--user", "ivan:password-ivan", "--invite", "INV-M"]);
        // The https server listens on port 0, so its real address is read from Urls.
        shell.OpenAddServer();
        add = Assert.IsType<AddServerPageViewModel>(shell.Nav.Current);
        add.Inner.Url = tls.Urls.First();
        await add.Inner.ProbeCommand.ExecuteAsync(null);
        // An untrusted certificate hides the login until its fingerprint is accepted.
        Assert.True(add.Inner.NeedsTrust && !add.ShowLogin && add.Inner.Fingerprint.Length > 0);
        add.Inner.AcceptCertificateCommand.Execute(null);
        (add.Inner.Login, add.Inner.Password) = ("ivan", "password-ivan");
        await add.Inner.LoginAndAddCommand.ExecuteAsync(null);
        Assert.Equal("Репозитории", shell.Title);
        await Phone.Until(() => shell.Me?.Login == "ivan", "профиль ivan по https");
        shell.SelectTab(MobileTab.Vault);
        Assert.Equal("s2", shell.Vault?.Server.Id);

        // Servers page: re-trust, log in -> register -> back to login with the notice -> log in.
        shell.Settings.ManageServers();
        var servers = Assert.IsType<ServersPageViewModel>(shell.Nav.Current);
        // Rows[1] is the second server added, the https one.
        servers.List.Selected = servers.List.Rows[1];
        await servers.RetrustSelectedAsync();
        Assert.Null(servers.List.Error);
        servers.List.Selected = servers.List.Rows[1];
        servers.LoginSelected();
        var login = Assert.IsType<LoginPageViewModel>(shell.Nav.Current);
        login.OpenRegister();
        var reg = Assert.IsType<RegisterPageViewModel>(shell.Nav.Current);
        (reg.Inner.Invite, reg.Inner.Login, reg.Inner.Email) = ("INV-M", "petr", "petr@localhost");
        (reg.Inner.Password, reg.Inner.Password2) = ("password-petr", "password-petr");
        // Registration needs the invite the second server was started with (--invite INV-M).
        await reg.Inner.SubmitCommand.ExecuteAsync(null);
        // After registration the navigation returns to the same login page with a notice.
        Assert.Same(login, shell.Nav.Current);
        Assert.Equal("Аккаунт создан — теперь войдите.", shell.Notice);
        (login.Inner.Login, login.Inner.Password) = ("petr", "password-petr");
        await login.Inner.SubmitCommand.ExecuteAsync(null);
        await Phone.Until(() => shell.Me?.Login == "petr", "вход petr");
        // A successful login closes the page stack, back to the tab.
        Assert.Null(shell.Nav.Current);

        // Switch back to the first server from the vault tab, then remove the second one on the servers page.
        shell.SelectTab(MobileTab.Vault);
        // SwitchTo makes s1 active again by id; the vault follows it and the profile reloads.
        shell.SwitchTo("s1");
        Assert.Equal("s1", shell.Vault?.Server.Id);
        await Phone.Until(() => shell.Me?.Login == ServerFixture.Login, "возврат на первый сервер");
        shell.OpenServers();
        servers = Assert.IsType<ServersPageViewModel>(shell.Nav.Current);
        servers.List.Selected = servers.List.Rows[1];
        // Removing the second row leaves one server.
        servers.RemoveSelected();
        Assert.Single(shell.Servers);
        servers.List.Selected = servers.List.Rows[0];
        servers.UseSelected();
        Assert.Equal("s1", shell.ActiveServer?.Id);

        // A server without a token opens the login page on start.
        shell.Services.ForgetToken(shell.Services.Config.Active!);
        var (again, _, _) = Phone.Start(dir);
        await again.StartAsync();
        Assert.StartsWith("Вход · ", again.Title);
    }
}
