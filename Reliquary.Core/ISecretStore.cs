using Reliquary.Core.Api;

namespace Reliquary.Core;

/// <summary>
/// Per-host storage of an API key, keyed by server <c>Origin</c>
/// (<c>scheme://host[:port]</c>) so an http and an https instance on one
/// host do not collide. The app wires DPAPI; tests can use an in-memory
/// implementation.
/// </summary>
public interface ISecretStore
{
    /// <summary>
    /// Keyed by full origin, so a key stored for the https instance is not returned for http on the
    /// same host.
    /// </summary>
    Secret? Get(string host);                // host = url без схемы/слешей (host[:port])
    void Set(string host, Secret s);
    void Delete(string host);
    IReadOnlyList<string> Hosts();
}
