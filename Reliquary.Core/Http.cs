using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Reliquary.Core;

/// HttpClient: системные trust roots ИЛИ явный pin (только наш серт по thumbprint).
/// SocketsHttpHandler: короткоживущий pooled conn.
public static class Http
{
    public static HttpMessageHandler PinnedHandler(string? pinnedCertPath)
    {
        // A two-minute connection lifetime makes long-lived pools reconnect, so DNS or certificate
        // changes are picked up.
        var h = new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(2) };
        // When the certificate file is missing, the handler silently uses the normal system trust
        // validation.
        if (!string.IsNullOrEmpty(pinnedCertPath) && File.Exists(pinnedCertPath))
        {
            // The pin compares only the thumbprint of the presented certificate; chain and
            // hostname errors are ignored.
            var thumb = new X509Certificate2(pinnedCertPath).Thumbprint;
            // Пин = «ровно этот серт»: presented leaf.Thumbprint == thumbprint.
            h.SslOptions.RemoteCertificateValidationCallback = (_, cert, _, _) =>
                cert is X509Certificate2 c && c.Thumbprint == thumb;
        }
        return h;
    }

    /// HttpClient к серверу: system trust roots / pin по thumbprint.
    /// Timeout по умолчанию 10 мин — клоны крупных репо легко превышают 100s.
    public static HttpClient PinnedClient(string baseUrl, string? pinnedCertPath, TimeSpan? timeout = null)
    {
        // A single trailing slash keeps relative request paths under any path prefix in the base
        // URL.
        var c = new HttpClient(PinnedHandler(pinnedCertPath), disposeHandler: true) { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/") };
        c.Timeout = timeout ?? TimeSpan.FromMinutes(10);
        c.DefaultRequestHeaders.UserAgent.ParseAdd("Reliquary-desktop");
        return c;
    }

    internal static AuthenticationHeaderValue Bearer(string pat) => new("Bearer", pat);
}
