using Reliquary.Core.Api;

namespace Reliquary.Core;

/// <summary>
/// Per-host storage of an API key, keyed by <c>host[:port]</c>; tests can use an in-memory
/// implementation.
/// </summary>
public interface ISecretStore
{
    Secret? Get(string host);                // host = url без схемы/слешей (host[:port])
    void Set(string host, Secret s);
    void Delete(string host);
    IReadOnlyList<string> Hosts();
}
