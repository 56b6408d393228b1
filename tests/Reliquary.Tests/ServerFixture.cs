using Reliquary.Core;
using Reliquary.Core.Git;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Reliquary.Server;
using Xunit;

namespace Reliquary.Tests;

/// <summary>
/// The Reliquary server stand-in (stubs/ReliquaryServer) hosted in the test process on 127.0.0.1,
/// port chosen by the system, data in a temp folder; one instance for the whole "server" collection.
/// Use: <c>[Collection(ServerFixture.Name)]</c> on the class, take <c>ServerFixture f</c> in its constructor.
/// <list type="bullet">
/// <item><c>Url</c> — server address; <c>Data</c> — its data folder.</item>
/// <item><c>Login</c>/<c>Password</c> — the seeded user; <c>Token</c> — its token.</item>
/// <item><c>Client(token)</c> — a ServerClient as the programs make it (null token: anonymous).</item>
/// <item><c>NewUserAsync(login)</c> — registers another user through an invite, returns its token;
/// <c>RegisterWithNewInviteAsync(login, password)</c> — the bare registration with a fresh invite.</item>
/// <item><c>Git</c>, <c>Credentials(token)</c> — core GitRunner and the "-c" arguments that hand git the
/// token through a credential helper, as CloneService does; <c>NewDir()</c> — an empty temp folder.</item>
/// </list>
/// git runs with GIT_CONFIG_GLOBAL set to a temp file (user.name/email), never the user's own config.
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
    public const string Name = "server";
    public const string Login = "alice";
    public const string Password = "password123";

    readonly string _root = Path.Combine(Path.GetTempPath(), "reliquary-tests-" + Guid.NewGuid().ToString("N"));
    WebApplication? _app;
    int _invites;

    public string Url { get; private set; } = "";
    public string Data => Path.Combine(_root, "data");
    public string Token { get; private set; } = "";
    public GitRunner Git { get; } = GitRunner.Locate();

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(_root);
        var gitConfig = Path.Combine(_root, "gitconfig");
        File.WriteAllText(gitConfig, "[user]\n\tname = Test\n\temail = test@localhost\n[init]\n\tdefaultBranch = main\n");
        Environment.SetEnvironmentVariable("GIT_CONFIG_GLOBAL", gitConfig);
        _app = await ServerApp.Start(["--urls", "http://127.0.0.1:0", "--data", Data, "--user", Login + ":" + Password]);
        Url = _app.Urls.First();
        using var c = Client(null);
        Token = (await c.LoginTokenAsync(Login, Password)).Token;
    }

    public async Task DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
        try { Directory.Delete(_root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    public ServerClient Client(string? token) => new(Url, token, null);

    public async Task<string> NewUserAsync(string login)
    {
        await RegisterWithNewInviteAsync(login, "long-password-" + login);
        using var c = Client(null);
        return (await c.LoginTokenAsync(login, "long-password-" + login)).Token;
    }

    /// Registers through ServerClient with a fresh invite code INVITE1, INVITE2… added to the server.
    public async Task RegisterWithNewInviteAsync(string login, string password)
    {
        var invite = "INVITE" + Interlocked.Increment(ref _invites);
        _app!.Services.GetRequiredService<Store>().AddInvite(invite);
        using var c = Client(null);
        await c.RegisterAsync(invite, login, login + "@localhost", password);
    }

    public string NewDir()
    {
        var d = Path.Combine(_root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    public string[] Credentials(string token)
    {
        var baseUrl = Url.TrimEnd('/') + "/";
        return ["-c", "credential.helper=",
            "-c", "credential." + baseUrl + ".helper=!f() { test \"$1\" = get && echo username=x && echo password=" + token + "; }; f"];
    }
}

[CollectionDefinition(ServerFixture.Name)]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>;
