// The platform parts a phone hands the mobile core, for the tests: a file picker over temp files
// (the path is the bookmark), a launcher, clipboard, share sheet and saver that record what they got.
using Reliquary.Core;
using Reliquary.Shared.Platform;
using Reliquary.Shared.Services;
using Reliquary.Shared.ViewModels.Mobile;
using Xunit;

namespace Reliquary.Tests.Mobile;

sealed class PickedFile(string path) : IUploadSource
{
    public string Name { get; } = Path.GetFileName(path);
    public long Length { get; } = new FileInfo(path).Length;
    public string? Bookmark => path;
    public Task<Stream> OpenReadAsync(CancellationToken ct = default) => Task.FromResult<Stream>(File.OpenRead(path));
}

sealed class Phone : ILauncher, IFilePicker, IFileSaver, IClipboardText, IShareSheet
{
    public readonly List<string> Urls = [], Copied = [], Shared = [], Saved = [];
    /// Paths the next PickAsync returns.
    public List<string> NextPick = [];

    public Task<bool> OpenUrlAsync(string url) { Urls.Add(url); return Task.FromResult(true); }
    public Task<IReadOnlyList<IUploadSource>> PickAsync(string title, bool multiple, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<IUploadSource>>(NextPick.Select(p => (IUploadSource)new PickedFile(p)).ToList());
    public Task<IUploadSource> ReopenAsync(string bookmark, CancellationToken ct = default) =>
        Task.FromResult<IUploadSource>(File.Exists(bookmark) ? new PickedFile(bookmark) : null!);
    public Task<bool> SaveAsAsync(string suggestedName, string cachedPath, CancellationToken ct = default) { Saved.Add(cachedPath); return Task.FromResult(true); }
    public Task<bool> OpenAsync(string cachedPath, CancellationToken ct = default) => Task.FromResult(true);
    public Task SetTextAsync(string text) { Copied.Add(text); return Task.CompletedTask; }
    public Task<bool> ShareTextAsync(string text, string title) { Shared.Add(text); return Task.FromResult(true); }

    /// A shell over a settings folder of its own, as the phone app starts it.
    public static (MobileShellViewModel Shell, Phone Phone, string Dir) Start(string? dir = null)
    {
        dir ??= Directory.CreateTempSubdirectory("reliquary-mobile-").FullName;
        var config = AppConfig.LoadFrom(dir);
        var svc = new AppServices(config, new FileSecretStore(dir), locateGit: false);
        var phone = new Phone();
        var platform = new MobilePlatform(phone, phone, phone, phone, phone, Path.Combine(dir, "cache"));
        return (new MobileShellViewModel(svc, platform), phone, dir);
    }

    /// A shell whose settings already hold the server and its token, active.
    public static (MobileShellViewModel Shell, Phone Phone, string Dir) SignedIn(string url, string login, string token)
    {
        var dir = Directory.CreateTempSubdirectory("reliquary-mobile-").FullName;
        var config = AppConfig.LoadFrom(dir);
        var s = new ServerRef { Id = "s1", Url = url, Name = "local" };
        config.Upsert(s);
        config.ActiveServerId = s.Id;
        new AppServices(config, new FileSecretStore(dir), locateGit: false).StoreToken(s, login, token);
        return Start(dir);
    }

    /// Waits for what the view models load without being awaited.
    public static async Task Until(Func<bool> done, string what)
    {
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(50);
        Assert.True(done(), "не дождались: " + what);
    }
}
