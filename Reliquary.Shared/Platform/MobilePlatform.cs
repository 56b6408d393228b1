/*
 * Bundles the launcher, file picker, file saver, clipboard and share sheet with a cache directory
 * path into one immutable record. Null builds a full set of inert implementations around a given
 * cache directory. In that set every operation completes at once and either reports failure
 * (false, an empty pick list, a null reopen result) or does nothing. Installer sits outside the
 * positional parameters and defaults to NullApkInstaller, so a real installer has to be given
 * through an object initializer or a with-expression.
 */
namespace Reliquary.Shared.Platform;

/// <summary>Полный набор платформенных возможностей мобильного приложения.</summary>
public sealed record MobilePlatform(
    ILauncher Launcher,
    IFilePicker Files,
    IFileSaver Saver,
    IClipboardText Clipboard,
    IShareSheet Share,
    string CacheDir)
{
    public static MobilePlatform Null(string cacheDir) =>
        new(new NullLauncher(), new NullFilePicker(), new NullFileSaver(), new NullClipboard(), new NullShareSheet(), cacheDir);

    private sealed class NullLauncher : ILauncher { public Task<bool> OpenUrlAsync(string url) => Task.FromResult(false); }
    private sealed class NullFilePicker : IFilePicker
    {
        public Task<IReadOnlyList<Reliquary.Core.IUploadSource>> PickAsync(string title, bool multiple, CancellationToken ct = default) => Task.FromResult<IReadOnlyList<Reliquary.Core.IUploadSource>>(Array.Empty<Reliquary.Core.IUploadSource>());
        /// <summary>
        /// Returns a completed task whose result is null, not a null task, so callers can await it
        /// and then check the result.
        /// </summary>
        public Task<Reliquary.Core.IUploadSource> ReopenAsync(string bookmark, CancellationToken ct = default) => Task.FromResult<Reliquary.Core.IUploadSource>(null);
    }

    private sealed class NullFileSaver : IFileSaver
    {
        public Task<bool> SaveAsAsync(string suggestedName, string cachedPath, CancellationToken ct = default) => Task.FromResult(false);
        public Task<bool> OpenAsync(string cachedPath, CancellationToken ct = default) => Task.FromResult(false);
    }

    private sealed class NullClipboard : IClipboardText { public Task SetTextAsync(string text) => Task.CompletedTask; }
    private sealed class NullShareSheet : IShareSheet { public Task<bool> ShareTextAsync(string text, string title) => Task.FromResult(false); }

    /// <summary>Установка самообновления; реальная реализация — в мобильном проекте.</summary>
    public IApkInstaller Installer { get; init; } = new NullApkInstaller();
}
