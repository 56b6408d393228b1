using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Reliquary.Core;

/// Итог проверки сервера: схема, хост, доверяет ли система сертификату, и сам лист (PEM + SHA-256).
public sealed record ProbeResult(string Scheme, string Host, bool SystemTrusted, string? LeafPem, string? Fingerprint);

/// Подключение к серверу до логина: для https читает лист-сертификат и говорит,
/// доверяет ли ему система (иначе пользователь сверяет отпечаток — TOFU).
public static class TlsProbe
{
    /// Без схемы — https; завершающий / убирается.
    public static string NormalizeUrl(string url)
    {
        var u = (url ?? "").Trim();
        if (!u.Contains("://")) u = "https://" + u;
        return u.TrimEnd('/');
    }

    public static async Task<ProbeResult> ProbeAsync(string url, TimeSpan? timeout = null)
    {
        var uri = new Uri(NormalizeUrl(url));
        using var cts = new CancellationTokenSource(timeout ?? TimeSpan.FromSeconds(15));
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(uri.Host, uri.Port, cts.Token);
        if (uri.Scheme != Uri.UriSchemeHttps)
            return new ProbeResult(uri.Scheme, uri.Host, false, null, null);

        X509Certificate2? leaf = null;
        var trusted = false;
        await using var ssl = new SslStream(tcp.GetStream(), false, (_, cert, _, errors) =>
        {
            if (cert != null) leaf = new X509Certificate2(cert);
            trusted = errors == SslPolicyErrors.None;
            return true;
        });
        await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = uri.Host }, cts.Token);
        if (leaf is null) return new ProbeResult(uri.Scheme, uri.Host, trusted, null, null);
        var fp = Convert.ToHexString(SHA256.HashData(leaf.RawData));
        var pretty = string.Join(":", Enumerable.Range(0, fp.Length / 2).Select(i => fp.Substring(i * 2, 2)));
        return new ProbeResult(uri.Scheme, uri.Host, trusted, leaf.ExportCertificatePem(), pretty);
    }
}
