// Stand-in for the Reliquary server: its storage. Everything lives under the data folder —
// state.json (users, hashed tokens, invites, repo metadata, issues, pulls, vault nodes, versions,
// shares, grants), bare repos in repos/<owner>/<name>.git, vault contents in vault/<versionId>.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Reliquary.Server;

public sealed class UserRec { public long Id; public string Login = "", Email = "", PasswordHash = ""; public bool IsAdmin; }
public sealed class TokenRec { public long Id; public string Login = "", Hash = "", Prefix = "", CreatedAt = ""; }
public sealed class InviteRec { public string Code = ""; public string? UsedBy; }
public sealed class RepoRec
{
    public long Id; public string Owner = "", Name = "", Description = "", Visibility = "private", DefaultBranch = "main";
    public string CreatedAt = "", UpdatedAt = ""; public string? LastPushedAt;
}
public sealed class IssueRec
{
    public long RepoId; public int Number; public string Title = "", Body = "", State = "open", Author = "";
    public string CreatedAt = "", UpdatedAt = ""; public string? ClosedAt;
}
public sealed class CommentRec { public long Id, RepoId; public int Number; public string Author = "", Body = "", CreatedAt = ""; }
public sealed class PullRec
{
    public long RepoId; public int Number; public string Title = "", Body = "", State = "open", Author = "";
    public string Source = "", Target = "", CreatedAt = "", UpdatedAt = "";
}
public sealed class NodeRec { public long Id, ParentId; public string Kind = "folder", Name = "", Owner = "", CreatedAt = "", UpdatedAt = ""; }
public sealed class VersionRec
{
    public long Id, NodeId, Size; public int Number; public string Title = "", Description = "", CreatedAt = "", CreatedBy = "";
}
public sealed class ShareRec { public long Id, NodeId; public string TokenHash = "", CreatedBy = "", CreatedAt = ""; public string? RevokedAt; }
public sealed class GrantRec { public long NodeId; public string Login = "", GrantedAt = ""; }

public sealed class State
{
    public long NextId = 1;
    public List<UserRec> Users = [];
    public List<TokenRec> Tokens = [];
    public List<InviteRec> Invites = [];
    public List<RepoRec> Repos = [];
    public List<IssueRec> Issues = [];
    public List<CommentRec> Comments = [];
    public List<PullRec> Pulls = [];
    public List<NodeRec> Nodes = [];
    public List<VersionRec> Versions = [];
    public List<ShareRec> Shares = [];
    public List<GrantRec> Grants = [];
}

/// Одно состояние в памяти под замком Gate; Save() после каждой правки пишет state.json целиком.
public sealed class Store
{
    static readonly JsonSerializerOptions Opts = new() { IncludeFields = true, WriteIndented = true };

    public string Data { get; }
    public string ReposDir => Path.Combine(Data, "repos");
    public string VaultDir => Path.Combine(Data, "vault");
    public string ClientsDir => Path.Combine(Data, "clients");
    public object Gate { get; } = new();
    public State S { get; }

    public Store(string data)
    {
        Data = Path.GetFullPath(data);
        Directory.CreateDirectory(ReposDir);
        Directory.CreateDirectory(VaultDir);
        var file = Path.Combine(Data, "state.json");
        S = File.Exists(file) ? JsonSerializer.Deserialize<State>(File.ReadAllText(file), Opts)! : new State();
    }

    public void Save()
    {
        var file = Path.Combine(Data, "state.json");
        File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(S, Opts));
        File.Move(file + ".tmp", file, true);
    }

    public long NextId() => S.NextId++;

    public static string Now() => DateTimeOffset.UtcNow.ToString("o");

    public static string Hash(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)));

    public static string PasswordHash(string login, string password) => Hash(login + "\n" + password);

    public static string NewSecret(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    public UserRec AddUser(string login, string email, string password)
    {
        lock (Gate)
        {
            var u = new UserRec { Id = NextId(), Login = login, Email = email, PasswordHash = PasswordHash(login, password), IsAdmin = S.Users.Count == 0 };
            S.Users.Add(u);
            Save();
            return u;
        }
    }

    /// Сид из --user: создаёт пользователя или обновляет пароль существующего.
    public void SeedUser(string login, string password)
    {
        lock (Gate)
        {
            var u = S.Users.FirstOrDefault(x => x.Login == login);
            if (u is null) AddUser(login, login + "@localhost", password);
            else { u.PasswordHash = PasswordHash(login, password); Save(); }
        }
    }

    public void AddInvite(string code)
    {
        lock (Gate)
        {
            if (S.Invites.Any(i => i.Code == code)) return;
            S.Invites.Add(new InviteRec { Code = code });
            Save();
        }
    }

    /// Login by a bearer token or by the password of HTTP Basic (the credential helper's answer).
    public UserRec? UserByToken(string token)
    {
        var h = Hash(token);
        lock (Gate)
        {
            var t = S.Tokens.FirstOrDefault(x => x.Hash == h);
            return t is null ? null : S.Users.FirstOrDefault(u => u.Login == t.Login);
        }
    }
}
