using System.Net.Http;
using Reliquary.Core;
using Velopack;
using Velopack.Sources;

namespace Reliquary;

/// <summary>
/// Обновления Velopack из feed активного сервера (&lt;server&gt;/api/clients/desktop/),
/// с тем же закреплённым сертификатом, что и у API.
/// </summary>
public sealed class Updater
{
    private readonly UpdateManager _mgr;

    // new Uri бросает на невалидном URL сервера.
    public Updater(string serverUrl, string? pinnedCertPath) =>
        _mgr = new UpdateManager(new SimpleWebSource(new Uri(serverUrl.TrimEnd('/') + "/api/clients/desktop/"),
            new PinnedDownloader(pinnedCertPath)));

    public bool IsInstalled => _mgr.IsInstalled;

    public Task<UpdateInfo?> CheckAsync() => _mgr.CheckForUpdatesAsync();

    public static string VersionOf(UpdateInfo u) => u.TargetFullRelease.Version.ToString();

    public Task DownloadAsync(UpdateInfo u, Action<int> progress) => _mgr.DownloadUpdatesAsync(u, progress);

    public void ApplyAndRestart(UpdateInfo u) => _mgr.ApplyUpdatesAndRestart(u);

    // Загрузчик Velopack, но HttpClient — с пином сертификата сервера.
    private sealed class PinnedDownloader(string? pinnedCertPath) : HttpClientFileDownloader
    {
        protected override HttpClient CreateHttpClient(IDictionary<string, string>? headers, double timeout)
        {
            var c = new HttpClient(Http.PinnedHandler(pinnedCertPath)) { Timeout = TimeSpan.FromMinutes(timeout) };
            foreach (var h in headers ?? new Dictionary<string, string>())
                c.DefaultRequestHeaders.TryAddWithoutValidation(h.Key, h.Value);
            c.DefaultRequestHeaders.UserAgent.Add(UserAgent);
            return c;
        }
    }
}
