// Stand-in for the Reliquary server: the file vault — folders and files with numbered versions
// (contents in <data>/vault/<versionId>), uploads in progress, share links and grants.
using System.Collections.Concurrent;
using Reliquary.Core.Dto;

namespace Reliquary.Server;

/// Идущие загрузки (только в памяти): их показывает VaultTreeResponse.uploads.
public sealed class Uploads
{
    public sealed class Entry
    {
        public string Id = "", Kind = "", Name = "", Actor = "", Phase = "", StartedAt = "";
        public long ParentId, NodeId, Total;
        public long Received;
    }

    readonly ConcurrentDictionary<string, Entry> _all = new();
    long _next;

    public Entry Add(Entry e)
    {
        e.Id = Interlocked.Increment(ref _next).ToString();
        _all[e.Id] = e;
        return e;
    }

    public void Remove(Entry e) => _all.TryRemove(e.Id, out _);

    public List<VaultUploadInfo> In(long parentId) => _all.Values.Where(e => e.ParentId == parentId).Select(e =>
    {
        var got = Interlocked.Read(ref e.Received);
        return new VaultUploadInfo(e.Id, e.Kind, e.Name, e.ParentId, e.NodeId, e.Actor, got, e.Total,
            e.Total > 0 ? (int)(got * 100 / e.Total) : -1, e.Phase, e.StartedAt);
    }).ToList();
}

public static class VaultApi
{
    // ---- доступ: владелец дерева или получатель по ссылке на папку-предка ----

    static NodeRec? Parent(Store st, NodeRec n) => n.ParentId == 0 ? null : st.S.Nodes.FirstOrDefault(x => x.Id == n.ParentId);

    /// Id папки, через которую у пользователя есть доступ по приглашению (0 — он владелец, -1 — доступа нет).
    static long ShareRoot(Store st, NodeRec n, UserRec u)
    {
        if (n.Owner == u.Login) return 0;
        for (var cur = n; cur is not null; cur = Parent(st, cur))
            if (st.S.Grants.Any(g => g.NodeId == cur.Id && g.Login == u.Login)) return cur.Id;
        return -1;
    }

    static NodeRec Node(Store st, long id, UserRec u)
    {
        var n = st.S.Nodes.FirstOrDefault(x => x.Id == id);
        if (n is null || ShareRoot(st, n, u) < 0) throw new ApiFail(404, "not_found", "нет такого элемента хранилища");
        return n;
    }

    static NodeRec Folder(Store st, long id, UserRec u)
    {
        var n = Node(st, id, u);
        return n.Kind == "folder" ? n : throw new ApiFail(400, "not_folder", "это не папка");
    }

    static NodeRec OwnFolder(Store st, long id, UserRec u)
    {
        var n = Folder(st, id, u);
        return n.Owner == u.Login ? n : throw new ApiFail(403, "forbidden", "делиться может только владелец папки");
    }

    /// Папка, которой поделились с пользователем, нельзя переименовать, перенести или удалить.
    static void NotShareRoot(Store st, NodeRec n, UserRec u)
    {
        if (ShareRoot(st, n, u) == n.Id) throw new ApiFail(403, "forbidden", "общую папку меняет только её владелец");
    }

    static VersionRec? Current(Store st, NodeRec n) =>
        st.S.Versions.Where(v => v.NodeId == n.Id).MaxBy(v => v.Number);

    static VaultVersionInfo VersionOf(VersionRec v) =>
        new(v.Id, v.NodeId, v.Number, v.Title, v.Description, v.Size, "file", v.CreatedAt, v.CreatedBy);

    /// Для получателя общая папка — корень: её parentId = 0.
    static VaultNodeInfo NodeOf(Store st, NodeRec n, UserRec u)
    {
        var cur = n.Kind == "file" ? Current(st, n) : null;
        return new VaultNodeInfo(n.Id, n.Kind, n.Name, ShareRoot(st, n, u) == n.Id ? 0 : n.ParentId, n.Owner,
            n.CreatedAt, n.UpdatedAt, cur is null ? null : VersionOf(cur));
    }

    static IEnumerable<NodeRec> Children(Store st, long parentId, string owner) =>
        st.S.Nodes.Where(x => x.ParentId == parentId && (parentId != 0 || x.Owner == owner));

    static string CleanName(string? name)
    {
        name = (name ?? "").Trim();
        return name.Length == 0 || name is "." or ".." || name.IndexOfAny(['/', '\\']) >= 0
            ? throw new ApiFail(400, "bad_name", "недопустимое имя") : name;
    }

    static void EnsureFree(Store st, long parentId, string owner, string name, long except = 0)
    {
        if (Children(st, parentId, owner).Any(x => x.Id != except && x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            throw new ApiFail(409, "name_taken", "имя уже занято: " + name);
    }

    /// Владелец содержимого папки (0 — корень самого пользователя).
    static string OwnerOf(Store st, long parentId, UserRec u) => parentId == 0 ? u.Login : Folder(st, parentId, u).Owner;

    static string Blob(Store st, long versionId) => Path.Combine(st.VaultDir, versionId.ToString());

    /// Тело запроса — содержимое файла; пока оно идёт, загрузка видна в дереве папки.
    static async Task<VersionRec> Receive(HttpContext c, Store st, Uploads up, Uploads.Entry e,
        string? title, string? description, Func<long> node)
    {
        up.Add(e);
        var tmp = Path.Combine(st.VaultDir, "upload-" + e.Id + "-" + Store.NewSecret(4));
        try
        {
            await using (var f = File.Create(tmp))
            {
                var buf = new byte[81920];
                int n;
                while ((n = await c.Request.Body.ReadAsync(buf, c.RequestAborted)) > 0)
                {
                    await f.WriteAsync(buf.AsMemory(0, n), c.RequestAborted);
                    Interlocked.Add(ref e.Received, n);
                }
            }
            e.Phase = "storing";
            var u = ServerApp.Me(c);
            lock (st.Gate)
            {
                var nodeId = node();
                var v = new VersionRec
                {
                    Id = st.NextId(), NodeId = nodeId, Size = new FileInfo(tmp).Length, CreatedAt = Store.Now(), CreatedBy = u.Login,
                    Number = st.S.Versions.Where(x => x.NodeId == nodeId).Select(x => x.Number).DefaultIfEmpty(0).Max() + 1,
                    Title = title ?? "", Description = description ?? "",
                };
                File.Move(tmp, Blob(st, v.Id));
                st.S.Versions.Add(v);
                st.S.Nodes.First(x => x.Id == nodeId).UpdatedAt = v.CreatedAt;
                st.Save();
                return v;
            }
        }
        finally
        {
            up.Remove(e);
            File.Delete(tmp);
        }
    }

    public static void Map(WebApplication app)
    {
        app.MapGet("api/vault/tree", (HttpContext c, long parentId, Store st, Uploads up) =>
        {
            var u = ServerApp.Me(c);
            lock (st.Gate)
            {
                if (parentId != 0) Folder(st, parentId, u);
                var kids = Children(st, parentId, u.Login).OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
                return new VaultTreeResponse(parentId,
                    kids.Where(x => x.Kind == "folder").Select(x => NodeOf(st, x, u)).ToList(),
                    kids.Where(x => x.Kind == "file").Select(x => NodeOf(st, x, u)).ToList(),
                    up.In(parentId));
            }
        });

        app.MapGet("api/vault/nodes/{id:long}", (HttpContext c, long id, Store st) =>
        {
            lock (st.Gate) return NodeOf(st, Node(st, id, ServerApp.Me(c)), ServerApp.Me(c));
        });

        app.MapGet("api/vault/shared", (HttpContext c, Store st) =>
        {
            var u = ServerApp.Me(c);
            lock (st.Gate)
                return st.S.Grants.Where(g => g.Login == u.Login)
                    .Select(g => st.S.Nodes.FirstOrDefault(n => n.Id == g.NodeId)).OfType<NodeRec>()
                    .Select(n => NodeOf(st, n, u)).ToList();
        });

        app.MapPost("api/vault/folders", (HttpContext c, CreateVaultFolderRequest req, Store st) =>
        {
            var u = ServerApp.Me(c);
            var name = CleanName(req.Name);
            lock (st.Gate)
            {
                var owner = OwnerOf(st, req.ParentId, u);
                EnsureFree(st, req.ParentId, owner, name);
                var now = Store.Now();
                var n = new NodeRec { Id = st.NextId(), ParentId = req.ParentId, Kind = "folder", Name = name, Owner = owner, CreatedAt = now, UpdatedAt = now };
                st.S.Nodes.Add(n);
                st.Save();
                return Results.Json(NodeOf(st, n, u), statusCode: 201);
            }
        });

        app.MapPost("api/vault/folders/{folderId:long}/files", async (HttpContext c, long folderId, string name,
            string? title, string? description, string? phase, Store st, Uploads up) =>
        {
            var u = ServerApp.Me(c);
            name = CleanName(name);
            string owner;
            NodeRec? existing;
            lock (st.Gate)
            {
                owner = OwnerOf(st, folderId, u);
                existing = Children(st, folderId, owner).FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (existing is { Kind: "folder" }) throw new ApiFail(409, "name_taken", "есть папка с именем " + name);
            }
            var e = new Uploads.Entry
            {
                Kind = existing is null ? "file" : "version", Name = name, ParentId = folderId, NodeId = existing?.Id ?? 0,
                Actor = u.Login, Total = c.Request.ContentLength ?? -1, Phase = phase ?? "uploading", StartedAt = Store.Now(),
            };
            // Файл с тем же именем получает новую версию, иначе создаётся новый.
            var v = await Receive(c, st, up, e, title, description, () =>
            {
                var n = Children(st, folderId, owner).FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && x.Kind == "file");
                if (n is not null) return n.Id;
                var now = Store.Now();
                n = new NodeRec { Id = st.NextId(), ParentId = folderId, Kind = "file", Name = name, Owner = owner, CreatedAt = now, UpdatedAt = now };
                st.S.Nodes.Add(n);
                return n.Id;
            });
            lock (st.Gate) return Results.Json(NodeOf(st, st.S.Nodes.First(x => x.Id == v.NodeId), u), statusCode: 201);
        });

        app.MapGet("api/vault/nodes/{id:long}/versions", (HttpContext c, long id, Store st) =>
        {
            lock (st.Gate)
            {
                var n = Node(st, id, ServerApp.Me(c));
                return st.S.Versions.Where(v => v.NodeId == n.Id).OrderByDescending(v => v.Number).Select(VersionOf).ToList();
            }
        });

        app.MapPost("api/vault/nodes/{id:long}/versions", async (HttpContext c, long id, string? title, string? description,
            string? phase, Store st, Uploads up) =>
        {
            var u = ServerApp.Me(c);
            NodeRec n;
            lock (st.Gate) n = Node(st, id, u);
            if (n.Kind != "file") throw new ApiFail(400, "not_file", "версии бывают только у файлов");
            var e = new Uploads.Entry
            {
                Kind = "version", Name = n.Name, ParentId = n.ParentId, NodeId = n.Id, Actor = u.Login,
                Total = c.Request.ContentLength ?? -1, Phase = phase ?? "uploading", StartedAt = Store.Now(),
            };
            var v = await Receive(c, st, up, e, title, description, () => st.S.Nodes.Any(x => x.Id == n.Id)
                ? n.Id : throw new ApiFail(404, "not_found", "файл удалён во время загрузки"));
            return Results.Json(VersionOf(v), statusCode: 201);
        });

        app.MapGet("api/vault/versions/{id:long}/content", (HttpContext c, long id, Store st) =>
        {
            lock (st.Gate)
            {
                var v = st.S.Versions.FirstOrDefault(x => x.Id == id) ?? throw new ApiFail(404, "not_found", "нет такой версии");
                var n = Node(st, v.NodeId, ServerApp.Me(c));
                return Results.File(Blob(st, v.Id), "application/octet-stream", n.Name);
            }
        });

        app.MapPatch("api/vault/nodes/{id:long}", (HttpContext c, long id, PatchVaultNodeRequest req, Store st) =>
        {
            var u = ServerApp.Me(c);
            lock (st.Gate)
            {
                var n = Node(st, id, u);
                NotShareRoot(st, n, u);
                var name = req.Name is null ? n.Name : CleanName(req.Name);
                var parent = req.ParentId ?? n.ParentId;
                if (parent != n.ParentId)
                {
                    if (parent == 0 ? n.Owner != u.Login : Folder(st, parent, u).Owner != n.Owner)
                        throw new ApiFail(403, "forbidden", "переносить можно только внутри того же хранилища");
                    for (var p = parent == 0 ? null : st.S.Nodes.First(x => x.Id == parent); p is not null; p = Parent(st, p))
                        if (p.Id == n.Id) throw new ApiFail(400, "bad_parent", "папку нельзя перенести в саму себя");
                }
                EnsureFree(st, parent, n.Owner, name, n.Id);
                n.Name = name;
                n.ParentId = parent;
                n.UpdatedAt = Store.Now();
                st.Save();
                return NodeOf(st, n, u);
            }
        });

        app.MapDelete("api/vault/nodes/{id:long}", (HttpContext c, long id, Store st) =>
        {
            var u = ServerApp.Me(c);
            lock (st.Gate)
            {
                var n = Node(st, id, u);
                NotShareRoot(st, n, u);
                var gone = new HashSet<long> { n.Id };
                for (var grew = true; grew;)
                    grew = st.S.Nodes.Where(x => gone.Contains(x.ParentId) && !gone.Contains(x.Id)).ToList().Count(x => gone.Add(x.Id)) > 0;
                foreach (var v in st.S.Versions.Where(v => gone.Contains(v.NodeId))) File.Delete(Blob(st, v.Id));
                st.S.Versions.RemoveAll(v => gone.Contains(v.NodeId));
                st.S.Shares.RemoveAll(s => gone.Contains(s.NodeId));
                st.S.Grants.RemoveAll(g => gone.Contains(g.NodeId));
                st.S.Nodes.RemoveAll(x => gone.Contains(x.Id));
                st.Save();
                return Results.NoContent();
            }
        });

        app.MapDelete("api/vault/versions/{id:long}", (HttpContext c, long id, Store st) =>
        {
            lock (st.Gate)
            {
                var v = st.S.Versions.FirstOrDefault(x => x.Id == id) ?? throw new ApiFail(404, "not_found", "нет такой версии");
                Node(st, v.NodeId, ServerApp.Me(c));
                if (st.S.Versions.Count(x => x.NodeId == v.NodeId) == 1)
                    throw new ApiFail(409, "last_version", "последнюю версию не удалить — удалите файл");
                st.S.Versions.Remove(v);
                File.Delete(Blob(st, v.Id));
                st.Save();
                return Results.NoContent();
            }
        });

        app.MapPatch("api/vault/versions/{id:long}", (HttpContext c, long id, PatchVaultVersionRequest req, Store st) =>
        {
            lock (st.Gate)
            {
                var v = st.S.Versions.FirstOrDefault(x => x.Id == id) ?? throw new ApiFail(404, "not_found", "нет такой версии");
                Node(st, v.NodeId, ServerApp.Me(c));
                if (req.Title is not null) v.Title = req.Title;
                if (req.Description is not null) v.Description = req.Description;
                st.Save();
                return VersionOf(v);
            }
        });

        MapShares(app);
    }

    // ---- ссылки и доступы ----

    static VaultShareInfo ShareOf(ShareRec s, string? token, string url) =>
        new(s.Id, s.NodeId, s.CreatedBy, s.CreatedAt, s.RevokedAt, token, url);

    static void MapShares(WebApplication app)
    {
        app.MapGet("api/vault/nodes/{id:long}/vaultshares", (HttpContext c, long id, Store st) =>
        {
            lock (st.Gate)
            {
                var n = OwnFolder(st, id, ServerApp.Me(c));
                var s = st.S.Shares.LastOrDefault(x => x.NodeId == n.Id && x.RevokedAt is null);
                // Токен хранится только хешем: полная ссылка видна лишь при создании.
                return new VaultShareDetail(s is null ? null! : ShareOf(s, null, ""),
                    st.S.Grants.Where(g => g.NodeId == n.Id).Select(g => new VaultGrantInfo(g.Login, g.GrantedAt)).ToList());
            }
        });

        app.MapPost("api/vault/nodes/{id:long}/vaultshares", (HttpContext c, long id, Store st) =>
        {
            var u = ServerApp.Me(c);
            lock (st.Gate)
            {
                var n = OwnFolder(st, id, u);
                var now = Store.Now();
                // Одна действующая ссылка на папку: новая отменяет прежнюю.
                foreach (var old in st.S.Shares.Where(x => x.NodeId == n.Id && x.RevokedAt is null)) old.RevokedAt = now;
                var token = Store.NewSecret(24);
                var s = new ShareRec { Id = st.NextId(), NodeId = n.Id, TokenHash = Store.Hash(token), CreatedBy = u.Login, CreatedAt = now };
                st.S.Shares.Add(s);
                st.Save();
                return Results.Json(ShareOf(s, token, ServerApp.BaseUrl(c) + "/vault/accept?token=" + token), statusCode: 201);
            }
        });

        app.MapDelete("api/vaultshares/{id:long}", (HttpContext c, long id, Store st) =>
        {
            var u = ServerApp.Me(c);
            lock (st.Gate)
            {
                var s = st.S.Shares.FirstOrDefault(x => x.Id == id) ?? throw new ApiFail(404, "not_found", "нет такой ссылки");
                OwnFolder(st, s.NodeId, u);
                s.RevokedAt ??= Store.Now();
                st.Save();
                return Results.NoContent();
            }
        });

        app.MapPost("api/vaultshares/redeem", (HttpContext c, RedeemVaultShareRequest req, Store st) =>
        {
            var u = ServerApp.Me(c);
            var hash = Store.Hash((req.Token ?? "").Trim());
            lock (st.Gate)
            {
                var s = st.S.Shares.FirstOrDefault(x => x.TokenHash == hash && x.RevokedAt is null)
                        ?? throw new ApiFail(404, "share_not_found", "ссылка недействительна или отозвана");
                var n = st.S.Nodes.First(x => x.Id == s.NodeId);
                var already = n.Owner == u.Login || st.S.Grants.Any(g => g.NodeId == n.Id && g.Login == u.Login);
                if (!already)
                {
                    st.S.Grants.Add(new GrantRec { NodeId = n.Id, Login = u.Login, GrantedAt = Store.Now() });
                    st.Save();
                }
                return new RedeemVaultShareResponse(NodeOf(st, n, u), already);
            }
        });

        app.MapDelete("api/vault/nodes/{id:long}/grants/{login}", (HttpContext c, long id, string login, Store st) =>
        {
            lock (st.Gate)
            {
                var n = OwnFolder(st, id, ServerApp.Me(c));
                if (st.S.Grants.RemoveAll(g => g.NodeId == n.Id && g.Login == login) == 0)
                    throw new ApiFail(404, "not_found", "у " + login + " нет доступа");
                st.Save();
                return Results.NoContent();
            }
        });
    }
}
