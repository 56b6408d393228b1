/*
 * Keeps credentials keyed by host in memory, loaded once from credentials.json in the given
 * directory, and rewrites the whole file after every Set or Delete. Each write goes to a .tmp file
 * that then replaces the old file, and off Windows the result is limited to owner read and write.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Reliquary.Core;

/// Секрет одного сервера.
public sealed record Secret(string ServerId, string Login, string Pat);

public sealed class FileSecretStore : ISecretStore
{
    sealed class Doc { public Dictionary<string, Secret> Credentials { get; set; } = new(); }

    readonly string _path;
    Dictionary<string, Secret> _map;

    public FileSecretStore(string dir)
    {
        _path = Path.Combine(dir, "credentials.json");
        // A missing file or a document that deserializes to null gives an empty map.
        _map = File.Exists(_path) ? (Json.Deserialize<Doc>(File.ReadAllText(_path))?.Credentials ?? new()) : new();
    }

    public Secret? Get(string host) => _map.TryGetValue(host, out var s) ? s : null;
    public void Set(string host, Secret s) { _map[host] = s; Flush(); }
    public void Delete(string host) { _map.Remove(host); Flush(); }
    public IReadOnlyList<string> Hosts() => _map.Keys.OrderBy(x => x).ToList();

    void Flush()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, Json.Serialize(new Doc { Credentials = _map }));
        // File.Move without overwrite fails if the target exists, so the old file is deleted
        // first.
        if (File.Exists(_path)) File.Delete(_path);
        File.Move(tmp, _path);
        TryChmod600(_path);
    }

    /// .NET File.WriteAllText на unix = 0644; приводим к 0600, чтобы другие пользователи не читали.
    static void TryChmod600(string path)
    {
        // Any error here is swallowed, and the file keeps the mode the write gave it.
        try
        {
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch
        {
        }
    }

    /// host[:port] из полного url (иначе url без схемы и завершающего /).
    public static string HostOf(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var u) && !string.IsNullOrEmpty(u.Authority))
            return u.Authority;   // host + :port
        // For strings that are not absolute URIs, strips the scheme prefix and any trailing
        // slashes.
        return url.Replace("https://", "").Replace("http://", "").TrimEnd('/');
    }
}
