/*
 * Checks the active server for a newer Android build and installs it. A check, loud or quiet,
 * stores the result in Available, which drives the banner and install properties. InstallAsync
 * downloads the build through the shared transfer runner, keeps the file in _ready and hands it to
 * the platform installer. Busy gates both operations so only one runs at a time, and Reset clears
 * all of this state.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Reliquary.Core;
using Reliquary.Shared.Platform;
using Reliquary.Shared.Services;

namespace Reliquary.Shared.ViewModels.Mobile;

/// Self-update against the active server's android manifest. The shell
/// polls this once on open: when a newer build is published,
/// <see cref="Available"/> is set and the drawer shows the banner. A failed poll is
/// silent — the banner just stays away.
public sealed partial class ApkUpdateViewModel : ObservableObject
{
    private readonly MobileShellViewModel _shell;
    private readonly ApkUpdater _updater;
    /// <summary>
    /// Pairs a downloaded file with the update it belongs to, so a second install press can reuse
    /// it instead of downloading again.
    /// </summary>
    private (ApkUpdateInfo Info, string File)? _ready;

    public ApkUpdateViewModel(MobileShellViewModel shell, ApkUpdater updater)
    {
        _shell = shell;
        _updater = updater;
    }

    /// What is installed right now, shown in the page.
    public string InstalledVersion => _updater.InstalledVersion;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAvailable), nameof(BannerVisible), nameof(CanInstall), nameof(AvailableText), nameof(Notes))]
    private ApkUpdateInfo? _available;

    [ObservableProperty]
    private string? _status;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanInstall), nameof(CanCheck))]
    private bool _busy;

    /// The banner was dismissed for this session; the page's own prompt still shows.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BannerVisible))]
    private bool _dismissed;

    public bool IsAvailable => Available is not null;
    /// <summary>
    /// The banner honours Dismissed, while IsAvailable ignores it so the page can still offer the
    /// update.
    /// </summary>
    public bool BannerVisible => Available is not null && !Dismissed;
    public bool CanInstall => Available is not null && !Busy;
    public bool CanCheck => !Busy;
    public string AvailableText => Available is { } a ? $"Доступна новая версия {a.Version}" : "";
    /// <summary>
    /// Blank notes become null so the view can hide the notes area.
    /// </summary>
    public string? Notes => string.IsNullOrWhiteSpace(Available?.Notes) ? null : Available!.Notes;

    [RelayCommand]
    public Task CheckAsync() => CheckCoreAsync(quiet: false);

    public Task CheckQuietAsync() => CheckCoreAsync(quiet: true);

    private async Task CheckCoreAsync(bool quiet)
    {
        // A check or install already in progress turns this call into a no-op.
        if (Busy) return;
        var server = _shell.Services.Config.Active;
        if (server is null)
        {
            if (!quiet)
                Status = "Выберите сервер.";
            return;
        }
        Busy = true;
        if (!quiet)
            Status = "Проверка…";
        try
        {
            var check = await _updater.CheckAsync(server);
            // If the active server changed during the await, the result belongs to another server
            // and is dropped; the finally block still clears Busy.
            if (_shell.Services.Config.Active?.Id != server.Id)
                return;
            Available = check.Update;
            // A fresh result shows the banner again even if it was dismissed earlier.
            Dismissed = false;
            // A quiet check, or one that found an update, leaves no status. A loud check with no
            // update reports either that the server offers no Android build (ServerVersion is
            // null) or that the installed version is current.
            Status = check.Update is null && !quiet
                ? check.ServerVersion is null
                    ? "Этот сервер не предлагает сборку для Android."
                    : $"Установлена последняя версия ({InstalledVersion})."
                : null;
        }
        catch (Exception e)
        {
            // Quiet launch poll: never trouble the user.
            Status = quiet ? null : $"Не удалось проверить обновление: {e.Message}";
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    public async Task InstallAsync()
    {
        if (Busy || Available is not { } info)
            return;
        var server = _shell.Services.Config.Active;
        if (server is null)
            return;
        Busy = true;
        Status = null;
        try
        {
            // The cached file is reused only if it was downloaded for this same update, still
            // exists, and Inspect returns null for it.
            var file = _ready is { } r
                && r.Info == info
                && File.Exists(r.File)
                && _updater.Inspect(r.File) is null
                    ? r.File
                    : null;
            if (file is null)
            {
                // Clearing first means a failed or cancelled download leaves no stale pairing
                // behind.
                _ready = null;
                string? downloaded = null;
                await _shell.Services.Transfers.RunAsync("download", info.File, async (p, ct) =>
                    downloaded = await _updater.DownloadAsync(server, info, p, ct));
                // RunAsync returned without throwing, so the callback is taken to have assigned
                // downloaded.
                file = downloaded!;
                // Kept so that after a NeedsPermission result the next press goes straight to the
                // installer.
                _ready = (info, file);
            }
            Status = await _shell.Platform.Installer.InstallAsync(file) switch
            {
                ApkInstallResult.Started =>
                    "Открыт системный установщик — подтвердите установку.",
                ApkInstallResult.NeedsPermission =>
                    "Разрешите установку из этого источника в открывшихся настройках, "
                    + "вернитесь и нажмите «Обновить» ещё раз — файл уже скачан.",
                _ => "Не удалось открыть системный установщик.",
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation gets its own message instead of the generic failure text.
            Status = "Скачивание прервано.";
        }
        catch (Exception e)
        {
            Status = $"Не удалось обновиться: {e.Message}";
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    public void Dismiss() => Dismissed = true;

    /// Forgets the known update, its status and the downloaded file.
    public void Reset()
    {
        Available = null;
        Status = null;
        Dismissed = false;
        _ready = null;
    }
}
