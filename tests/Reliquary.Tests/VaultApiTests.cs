/*
 * Exercises the vault API end to end against the shared test server. It creates folders, uploads
 * and versions a file, and watches a running upload appear in the folder tree. It then edits,
 * moves, renames and deletes. A pipe feeds one upload so the test decides when its bytes reach the
 * server, and a polling helper waits until the server reports received bytes.
 */
using System.IO.Pipelines;
using System.Net;
using System.Text;
using Reliquary.Core;
using Xunit;

namespace Reliquary.Tests;

[Collection(ServerFixture.Name)]
public sealed class VaultApiTests(ServerFixture f)
{
    /// Upload source over a given stream (the test decides when its bytes arrive).
    sealed class StreamSource(string name, long length, Stream s) : IUploadSource
    {
        public string Name => name;
        public long Length => length;
        public string? Bookmark => null;
        public Task<Stream> OpenReadAsync(CancellationToken ct = default) => Task.FromResult(s);
    }

    static StreamSource Text(string name, string text) =>
        new(name, Encoding.UTF8.GetByteCount(text), new MemoryStream(Encoding.UTF8.GetBytes(text)));

    async Task<string> DownloadAsync(ServerClient c, long versionId)
    {
        var dest = Path.Combine(f.NewDir(), "v");
        await c.DownloadVaultVersionAsync(versionId, dest);
        return File.ReadAllText(dest);
    }

    [Fact]
    public async Task Files_get_numbered_versions_and_uploads_show_while_running()
    {
        using var c = f.Client(f.Token);
        var docs = await c.CreateVaultFolderAsync(0, "Docs");
        var file = await c.UploadVaultFileAsync(docs.Id, Text("a.txt", "one"), "first", "d1");
        // "one" is three UTF-8 bytes, hence size 3; the first version is numbered 1 and credited
        // to the seeded user.
        Assert.Equal((1, "first", 3L, "alice"), (file.CurrentVersion!.VersionNumber, file.CurrentVersion.Title, file.CurrentVersion.Size, file.CurrentVersion.CreatedByLogin));

        // Half the body is sent, then the folder lists the running upload.
        var pipe = new Pipe();
        var body = Enumerable.Repeat((byte)'v', 200_000).ToArray();
        // Not awaited: the upload stays pending while it waits on the pipe for more bytes, so the
        // tree can be inspected mid-upload.
        var upload = c.SaveVaultVersionAsync(file.Id, new StreamSource("a.txt", body.Length, pipe.Reader.AsStream()), "second");
        await pipe.Writer.WriteAsync(body.AsMemory(0, 100_000));
        var running = await WaitForUploadAsync(c, docs.Id);
        Assert.Equal(("version", 200_000L, "uploading"), (running.Kind, running.Total, running.Phase));
        // The server may have read only part of the first 100,000 bytes, so any count from 1 up to
        // that is accepted.
        Assert.InRange(running.Received, 1, 100_000);
        await pipe.Writer.WriteAsync(body.AsMemory(100_000));
        // Completing the writer ends the stream so the server can finish the version.
        await pipe.Writer.CompleteAsync();
        Assert.Equal(2, (await upload).VersionNumber);
        Assert.Empty((await c.VaultTreeAsync(docs.Id)).Uploads!);

        var versions = await c.VaultVersionsAsync(file.Id);
        // Versions are listed newest first.
        Assert.Equal([2, 1], versions.Select(v => v.VersionNumber));
        Assert.Equal(200_000, (await DownloadAsync(c, versions[0].Id)).Length);
        Assert.Equal("one", await DownloadAsync(c, versions[1].Id));
        Assert.Equal("note", (await c.PatchVaultVersionAsync(versions[1].Id, null, "note")).Description);
        await c.DeleteVaultVersionAsync(versions[1].Id);

        var sub = await c.CreateVaultFolderAsync(docs.Id, "Sub");
        await c.RenameVaultNodeAsync(file.Id, "b.txt");
        Assert.Equal(sub.Id, (await c.MoveVaultNodeAsync(file.Id, sub.Id)).ParentId);
        Assert.Equal("b.txt", (await c.VaultTreeAsync(sub.Id)).Files.Single().Name);

        await c.DeleteVaultNodeAsync(docs.Id);
        Assert.DoesNotContain((await c.VaultTreeAsync(0)).Folders, x => x.Id == docs.Id);
        // The file was moved into a subfolder of the deleted folder, so fetching it now yields
        // 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Assert.ThrowsAsync<ApiException>(() => c.VaultNodeAsync(file.Id))).Status);
    }

    static async Task<Core.Dto.VaultUploadInfo> WaitForUploadAsync(ServerClient c, long folderId)
    {
        // Polls up to 100 times at 50 ms intervals, about five seconds, for an upload that has
        // received at least one byte.
        for (var i = 0; i < 100; i++)
        {
            var u = (await c.VaultTreeAsync(folderId)).Uploads?.FirstOrDefault(x => x.Received > 0);
            if (u is not null) return u;
            await Task.Delay(50);
        }
        throw new TimeoutException("загрузка не появилась в дереве");
    }
}
