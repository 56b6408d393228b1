/*
 * Wraps the Reliquary server's HTTP API as typed async methods on one shared HttpClient. Each
 * public method builds a relative path from escaped segments plus an optional query, then goes
 * through GetAsync, SendAsync, UploadAsync or DownloadAsync. Every response passes EnsureOkAsync,
 * which turns a non-success status into ApiException, before any JSON is parsed with
 * ReliquaryApiJson.Options. The bearer token is fixed at construction and shared by all calls
 * until Dispose. Transfers report TransferProgress: Downloading for downloads, Verifying for
 * client builds, and CloudUploading then ServerProcessing for uploads.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Reliquary.Core.Api;
using Reliquary.Core.Dto;

namespace Reliquary.Core;

/// Клиент HTTP API сервера Reliquary: JSON lowerCamelCase, токен как Bearer,
/// доверие — системное или закреплённый сертификат (Http.PinnedClient).
/// Ошибки приходят телом ApiError {error, message} и бросаются как ApiException.
public sealed class ServerClient : IDisposable
{
    /// <summary>
    /// Chunk size in bytes for both the download copy loop and the upload body loop. Each chunk
    /// produces one progress report, so an 800 KiB file gives about ten reports when reads fill the
    /// buffer.
    /// </summary>
    const int BufferSize = 81920;

    /// <summary>
    /// One HttpClient is owned by this instance and shared by every call. All paths below are
    /// relative with no leading slash, so they resolve against the client's base address.
    /// </summary>
    readonly HttpClient _http;

    /// <summary>
    /// Same as the four-argument constructor, with a null timeout.
    /// </summary>
    public ServerClient(string url, string? pat, string? pinnedCertPath) : this(url, pat, pinnedCertPath, null) { }

    public ServerClient(string url, string? pat, string? pinnedCertPath, TimeSpan? timeout)
    {
        // Trust and timeout are decided by Http.PinnedClient; this class only adds the token on
        // top.
        _http = Http.PinnedClient(url, pinnedCertPath, timeout);
        // A null or empty token leaves the Authorization header unset, so requests go out
        // anonymously. This is how the login and register calls can be made before any token
        // exists.
        if (!string.IsNullOrEmpty(pat)) _http.DefaultRequestHeaders.Authorization = Http.Bearer(pat);
    }

    /// <summary>
    /// Disposes the shared HttpClient; later calls fail with ObjectDisposedException from
    /// HttpClient.
    /// </summary>
    public void Dispose() => _http.Dispose();

    // ---- accounts ----

    public Task<LoginTokenResponse> LoginTokenAsync(string login, string password, CancellationToken ct = default)
        => SendAsync<LoginTokenResponse>(HttpMethod.Post, "api/auth/login/token", new LoginRequest(login, password), ct);

    /// <summary>
    /// Uses the untyped SendAsync, so only the status is checked and any response body is ignored.
    /// </summary>
    public Task RegisterAsync(string invite, string login, string email, string password, CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, "api/auth/register", new RegisterRequest(invite, login, email, password), ct);

    public Task<Me> MeAsync(CancellationToken ct = default) => GetAsync<Me>("api/me", ct);

    // ---- repositories ----

    public Task<IReadOnlyList<RepoInfo>> ReposAsync(CancellationToken ct = default)
        => GetAsync<IReadOnlyList<RepoInfo>>("api/repos", ct);

    /// <summary>
    /// Owner and name are escaped separately, so a name containing a slash stays one path segment;
    /// see Repo.
    /// </summary>
    public Task<RepoDetail> RepoAsync(string owner, string name, CancellationToken ct = default)
        => GetAsync<RepoDetail>(Repo(owner, name), ct);

    public Task<RepoDetail> CreateRepoAsync(CreateRepoRequest req, CancellationToken ct = default)
        => SendAsync<RepoDetail>(HttpMethod.Post, "api/repos", req, ct);

    /// <summary>
    /// A null rev drops the parameter, so the request is plain /readme.
    /// </summary>
    public Task<ReadmeResponse> ReadmeAsync(string owner, string name, string? rev, CancellationToken ct = default)
        => GetAsync<ReadmeResponse>(Repo(owner, name) + "/readme" + Query(("rev", rev)), ct);

    /// <summary>
    /// Both rev and path are optional. With both null the URL ends in /tree; with path "docs/a b"
    /// it ends in /tree?path=docs%2Fa%20b.
    /// </summary>
    public Task<TreeResponse> TreeAsync(string owner, string name, string? rev, string? path, CancellationToken ct = default)
        => GetAsync<TreeResponse>(Repo(owner, name) + "/tree" + Query(("rev", rev), ("path", path)), ct);

    /// <summary>
    /// Returns the blob as a JSON response. DownloadRawAsync is the variant that streams the file
    /// bytes to disk.
    /// </summary>
    public Task<BlobResponse> BlobAsync(string owner, string name, string? rev, string path, CancellationToken ct = default)
        => GetAsync<BlobResponse>(Repo(owner, name) + "/blob" + Query(("rev", rev), ("path", path)), ct);

    /// <summary>
    /// Streams the raw file into destPath through DownloadAsync, creating missing folders and
    /// overwriting an existing file.
    /// </summary>
    public Task DownloadRawAsync(string owner, string name, string? rev, string path, string destPath,
        IProgress<TransferProgress>? progress = null, CancellationToken ct = default)
        => DownloadAsync(Repo(owner, name) + "/raw" + Query(("rev", rev), ("path", path)), destPath, progress, ct);

    /// <summary>
    /// skip is always sent, even at 0. branch null with skip 0 gives /graph?skip=0; branch main
    /// with skip 100 gives /graph?branch=main&amp;skip=100.
    /// </summary>
    public Task<GraphResponse> GraphAsync(string owner, string name, string? branch = null, int skip = 0, CancellationToken ct = default)
        => GetAsync<GraphResponse>(Repo(owner, name) + "/graph" + Query(("branch", branch), ("skip", skip.ToString())), ct);

    public Task<IReadOnlyList<RepoBranchInfo>> BranchesAsync(string owner, string name, CancellationToken ct = default)
        => GetAsync<IReadOnlyList<RepoBranchInfo>>(Repo(owner, name) + "/branches", ct);

    public Task<IReadOnlyList<RepoTagInfo>> TagsAsync(string owner, string name, CancellationToken ct = default)
        => GetAsync<IReadOnlyList<RepoTagInfo>>(Repo(owner, name) + "/tags", ct);

    /// <summary>
    /// skip and limit are always in the query; only rev may be dropped.
    /// </summary>
    public Task<IReadOnlyList<CommitInfo>> CommitsAsync(string owner, string name, string? rev, int skip, int limit, CancellationToken ct = default)
        => GetAsync<IReadOnlyList<CommitInfo>>(Repo(owner, name) + "/commits"
            + Query(("rev", rev), ("skip", skip.ToString()), ("limit", limit.ToString())), ct);

    /// <summary>
    /// The sha is escaped as a single path segment, the same way Repo escapes names.
    /// </summary>
    public Task<CommitDetail> CommitAsync(string owner, string name, string sha, CancellationToken ct = default)
        => GetAsync<CommitDetail>(Repo(owner, name) + "/commits/" + Esc(sha), ct);

    /// <summary>
    /// Diff of one file inside the commit, chosen by the path query parameter.
    /// </summary>
    public Task<FileDiffResponse> CommitDiffAsync(string owner, string name, string sha, string path, CancellationToken ct = default)
        => GetAsync<FileDiffResponse>(Repo(owner, name) + "/commits/" + Esc(sha) + "/diff" + Query(("path", path)), ct);

    /// <summary>
    /// The search text goes out as q and is escaped, so spaces and characters such as &amp; cannot
    /// split the query string.
    /// </summary>
    public Task<SearchResponse> SearchAsync(string owner, string name, string query, string? rev = null, CancellationToken ct = default)
        => GetAsync<SearchResponse>(Repo(owner, name) + "/search" + Query(("q", query), ("rev", rev)), ct);

    // ---- issues and pulls ----

    public Task<IReadOnlyList<IssueInfo>> IssuesAsync(string owner, string name, string? state = null, CancellationToken ct = default)
        => GetAsync<IReadOnlyList<IssueInfo>>(Repo(owner, name) + "/issues" + Query(("state", state)), ct);

    /// <summary>
    /// Issue numbers are integers and are appended as they are, without escaping.
    /// </summary>
    public Task<IssueDetail> IssueAsync(string owner, string name, int number, CancellationToken ct = default)
        => GetAsync<IssueDetail>(Repo(owner, name) + "/issues/" + number, ct);

    public Task<IssueInfo> CreateIssueAsync(string owner, string name, CreateIssueRequest req, CancellationToken ct = default)
        => SendAsync<IssueInfo>(HttpMethod.Post, Repo(owner, name) + "/issues", req, ct);

    /// <summary>
    /// PATCH with the request object as JSON; null members are left out by the ignore-when-null
    /// option.
    /// </summary>
    public Task<IssueInfo> PatchIssueAsync(string owner, string name, int number, PatchIssueRequest req, CancellationToken ct = default)
        => SendAsync<IssueInfo>(HttpMethod.Patch, Repo(owner, name) + "/issues/" + number, req, ct);

    public Task<CommentInfo> CreateIssueCommentAsync(string owner, string name, int number, CreateCommentRequest req, CancellationToken ct = default)
        => SendAsync<CommentInfo>(HttpMethod.Post, Repo(owner, name) + "/issues/" + number + "/comments", req, ct);

    public Task<IReadOnlyList<PullInfo>> PullsAsync(string owner, string name, string? state = null, CancellationToken ct = default)
        => GetAsync<IReadOnlyList<PullInfo>>(Repo(owner, name) + "/pulls" + Query(("state", state)), ct);

    public Task<PullDetail> PullAsync(string owner, string name, int number, CancellationToken ct = default)
        => GetAsync<PullDetail>(Repo(owner, name) + "/pulls/" + number, ct);

    // ---- client builds ----

    public Task<ClientsManifest> ClientsManifestAsync(CancellationToken ct = default)
        => GetAsync<ClientsManifest>("api/clients", ct);

    /// Скачивает файл сборки и сверяет размер и SHA-256; файл с расхождением удаляется.
    public async Task DownloadClientFileAsync(string file, string destPath, long size, string sha256,
        IProgress<TransferProgress>? progress = null, CancellationToken ct = default)
    {
        // The file is written to destPath first and checked only afterwards, so a failed check
        // always concerns a file already on disk.
        await DownloadAsync("api/clients/" + Esc(file), destPath, progress, ct);
        // Verifying starts at 0 of the expected size before hashing begins.
        progress?.Report(new TransferProgress(TransferPhase.Verifying, 0, size));
        string actual;
        long length;
        // The read stream closes at the end of this block, before the File.Delete below, so the
        // delete does not meet an open handle.
        await using (var f = File.OpenRead(destPath))
        {
            length = f.Length;
            // Convert.ToHexString yields uppercase hex, which is why the comparison below ignores
            // case.
            actual = Convert.ToHexString(await SHA256.HashDataAsync(f, ct));
        }
        progress?.Report(new TransferProgress(TransferPhase.Verifying, length, size));
        // Both the size and the hash must match. A 1000-byte file whose hash matches is still
        // rejected when the manifest says 1024.
        if (length != size || !actual.Equals(sha256, StringComparison.OrdinalIgnoreCase))
        {
            // The mismatched file is removed before the exception, so nothing is left at destPath.
            File.Delete(destPath);
            throw new InvalidDataException($"файл {file} не совпал с манифестом: размер {length} из {size}, SHA-256 {actual}");
        }
    }

    // ---- vault ----

    public Task<VaultTreeResponse> VaultTreeAsync(long parentId, CancellationToken ct = default)
        => GetAsync<VaultTreeResponse>("api/vault/tree" + Query(("parentId", parentId.ToString())), ct);

    public Task<VaultNodeInfo> VaultNodeAsync(long nodeId, CancellationToken ct = default)
        => GetAsync<VaultNodeInfo>("api/vault/nodes/" + nodeId, ct);

    public Task<IReadOnlyList<VaultNodeInfo>> SharedWithMeAsync(CancellationToken ct = default)
        => GetAsync<IReadOnlyList<VaultNodeInfo>>("api/vault/shared", ct);

    /// <summary>
    /// Creates a folder under parentId; the name and the parent travel in the JSON body, not in the
    /// URL.
    /// </summary>
    public Task<VaultNodeInfo> CreateVaultFolderAsync(long parentId, string name, CancellationToken ct = default)
        => SendAsync<VaultNodeInfo>(HttpMethod.Post, "api/vault/folders", new CreateVaultFolderRequest(parentId, name), ct);

    public Task<IReadOnlyList<VaultVersionInfo>> VaultVersionsAsync(long nodeId, CancellationToken ct = default)
        => GetAsync<IReadOnlyList<VaultVersionInfo>>("api/vault/nodes/" + nodeId + "/versions", ct);

    /// <summary>
    /// The file name comes from source.Name. Title and description are dropped when null, while
    /// phase=uploading is always sent.
    /// </summary>
    public Task<VaultNodeInfo> UploadVaultFileAsync(long folderId, IUploadSource source, string? title = null,
        string? description = null, IProgress<TransferProgress>? progress = null, CancellationToken ct = default)
        => UploadAsync<VaultNodeInfo>("api/vault/folders/" + folderId + "/files"
            + Query(("name", source.Name), ("title", title), ("description", description), ("phase", "uploading")), source, progress, ct);

    /// <summary>
    /// Adds a version to an existing node, so unlike UploadVaultFileAsync it sends no name
    /// parameter.
    /// </summary>
    public Task<VaultVersionInfo> SaveVaultVersionAsync(long nodeId, IUploadSource source, string? title = null,
        string? description = null, IProgress<TransferProgress>? progress = null, CancellationToken ct = default)
        => UploadAsync<VaultVersionInfo>("api/vault/nodes/" + nodeId + "/versions"
            + Query(("title", title), ("description", description), ("phase", "uploading")), source, progress, ct);

    /// <summary>
    /// Convenience overload. FileUploadSource reads the file's length when it is created, so a
    /// missing file fails here before any request is made.
    /// </summary>
    public Task<VaultVersionInfo> SaveVaultVersionAsync(long nodeId, string filePath, string? title = null,
        string? description = null, IProgress<TransferProgress>? progress = null, CancellationToken ct = default)
        => SaveVaultVersionAsync(nodeId, new FileUploadSource(filePath), title, description, progress, ct);

    /// <summary>
    /// Downloads the content of one version through the streaming DownloadAsync.
    /// </summary>
    public Task DownloadVaultVersionAsync(long versionId, string destPath, IProgress<TransferProgress>? progress = null, CancellationToken ct = default)
        => DownloadAsync("api/vault/versions/" + versionId + "/content", destPath, progress, ct);

    /// <summary>
    /// Renaming and moving share one PATCH endpoint; each passes only its own named argument to
    /// PatchVaultNodeRequest.
    /// </summary>
    public Task<VaultNodeInfo> RenameVaultNodeAsync(long nodeId, string name, CancellationToken ct = default)
        => SendAsync<VaultNodeInfo>(HttpMethod.Patch, "api/vault/nodes/" + nodeId, new PatchVaultNodeRequest(Name: name), ct);

    public Task<VaultNodeInfo> MoveVaultNodeAsync(long nodeId, long parentId, CancellationToken ct = default)
        => SendAsync<VaultNodeInfo>(HttpMethod.Patch, "api/vault/nodes/" + nodeId, new PatchVaultNodeRequest(ParentId: parentId), ct);

    /// <summary>
    /// A null body means SendRawAsync attaches no content to the DELETE.
    /// </summary>
    public Task DeleteVaultNodeAsync(long nodeId, CancellationToken ct = default)
        => SendAsync(HttpMethod.Delete, "api/vault/nodes/" + nodeId, null, ct);

    public Task DeleteVaultVersionAsync(long versionId, CancellationToken ct = default)
        => SendAsync(HttpMethod.Delete, "api/vault/versions/" + versionId, null, ct);

    public Task<VaultVersionInfo> PatchVaultVersionAsync(long versionId, string? title, string? description, CancellationToken ct = default)
        => SendAsync<VaultVersionInfo>(HttpMethod.Patch, "api/vault/versions/" + versionId, new PatchVaultVersionRequest(title, description), ct);

    public Task<VaultShareDetail> VaultShareDetailAsync(long nodeId, CancellationToken ct = default)
        => GetAsync<VaultShareDetail>("api/vault/nodes/" + nodeId + "/vaultshares", ct);

    /// <summary>
    /// POST with no body; the response is read as the new VaultShareInfo.
    /// </summary>
    public Task<VaultShareInfo> CreateVaultShareAsync(long nodeId, CancellationToken ct = default)
        => SendAsync<VaultShareInfo>(HttpMethod.Post, "api/vault/nodes/" + nodeId + "/vaultshares", null, ct);

    public Task RevokeVaultShareAsync(long shareId, CancellationToken ct = default)
        => SendAsync(HttpMethod.Delete, "api/vaultshares/" + shareId, null, ct);

    /// <summary>
    /// The login is escaped as a single path segment.
    /// </summary>
    public Task RemoveVaultGrantAsync(long nodeId, string login, CancellationToken ct = default)
        => SendAsync(HttpMethod.Delete, "api/vault/nodes/" + nodeId + "/grants/" + Esc(login), null, ct);

    public Task<RedeemVaultShareResponse> AcceptVaultShareAsync(string token, CancellationToken ct = default)
        => SendAsync<RedeemVaultShareResponse>(HttpMethod.Post, "api/vaultshares/redeem", new RedeemVaultShareRequest(token), ct);

    // ---- transport ----

    static string Esc(string s) => Uri.EscapeDataString(s);

    /// <summary>
    /// Builds the repository prefix: owner "a b" with name "x" gives api/repos/a%20b/x.
    /// </summary>
    static string Repo(string owner, string name) => "api/repos/" + Esc(owner) + "/" + Esc(name);

    /// <summary>
    /// Joins the pairs whose value is not null, in the given order, escaping each value but not the
    /// key.
    /// </summary>
    static string Query(params (string Key, string? Value)[] ps)
    {
        // For example, rev null with path "src/a.cs" gives path=src%2Fa.cs. An empty string is not
        // null, so it still yields "key=".
        var parts = ps.Where(p => p.Value is not null).Select(p => p.Key + "=" + Esc(p.Value!)).ToList();
        // With no pairs left the result is an empty string, so callers can always append it.
        return parts.Count == 0 ? "" : "?" + string.Join("&", parts);
    }

    /// <summary>
    /// Default completion reads the whole body into memory before ReadAsync parses it. The response
    /// is disposed when the method returns.
    /// </summary>
    async Task<T> GetAsync<T>(string path, CancellationToken ct)
    {
        using var resp = await _http.GetAsync(path, ct);
        return await ReadAsync<T>(resp, ct);
    }

    async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        // SendRawAsync hands back the response undisposed; the using statement here takes
        // ownership of it.
        using var resp = await SendRawAsync(method, path, body, ct);
        return await ReadAsync<T>(resp, ct);
    }

    async Task SendAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var resp = await SendRawAsync(method, path, body, ct);
        await EnsureOkAsync(resp, ct);
    }

    /// <summary>
    /// Builds and sends one request. The caller owns and disposes the returned response.
    /// </summary>
    async Task<HttpResponseMessage> SendRawAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        // The request message is disposed once SendAsync completes, together with its JSON
        // content.
        using var req = new HttpRequestMessage(method, path);
        // Serializes with the body's runtime type and the camelCase API options, so every property
        // of the concrete request record is written.
        if (body is not null) req.Content = JsonContent.Create(body, body.GetType(), options: ReliquaryApiJson.Options);
        return await _http.SendAsync(req, ct);
    }

    static async Task<T> ReadAsync<T>(HttpResponseMessage resp, CancellationToken ct)
    {
        // The status is checked before parsing, so error bodies never reach the typed
        // deserializer.
        await EnsureOkAsync(resp, ct);
        return (await resp.Content.ReadFromJsonAsync<T>(ReliquaryApiJson.Options, ct))!;
    }

    static async Task EnsureOkAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        // Any 2xx status passes.
        if (resp.IsSuccessStatusCode) return;
        // The body is read as text first because it may not be JSON at all.
        var text = await resp.Content.ReadAsStringAsync(ct);
        ApiError? err = null;
        // An empty or non-JSON body throws JsonException. That exception is swallowed so that the
        // status-line fallback below is used instead.
        try { err = JsonSerializer.Deserialize<ApiError>(text, ReliquaryApiJson.Options); } catch (JsonException) { }
        // The error code comes from the body when one is present. The message falls back to the
        // status code and reason, so an HTML 502 page gives code null and message "502 Bad
        // Gateway".
        throw new ApiException(resp.StatusCode, err?.Error,
            !string.IsNullOrEmpty(err?.Message) ? err.Message : $"{(int)resp.StatusCode} {resp.ReasonPhrase}");
    }

    /// Тело уходит потоком с отчётом CloudUploading; когда отправлен последний байт —
    /// ServerProcessing, пока сервер проверяет и сохраняет.
    async Task<T> UploadAsync<T>(string path, IUploadSource source, IProgress<TransferProgress>? progress, CancellationToken ct)
    {
        // The source stream stays open until the response has been read, because the content pulls
        // from it while the request is sent.
        await using var stream = await source.OpenReadAsync(ct);
        // ProgressContent uses source.Length as the Content-Length; see TryComputeLength.
        var content = new ProgressContent(stream, source.Length, progress);
        using var req = new HttpRequestMessage(HttpMethod.Post, path) { Content = content };
        // The body is sent during this call. By the time the response arrives, the last progress
        // report was ServerProcessing.
        using var resp = await _http.SendAsync(req, ct);
        return await ReadAsync<T>(resp, ct);
    }

    async Task DownloadAsync(string path, string destPath, IProgress<TransferProgress>? progress, CancellationToken ct)
    {
        // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed to
        // disk instead of being buffered in memory.
        using var resp = await _http.GetAsync(path, HttpCompletionOption.ResponseHeadersRead, ct);
        // The status is checked before any file is created, so an error response leaves an
        // existing destPath untouched.
        await EnsureOkAsync(resp, ct);
        // Without a Content-Length header the total is -1, which TransferProgress.Percent reports
        // as -1 (unknown).
        var total = resp.Content.Headers.ContentLength ?? -1;
        // GetFullPath makes a bare file name resolve to the current directory. Missing parent
        // folders are then created.
        var dir = Path.GetDirectoryName(Path.GetFullPath(destPath));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        await using var src = await resp.Content.ReadAsStreamAsync(ct);
        // File.Create truncates an existing file at destPath.
        await using var dst = File.Create(destPath);
        var buf = new byte[BufferSize];
        long done = 0;
        // A first report at 0 lets the UI show the phase before any byte arrives.
        progress?.Report(new TransferProgress(TransferPhase.Downloading, 0, total));
        int n;
        // Copies chunk by chunk until a read returns 0. Each written chunk updates done and
        // reports progress.
        while ((n = await src.ReadAsync(buf, ct)) > 0)
        {
            await dst.WriteAsync(buf.AsMemory(0, n), ct);
            done += n;
            progress?.Report(new TransferProgress(TransferPhase.Downloading, done, total));
        }
    }

    /// <summary>
    /// HttpContent that pulls from the source stream in BufferSize chunks while HttpClient writes
    /// the request, reporting progress for each chunk.
    /// </summary>
    sealed class ProgressContent(Stream source, long length, IProgress<TransferProgress>? progress) : HttpContent
    {
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            var buf = new byte[BufferSize];
            long done = 0;
            progress?.Report(new TransferProgress(TransferPhase.CloudUploading, 0, length));
            int n;
            while ((n = await source.ReadAsync(buf)) > 0)
            {
                await stream.WriteAsync(buf.AsMemory(0, n));
                done += n;
                progress?.Report(new TransferProgress(TransferPhase.CloudUploading, done, length));
            }
            // After the last byte the phase switches to ServerProcessing with done unchanged. It
            // stays there until the response arrives.
            progress?.Report(new TransferProgress(TransferPhase.ServerProcessing, done, length));
        }

        /// <summary>
        /// A known length is advertised as Content-Length. A negative length returns false, so
        /// HttpClient sends the body without a length header, which on HTTP/1.1 means chunked
        /// encoding.
        /// </summary>
        protected override bool TryComputeLength(out long len)
        {
            len = length;
            return length >= 0;
        }
    }
}
