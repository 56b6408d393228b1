/*
 * Drives the desktop view models end to end against the fixture's running server, a second server
 * started per test, and git run as a real program. Desk gives each test its own settings folder
 * and points the credential helper at the built program through environment variables.
 * AddServerAsync probes a URL, accepts the certificate when asked and logs in. The tests then
 * manage servers, clone, create repositories, adopt folders and query the credential helper. The
 * environment variables are process-wide, so each Desk call replaces what the previous test set,
 * and any process started afterwards inherits them.
 */
using Microsoft.AspNetCore.Builder;
using Reliquary.Core;
using Reliquary.Core.Dto;
using Reliquary.Server;
using Reliquary.Services;
using Reliquary.Shared.Services;
using Reliquary.Shared.ViewModels;
using Reliquary.ViewModels;

namespace Reliquary.Tests.Desktop;

/// The desktop server jobs (3-6, and the credential helper git calls) through the program's view models and
/// CloneService, against the stand-in and a real git; git asks the built program for the token.
[Collection(ServerFixture.Name)]
public sealed class ServerJobsTests(ServerFixture f)
{
    /// Settings in a fresh folder, as the program starts with RELIQUARY_CONFIG_DIR pointing at it.
    AppServices Desk()
    {
        // A new folder per call, so settings and tokens saved by other tests never show up here.
        var dir = f.NewDir();
        // These variables stay set after the test ends; the next Desk call overwrites them with
        // its own folder.
        Environment.SetEnvironmentVariable("RELIQUARY_CONFIG_DIR", dir);
        // The helper command runs the built Reliquary.dll from the test output folder through
        // dotnet with the credential-helper argument. The quotes keep a path that contains spaces
        // in one piece.
        Environment.SetEnvironmentVariable("RELIQUARY_CREDENTIAL_HELPER",
            "dotnet \"" + Path.Combine(AppContext.BaseDirectory, "Reliquary.dll") + "\" credential-helper");
        // Config and secret store share the one folder, so tokens saved by StoreToken end up
        // beside the settings they belong to.
        return new AppServices(AppConfig.LoadFrom(dir), new FileSecretStore(dir));
    }

    static async Task<AddServerViewModel> AddServerAsync(AppServices svc, string url, string login, string password)
    {
        // The view model is returned so callers can read Probe (with its fingerprint) and Added
        // (the saved server).
        var add = new AddServerViewModel(svc) { Url = url };
        // The probe has to run first, because it sets NeedsTrust and Probe, which both the branch
        // below and later assertions read.
        await add.ProbeCommand.ExecuteAsync(null);
        if (add.NeedsTrust)
        {
            // Before the fingerprint is accepted the server is not added.
            await add.LoginAndAddCommand.ExecuteAsync(null);
            Assert.Null(add.Added);
            // Accepting is synchronous (Execute, not ExecuteAsync), and only after it does the
            // second LoginAndAdd save the server.
            add.AcceptCertificateCommand.Execute(null);
        }
        (add.Login, add.Password) = (login, password);
        await add.LoginAndAddCommand.ExecuteAsync(null);
        // Error is the assertion message, so a failed add reports the view model's own reason.
        Assert.True(add.Added is not null, add.Error);
        return add;
    }

    /// <summary>
    /// The caller owns the returned application and disposes it with await using. Seed arguments,
    /// such as a user given as login:password or an invite code, are appended after the fixed ones.
    /// </summary>
    Task<WebApplication> HttpsServerAsync(params string[] seed)
    {
        // git would take the machine's GIT_SSL_CAINFO over http.<url>.sslCAInfo, the pinned certificate.
        Environment.SetEnvironmentVariable("GIT_SSL_CAINFO", null);
        // Port 0 lets the operating system pick a free port; callers read the real address from
        // Urls.First().
        return ServerApp.Start(["--https", "--urls", "http://127.0.0.1:0", "--data", f.NewDir(), .. seed]);
    }

    [Fact]
    public async Task Servers_are_added_over_http_and_https_logged_in_registered_managed_and_switched()
    {
        // One AppServices is shared by the main window and every dialog, so a change saved through
        // one is seen by the others.
        var svc = Desk();
        var main = new MainWindowViewModel(svc);
        await AddServerAsync(svc, f.Url, ServerFixture.Login, ServerFixture.Password);
        // The second server gets one user and an invite code; the registration below spends that
        // code.
        await using var tls = await HttpsServerAsync("--user", "ivan:password-ivan", "--invite", "INV-D");
        var https = await AddServerAsync(svc, tls.Urls.First(), "ivan", "password-ivan");
        // After trusting, the active server keeps the probed fingerprint, and its certificate is
        // written to the file AbsCertPath names.
        Assert.Equal(https.Probe!.Fingerprint, svc.Config.Active!.CertFingerprint);
        Assert.True(File.Exists(svc.Config.AbsCertPath(svc.Config.Active)));

        // The servers window: log in again (a wrong password is refused), register, re-trust, use, remove.
        var servers = new ServersViewModel(svc);
        // Rows[1] is the HTTPS server, the second one added.
        servers.Selected = servers.Rows[1];
        // A wrong password must leave Done false and set Error, with nothing saved.
        var login = new LoginViewModel(svc, servers.Selected.Model) { Password = "wrong-password" };
        await login.SubmitCommand.ExecuteAsync(null);
        Assert.False(login.Done);
        Assert.NotNull(login.Error);
        // Password2 differs from Password by one letter, so the first submit is refused with the
        // mismatch message; the submit after correcting it succeeds.
        var reg = new RegisterViewModel(svc, servers.Selected.Model)
            { Invite = "INV-D", Login = "petr", Email = "petr@localhost", Password = "password-petr", Password2 = "password-ptr" };
        await reg.SubmitCommand.ExecuteAsync(null);
        Assert.Equal("Пароли не совпадают.", reg.Error);
        reg.Password2 = "password-petr";
        await reg.SubmitCommand.ExecuteAsync(null);
        Assert.True(reg.Done, reg.Error);
        (login.Login, login.Password) = ("petr", "password-petr");
        await login.SubmitCommand.ExecuteAsync(null);
        Assert.True(login.Done, login.Error);
        Assert.Equal("petr", svc.Config.Servers[1].Login);

        servers.Selected = servers.Rows[1];
        // ReTrust probes again; the same running server must give the same fingerprint and no
        // error.
        await servers.ReTrustCommand.ExecuteAsync(null);
        Assert.Null(servers.Error);
        Assert.Equal(https.Probe.Fingerprint, svc.Config.Servers[1].CertFingerprint);
        servers.Selected = servers.Rows[0];
        // UseCommand makes the first row active, and its Status shows the active marker.
        servers.UseCommand.Execute(null);
        Assert.Equal("активный", servers.Rows[0].Status);

        // Back in the main window (the dialog closed): servers rebuilt, the toolbar switches to the https one.
        main.RebuildServers();
        Assert.Equal("s1", main.ActiveServer?.Id);
        // Setting ActiveServer loads the profile in the background, so Until polls for it. It also
        // writes the config's ActiveServerId.
        main.ActiveServer = main.Servers[1];
        await Until(() => main.Me?.Login == "petr", "профиль petr по https");
        Assert.Equal("s2", svc.Config.ActiveServerId);

        // Refresh comes before Selected so that Rows reflects the switch just made from the main
        // window.
        servers.Refresh();
        servers.Selected = servers.Rows[1];
        // Removing the server also discards its token, which HasLiveToken then reports as gone.
        servers.RemoveCommand.Execute(null);
        Assert.Single(svc.Config.Servers);
        Assert.False(svc.HasLiveToken(https.Added!));
    }

    [Fact]
    public async Task Clone_over_http_and_https_joins_the_clone_list()
    {
        // The HTTP repository is created with the fixture's client and given a README commit by
        // plain git, so the clone has content.
        using (var alice = f.Client(f.Token)) await alice.CreateRepoAsync(new CreateRepoRequest("desk-clone"));
        await PushReadmeAsync(f.Url, f.Token, ServerFixture.Login, "desk-clone");
        await using var tls = await HttpsServerAsync("--user", "olga:password-olga");
        var svc = Desk();
        await AddServerAsync(svc, f.Url, ServerFixture.Login, ServerFixture.Password);
        var https = (await AddServerAsync(svc, tls.Urls.First(), "olga", "password-olga")).Added!;
        // ClientFor builds an API client from the token saved for that server.
        using (var olga = svc.ClientFor(https)) await olga.CreateRepoAsync(new CreateRepoRequest("secure"));

        var dest = f.NewDir();
        // Both servers clone into the same parent folder; each repository gets its own subfolder
        // named after it.
        foreach (var (server, name) in new[] { (svc.Config.Servers[0], "desk-clone"), (https, "secure") })
        {
            var vm = new CloneViewModel(svc);
            // What a binding of the clone button to CanClone would see.
            var canClone = new List<bool>();
            // Only raised changes are recorded. If CanClone turned true without a notification, a
            // bound button would stay disabled, and the second assertion below catches that.
            vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.CanClone)) canClone.Add(vm.CanClone); };
            // ExecutionTask is null when no load has started, hence the fallback. Picking a server
            // starts another load, which is awaited the same way before a repository is chosen.
            await (vm.LoadReposCommand.ExecutionTask ?? Task.CompletedTask);
            vm.SelectedServer = server;
            await (vm.LoadReposCommand.ExecutionTask ?? Task.CompletedTask);
            vm.SelectedRepo = vm.Repos.Single(r => r.Name == name);
            vm.DestinationParent = dest;
            Assert.True(vm.CanClone);
            Assert.True(canClone.LastOrDefault());
            await vm.CloneCommand.ExecuteAsync(null);
            Assert.True(vm.Cloned is not null, vm.Error);
            Assert.True(Directory.Exists(Path.Combine(dest, name, ".git")));
        }
        // Only the HTTP repository had a README pushed; the HTTPS one was created empty.
        Assert.True(File.Exists(Path.Combine(dest, "desk-clone", "README.md")));

        // A fresh main window reads the clone list from saved settings; titles are owner/name, in
        // the order cloned.
        var main = new MainWindowViewModel(svc);
        Assert.Equal(["alice/desk-clone", "olga/secure"], main.Clones.Select(c => c.Title));
    }

    [Fact]
    public async Task New_repo_is_created_on_the_server_and_cloned()
    {
        var svc = Desk();
        await AddServerAsync(svc, f.Url, ServerFixture.Login, ServerFixture.Password);
        var vm = new NewRepoViewModel(svc) { Name = "desk-new", Description = "с рабочего стола", DestinationParent = f.NewDir() };
        Assert.True(vm.CanCreate);
        await vm.CreateAndCloneCommand.ExecuteAsync(null);
        Assert.True(vm.Cloned is not null, vm.Error);
        // The clone goes into DestinationParent joined with Name.
        Assert.True(Directory.Exists(Path.Combine(vm.DestinationParent, "desk-new", ".git")));
        using var alice = f.Client(f.Token);
        // The description is read back through the fixture's own client to prove it reached the
        // server.
        Assert.Equal("с рабочего стола", (await alice.RepoAsync(ServerFixture.Login, "desk-new")).Description);
    }

    [Fact]
    public async Task Folder_is_initialised_created_on_the_server_and_pushed()
    {
        var svc = Desk();
        await AddServerAsync(svc, f.Url, ServerFixture.Login, ServerFixture.Password);
        var folder = Path.Combine(f.NewDir(), "notes");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "a.txt"), "a");

        // A plain folder: init, the repo is created on the server, nothing to push yet.
        var vm = new AddFolderViewModel(svc) { LocalPath = folder };
        var enabled = false;
        // enabled keeps the latest value of CanAdopt raised through PropertyChanged; other
        // property changes leave it unchanged.
        vm.PropertyChanged += (_, e) => enabled = e.PropertyName == nameof(vm.CanAdopt) ? vm.CanAdopt : enabled;
        await vm.InspectFolderCommand.ExecuteAsync(null);
        // Inspection takes the name from the folder itself.
        Assert.Equal("notes", vm.Name);
        Assert.True(enabled, "«Добавить» включается, когда осмотр папки кончился");
        // a.txt exists but is not committed, so the freshly initialised repository has no commits.
        Assert.False(vm.HasCommits);
        await vm.AdoptCommand.ExecuteAsync(null);
        Assert.True(vm.Adopted is not null, vm.Error);
        Assert.True(Directory.Exists(Path.Combine(folder, ".git")));
        using var alice = f.Client(f.Token);
        Assert.Equal("notes", (await alice.RepoAsync(ServerFixture.Login, "notes")).Name);

        // Once it has a commit, adding it again finds the origin and pushes.
        await f.Git.RunAsync(folder, ["add", "."]);
        await f.Git.RunAsync(folder, ["commit", "-m", "first"]);
        // A new view model inspects the same folder; it now has a commit and the origin set by the
        // first adopt, so PushNow is on.
        vm = new AddFolderViewModel(svc) { LocalPath = folder };
        await vm.InspectFolderCommand.ExecuteAsync(null);
        Assert.True(vm.HasCommits && vm.PushNow);
        Assert.NotNull(vm.ExistingOrigin);
        await vm.AdoptCommand.ExecuteAsync(null);
        Assert.True(vm.Adopted is not null, vm.Error);
        // The first page of up to 10 commits on main holds exactly the one pushed commit.
        Assert.Equal("first", (await alice.CommitsAsync(ServerFixture.Login, "notes", "main", 0, 10)).Single().Subject);
    }

    [Fact]
    public void Credential_helper_answers_git_with_the_token_of_the_host_only()
    {
        var svc = Desk();
        // The server is built directly, without a probe, just to carry a token.
        var server = new ServerRef { Id = "s1", Url = f.Url, Name = "local" };
        svc.StoreToken(server, ServerFixture.Login, f.Token);
        // HostOf turns the URL into the host value that git's host= line must match.
        var host = FileSecretStore.HostOf(f.Url);

        string Ask(string input)
        {
            // The real console streams are saved so that the finally block can restore them, even
            // when Run or the assertion throws.
            var (stdin, stdout) = (Console.In, Console.Out);
            var output = new StringWriter();
            try
            {
                Console.SetIn(new StringReader(input));
                Console.SetOut(output);
                // Run must return 0 both for a known host and for an unknown one.
                Assert.Equal(0, CredentialHelper.Run(["credential-helper", "get"]));
            }
            finally { Console.SetIn(stdin); Console.SetOut(stdout); }
            return output.ToString();
        }

        // Git sends key=value lines ended by a blank line; the answer is a username line and a
        // password line, each ending in \n.
        Assert.Equal($"username={ServerFixture.Login}\npassword={f.Token}\n", Ask($"protocol=http\nhost={host}\n\n"));
        // A host with no stored token gets an empty answer rather than another host's token.
        Assert.Equal("", Ask("protocol=https\nhost=elsewhere.example\n\n"));
    }

    /// A first commit pushed by plain git, as another user of the server would.
    async Task PushReadmeAsync(string url, string token, string owner, string name)
    {
        var work = f.NewDir();
        File.WriteAllText(Path.Combine(work, "README.md"), "# " + name);
        await f.Git.RunAsync(work, ["init"]);
        await f.Git.RunAsync(work, ["add", "."]);
        await f.Git.RunAsync(work, ["commit", "-m", "readme"]);
        // HEAD:main names the server branch main, whatever the local default branch is called. On
        // failure, Stderr becomes the assertion message.
        var push = await f.Git.RunAsync(work, [.. f.Credentials(token), "push", $"{url}/{owner}/{name}.git", "HEAD:main"]);
        Assert.True(push.Ok, push.Stderr);
    }

    static async Task Until(Func<bool> done, string what)
    {
        // Polls every 25 ms for at most 200 rounds, about 5 seconds. The final check lets a
        // condition met in the last round still pass.
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(25);
        Assert.True(done(), what);
    }
}
