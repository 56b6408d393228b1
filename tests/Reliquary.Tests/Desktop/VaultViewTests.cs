/*
 * Exercises VaultViewModel and the share dialogs directly, with no UI, against the fixture's
 * server. VaultOf gives each test a fresh config holding a new user's token. Settle waits for the
 * loads that the view model starts on its own. Tests call Settle after each step that triggers a
 * reload, so Rows, Versions and the trees are current before the assertions.
 */
using Reliquary.Core;
using Reliquary.Shared.Services;
using Reliquary.Shared.ViewModels;

namespace Reliquary.Tests.Desktop;

/// The desktop vault jobs through the view models as VaultView and its dialogs call them.
[Collection(ServerFixture.Name)]
public sealed class VaultViewTests(ServerFixture f)
{
    internal static async Task<VaultViewModel> VaultOf(ServerFixture f, string login, string token)
    {
        var dir = f.NewDir();
        // locateGit is off, since vault work needs no git.
        var svc = new AppServices(AppConfig.LoadFrom(dir), new FileSecretStore(dir), locateGit: false);
        var server = new ServerRef { Id = "s1", Url = f.Url, Name = "local" };
        svc.StoreToken(server, login, token);
        var vault = new VaultViewModel(svc, server);
        // The constructor starts loads itself; they must finish before the caller looks at Rows.
        await Settle(vault);
        return vault;
    }

    /// The loads the view model starts by itself (constructor, selection, expand) have finished.
    internal static async Task Settle(VaultViewModel v)
    {
        // Three rounds, because a finished load can start the next one (tree, then listing, then
        // versions for a selection). The 20 ms pause lets a just-triggered command begin, so the
        // next round's ExecutionTask sees it.
        for (var i = 0; i < 3; i++)
        {
            await (v.LoadTreeCommand.ExecutionTask ?? Task.CompletedTask);
            await (v.LoadCommand.ExecutionTask ?? Task.CompletedTask);
            await (v.LoadVersionsCommand.ExecutionTask ?? Task.CompletedTask);
            await Task.Delay(20);
        }
    }

    static async Task Until(Func<bool> ok, string what)
    {
        // Polls every 25 ms for up to 200 rounds, about 5 seconds, then asserts once more.
        for (var i = 0; i < 200 && !ok(); i++) await Task.Delay(25);
        Assert.True(ok(), what);
    }

    string NewFile(string name, string text)
    {
        // Each file gets its own folder, so two files with the same name can coexist.
        var p = Path.Combine(f.NewDir(), name);
        File.WriteAllText(p, text);
        return p;
    }

    /// <summary>
    /// Single throws if the name is missing or appears twice.
    /// </summary>
    static VaultRowViewModel Row(VaultViewModel v, string name) => v.Rows.Single(r => r.Node.Name == name);

    static async Task NewFolder(VaultViewModel v, string name)
    {
        v.NewFolderName = name;
        await v.CreateFolderCommand.ExecuteAsync(null);
        await Settle(v);
    }

    [Fact]
    public async Task Folders_trees_breadcrumbs_up_and_root()
    {
        var v = await VaultOf(f, "dina", await f.NewUserAsync("dina"));
        // A name of blanks creates no folder.
        await NewFolder(v, "   ");
        Assert.Empty(v.Rows);
        await NewFolder(v, "Docs");
        // Folder titles end with a slash.
        Assert.Equal("Docs/", Assert.Single(v.Rows).Title);
        v.OpenFolder(Row(v, "Docs"));
        await Settle(v);
        await NewFolder(v, "Sub");
        // PathText joins the root label and the open folders with " / ".
        Assert.Equal("Хранилище / Docs", v.PathText);
        Assert.False(v.AtRoot);

        // The tree: Docs loads its child on expand, opening Sub from the tree marks it current.
        var docs = Assert.Single(v.OwnTree);
        Assert.True(docs.IsCurrent);
        docs.IsExpanded = true;
        // Expanding starts the child load; Until waits for one real child rather than a
        // placeholder.
        await Until(() => docs.Children.Count == 1 && !docs.Children[0].IsPlaceholder, "подпапки Docs");
        v.SelectTreeNode(docs.Children[0]);
        await Settle(v);
        Assert.Equal("Хранилище / Docs / Sub", v.PathText);
        Assert.True(docs.Children[0].IsCurrent);
        Assert.False(docs.IsCurrent);

        // Going up from Sub returns to Docs, whose single row is Sub.
        v.GoUpCommand.Execute(null);
        await Settle(v);
        Assert.Equal("Sub/", Assert.Single(v.Rows).Title);
        v.GoToRootCommand.Execute(null);
        await Settle(v);
        Assert.True(v.AtRoot && v.IsRootCurrent);
        Assert.Equal("Хранилище", v.PathText);
    }

    [Fact]
    public async Task Upload_new_version_and_download_go_through_the_transfers()
    {
        var v = await VaultOf(f, "egor", await f.NewUserAsync("egor"));
        var seen = new List<string>();
        // Records the Kind of every transfer added to Active, in order.
        v.Transfers.Active.CollectionChanged += (_, e) =>
            seen.AddRange(e.NewItems?.OfType<TransferItem>().Select(t => t.Kind) ?? []);

        await v.UploadFileAsync(NewFile("a.txt", "one"));
        // "one" is 3 bytes, so the subtitle reads v1 · 3 B.
        Assert.Equal("v1 · 3 B", Row(v, "a.txt").Sub);
        // A dropped file of the same name: the conflict window's title and description go with the version.
        await v.UploadNewVersionForRowAsync(Row(v, "a.txt"), NewFile("a.txt", "second"), "вторая", "правка");
        v.SelectedRow = Row(v, "a.txt");
        await Settle(v);
        // Newest version first; a title, when present, follows the version after a dash.
        Assert.Equal(["v2 — вторая", "v1"], v.Versions.Select(x => x.Label));
        Assert.Equal("правка", v.Versions[0].DescriptionEdit);
        // "Загрузить новую версию…" for the selected file.
        await v.SaveNewVersionAsync(NewFile("other.txt", "third!"));
        await Settle(v);
        Assert.Equal(3, v.Versions.Count);

        // The selected version and a row's current version, to chosen paths.
        var dir = f.NewDir();
        v.SelectedVersion = v.Versions.Single(x => x.Version.VersionNumber == 2);
        await v.DownloadVersionAsync(Path.Combine(dir, "v2.txt"));
        // The row's current version is now v3, so this file holds "third!".
        await v.DownloadRowVersionAsync(Row(v, "a.txt"), Path.Combine(dir, "cur.txt"));
        Assert.Equal("second", File.ReadAllText(Path.Combine(dir, "v2.txt")));
        Assert.Equal("third!", File.ReadAllText(Path.Combine(dir, "cur.txt")));
        Assert.Null(v.Error);
        // Three uploads and then two downloads, in that order; Active is empty again once they are
        // done.
        Assert.Equal(["upload", "upload", "upload", "download", "download"], seen);
        Assert.Empty(v.Transfers.Active);
    }

    [Fact]
    public async Task Version_title_and_description_are_saved_and_a_version_deleted()
    {
        var v = await VaultOf(f, "fima", await f.NewUserAsync("fima"));
        await v.UploadFileAsync(NewFile("b.txt", "1"));
        // Title and description are left out here; the version gets neither.
        await v.UploadNewVersionForRowAsync(Row(v, "b.txt"), NewFile("b.txt", "22"));
        v.SelectedRow = Row(v, "b.txt");
        await Settle(v);
        v.SelectedVersion = v.Versions.Single(x => x.Version.VersionNumber == 1);
        // The surrounding spaces are trimmed on save.
        v.SelectedVersion.TitleEdit = " черновик ";
        v.SelectedVersion.DescriptionEdit = "первый";
        await v.SaveVersionMetaAsync(v.SelectedVersion);
        var v1 = v.Versions.Single(x => x.Version.VersionNumber == 1);
        Assert.Equal(("черновик", "первый"), (v1.Version.Title, v1.Version.Description));
        // The selection points at the entry in the reloaded list, not at the old object.
        Assert.Same(v1, v.SelectedVersion);

        await v.DeleteSelectedVersionCommand.ExecuteAsync(null);
        // Deleting v1 leaves only v2 and clears the selection.
        Assert.Equal(2, Assert.Single(v.Versions).Version.VersionNumber);
        Assert.False(v.HasSelectedVersion);
    }

    [Fact]
    public async Task Rows_are_renamed_moved_and_deleted_only_with_the_exact_name()
    {
        var v = await VaultOf(f, "gena", await f.NewUserAsync("gena"));
        await NewFolder(v, "Box");
        await v.UploadFileAsync(NewFile("c.txt", "c"));
        // RenameRowAsync takes the new name directly, whereas RenameSelected takes it from
        // RenameText.
        await v.RenameRowAsync(Row(v, "c.txt"), "d.txt");
        v.SelectedRow = Row(v, "Box");
        v.RenameText = "Ящик";
        await v.RenameSelectedCommand.ExecuteAsync(null);
        await Settle(v);
        Assert.Equal(["Ящик", "d.txt"], v.Rows.Select(r => r.Node.Name));

        // Move by the typed folder id (and a drop on a folder row), then back by a drop on the root button.
        var box = Row(v, "Ящик").Node.Id;
        // An id that is not a number is refused with an error, and nothing moves.
        await v.MoveRowAsync(Row(v, "d.txt"), "нет");
        Assert.Equal("Некорректный ID папки назначения.", v.Error);
        // The file moves into the folder, so only the folder remains at the root.
        await v.MoveRowAsync(Row(v, "d.txt"), box.ToString());
        Assert.Equal(["Ящик"], v.Rows.Select(r => r.Node.Name));
        v.OpenFolder(Row(v, "Ящик"));
        await Settle(v);
        // Target id 0 is the root, so the folder becomes empty.
        await v.MoveRowAsync(Row(v, "d.txt"), "0");
        Assert.Empty(v.Rows);
        v.GoToRootCommand.Execute(null);
        await Settle(v);

        // The confirmation is case-sensitive: a lower-case first letter is refused and both rows
        // stay.
        await v.DeleteRowAsync(Row(v, "Ящик"), "ящик");
        Assert.Equal("Введите точное имя для подтверждения удаления.", v.Error);
        Assert.Equal(2, v.Rows.Count);
        await v.DeleteRowAsync(Row(v, "Ящик"), "Ящик");
        await Settle(v);
        Assert.Equal(["d.txt"], v.Rows.Select(r => r.Node.Name));
        // With its only folder deleted, the own tree is empty.
        Assert.Empty(v.OwnTree);
    }

    [Fact]
    public async Task A_share_link_is_created_joined_by_a_second_login_and_revoked()
    {
        var owner = await VaultOf(f, "hana", await f.NewUserAsync("hana"));
        await NewFolder(owner, "Общая");
        owner.OpenFolder(Row(owner, "Общая"));
        await Settle(owner);
        await owner.UploadFileAsync(NewFile("note.txt", "hi"));
        Assert.True(owner.CanShareCurrentFolder);
        var share = new ShareFolderViewModel(owner.Services, owner.Server, owner.FolderId, "Общая");
        // The dialog may start its load on its own; ExecutionTask falls back to a completed task
        // if it did not.
        await (share.LoadCommand.ExecutionTask ?? Task.CompletedTask);
        Assert.False(share.HasActiveShare);
        await share.CreateShareCommand.ExecuteAsync(null);
        Assert.True(share.HasActiveShare);
        Assert.False(string.IsNullOrEmpty(share.ActiveCreatedAt));
        var url = share.NewUrl!;

        // The second login joins with the bare token; the folder appears under the shared tree.
        var guest = await VaultOf(f, "ivan", await f.NewUserAsync("ivan"));
        // Keeps what follows "token=", whose 6 characters are skipped; for "…?token=abc" this
        // gives "abc".
        var join = new JoinShareViewModel(guest.Services, guest.Server) { Input = url[(url.IndexOf("token=") + 6)..] };
        await join.JoinCommand.ExecuteAsync(null);
        Assert.Equal("Общая", join.Joined?.Name);
        // The join happens through another view model, so the vault reloads to show the new shared
        // root.
        await guest.RefreshAfterJoinAsync();
        var root = Assert.Single(guest.SharedRoots);
        Assert.Equal("hana", root.OwnerLogin);
        guest.SelectTreeNode(root);
        await Settle(guest);
        Assert.Equal("note.txt", Assert.Single(guest.Rows).Node.Name);
        Assert.True(root.IsCurrent);
        // A guest cannot share a folder it does not own.
        Assert.False(guest.CanShareCurrentFolder);
        // The row is built by hand from the joined folder; renaming it is refused with the
        // owner-only message.
        await guest.RenameRowAsync(new VaultRowViewModel(join.Joined!, "ivan"), "Моя");
        Assert.Equal("общую папку меняет только её владелец", guest.Error);

        // The owner sees the grantee and removes it, then revokes the link.
        await share.LoadCommand.ExecuteAsync(null);
        Assert.StartsWith("ivan · ", Assert.Single(share.Grantees).Label);
        // The grantee is removed by login.
        await share.RemoveGrantCommand.ExecuteAsync("ivan");
        Assert.Empty(share.Grantees);
        await share.RevokeShareCommand.ExecuteAsync(null);
        Assert.False(share.HasActiveShare);
        Assert.Null(share.NewUrl);
        // With the grant removed and the link revoked, a fresh tree load finds no shared roots.
        await guest.LoadTreeCommand.ExecuteAsync(null);
        Assert.Empty(guest.SharedRoots);
    }
}
