/*
 * Keeps a lock-guarded in-memory queue of upload descriptors and mirrors it to
 * pending_uploads.json in the config directory after every change. The constructor loads the file
 * once; Add, Remove and Clear change the list under the lock and rewrite the whole file, while
 * Items returns a snapshot copy so callers can enumerate without holding the lock. Persistence
 * failures are swallowed both ways: a missing, unreadable or corrupt file starts an empty queue,
 * and a failed write leaves memory ahead of disk.
 */
using System.Text.Json;
using Reliquary.Core;

namespace Reliquary.Shared.Services;

/// <summary>A locally selected upload waiting to run.</summary>
public sealed record PendingUpload(
    string Id,
    string ServerId,
    string Kind,
    long FolderId,
    long NodeId,
    string Name,
    string? Bookmark,
    string? Title,
    string? Description,
    string StartedAt);

/// <summary>Locally selected uploads awaiting a run. Backed by pending_uploads.json;
/// lightweight descriptors only.</summary>
public sealed class PendingUploads
{
    private readonly string _path;
    private readonly List<PendingUpload> _items;
    /// <summary>
    /// Guards _items and also serialises file writes, because Save is only called from inside this
    /// lock.
    /// </summary>
    private readonly object _lock = new();

    public PendingUploads(string configDir)
    {
        _path = Path.Combine(configDir, "pending_uploads.json");
        _items = Load(_path);
    }

    public IReadOnlyList<PendingUpload> Items
    {
        get
        {
            lock (_lock)
            {
                // A copy, so a later Add or Remove cannot change a list the caller is iterating.
                return _items.ToList();
            }
        }
    }

    public PendingUpload Add(
        string serverId,
        string kind,
        long folderId,
        long nodeId,
        string name,
        string? bookmark,
        string? title,
        string? description)
    {
        // The id is a GUID in "N" form (32 hex digits, no hyphens); StartedAt is a round-trip ISO
        // 8601 UTC string.
        var u = new PendingUpload(
            Guid.NewGuid().ToString("N"),
            serverId,
            kind,
            folderId,
            nodeId,
            name,
            bookmark,
            title,
            description,
            DateTime.UtcNow.ToString("O"));
        lock (_lock)
        {
            _items.Add(u);
            Save();
        }

        return u;
    }

    public void Remove(string id)
    {
        lock (_lock)
        {
            // Saves only when something matched; an unknown id leaves the file untouched.
            if (_items.RemoveAll(p => p.Id == id) > 0)
                Save();
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _items.Clear();
            Save();
        }
    }

    private void Save()
    {
        try
        {
            _ = Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(_items, Json.Options));
        }
        catch
        {
        }
    }

    private static List<PendingUpload> Load(string path)
    {
        try
        {
            if (!File.Exists(path))
                return [];
            // A file holding the JSON literal null deserializes to null and is turned into an
            // empty list here.
            return JsonSerializer.Deserialize<List<PendingUpload>>(File.ReadAllText(path), Json.Options) ?? [];
        }
        catch
        {
            return [];
        }
    }
}
