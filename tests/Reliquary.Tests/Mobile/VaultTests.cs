/*
 * Exercises the vault tab, shared tab and unfinished-upload flows of the mobile shell, each test
 * with a new fixture user so folder contents do not mix. Most actions go through the bottom sheet:
 * a menu call opens shell.Sheet, Run picks an action by its exact label, and Confirm types into
 * the sheet and confirms, so the tests depend on those label texts. Phone.NextPick feeds the file
 * picker, and its Saved, Copied and Shared lists show what reached the device side.
 */
using Reliquary.Shared.ViewModels;
using Reliquary.Shared.ViewModels.Mobile;
using Xunit;

namespace Reliquary.Tests.Mobile;

[Collection(ServerFixture.Name)]
public sealed class VaultTests(ServerFixture f)
{
    static string TempFile(string name, string text)
    {
        // Each file gets its own temp folder, so the same name such as a.txt can be picked again
        // with other content.
        var p = Path.Combine(Directory.CreateTempSubdirectory("picked-").FullName, name);
        File.WriteAllText(p, text);
        return p;
    }

    /// <summary>
    /// Single fails the test if no action, or more than one, carries the label.
    /// </summary>
    static Task Run(MobileShellViewModel shell, string label) =>
        shell.Sheet!.RunActionCommand.ExecuteAsync(shell.Sheet.Actions.Single(a => a.Label == label));

    /// <summary>
    /// The sheet may stay open with an Error when the input is refused, which the refusal test
    /// reads.
    /// </summary>
    static async Task Confirm(MobileShellViewModel shell, string input)
    {
        shell.Sheet!.Input = input;
        await shell.Sheet.ConfirmCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Signs in, opens the vault tab and awaits a refresh, so Rows match the server before any
    /// assertion.
    /// </summary>
    static async Task<(MobileShellViewModel, Phone, VaultViewModel)> VaultOf(string url, string login, string token)
    {
        var (shell, phone, _) = Phone.SignedIn(url, login, token);
        await shell.StartAsync();
        shell.SelectTab(MobileTab.Vault);
        await shell.VaultTab.RefreshAsync();
        return (shell, phone, shell.Vault!);
    }

    /// <summary>
    /// Fails unless exactly one row has the name.
    /// </summary>
    static VaultRowViewModel Row(VaultViewModel v, string name) => v.Rows.Single(r => r.Node.Name == name);

    [Fact]
    public async Task Vault_tab_adds_uploads_and_works_the_row_menu_and_file_page()
    {
        var token = await f.NewUserAsync("vera");
        var (shell, phone, vault) = await VaultOf(f.Url, "vera", token);
        Assert.Equal("Хранилище", shell.Title);

        // Add menu: a new folder, then two picked files; the same name again asks and becomes version 2.
        shell.VaultTab.AddMenu();
        await Run(shell, "Новая папка");
        await Confirm(shell, "Архив");
        // A successful folder creation closes the sheet.
        Assert.Null(shell.Sheet);
        phone.NextPick = [TempFile("a.txt", "one"), TempFile("b.txt", "two")];
        shell.VaultTab.AddMenu();
        await Run(shell, "Загрузить файл");
        // The row order the test expects is the folder first, then the files by name.
        Assert.Equal(["Архив", "a.txt", "b.txt"], vault.Rows.Select(r => r.Node.Name));
        phone.NextPick = [TempFile("a.txt", "one, again")];
        shell.VaultTab.AddMenu();
        // Not awaited, because the upload stops on a question sheet; the test polls for that
        // sheet, answers it, then awaits the upload.
        var upload = Run(shell, "Загрузить файл");
        await Phone.Until(() => shell.Sheet?.Title == "Файл с таким именем уже есть", "вопрос о той же папке");
        await Confirm(shell, "вторая");
        await upload;
        // The repeated name became version 2 of the existing file.
        Assert.Equal(2, Row(vault, "a.txt").Node.CurrentVersion?.VersionNumber);

        // Row menu: download -> the save/open sheet; new version; rename; move through the folder picker.
        shell.VaultTab.RowMenu(Row(vault, "a.txt"));
        await Run(shell, "Скачать текущую версию");
        await Run(shell, "Сохранить в…");
        // Saved holds the path handed to the saver, and reading it gives the current version's
        // content.
        Assert.Equal("one, again", File.ReadAllText(Assert.Single(phone.Saved)));
        phone.NextPick = [TempFile("other-name.txt", "three")];
        shell.VaultTab.RowMenu(Row(vault, "a.txt"));
        // A picked file with another name still becomes version 3 of a.txt.
        await Run(shell, "Загрузить новую версию…");
        Assert.Equal(3, Row(vault, "a.txt").Node.CurrentVersion?.VersionNumber);
        shell.VaultTab.RowMenu(Row(vault, "b.txt"));
        await Run(shell, "Переименовать");
        await Confirm(shell, "c.txt");
        shell.VaultTab.RowMenu(Row(vault, "c.txt"));
        await Run(shell, "Переместить…");
        var picker = Assert.IsType<VaultFolderPickerPageViewModel>(shell.Nav.Current);
        await Phone.Until(() => picker.Folders.Count == 1, "папки для переноса");
        // The one folder in the picker is the one made above; entering it and picking moves c.txt
        // there, out of the root listing.
        await picker.OpenAsync(picker.Folders[0]);
        await picker.PickAsync();
        Assert.Equal("«c.txt» перемещён.", shell.Notice);
        Assert.DoesNotContain(vault.Rows, r => r.Node.Name == "c.txt");

        // Versions page: metadata saved, a version deleted.
        shell.VaultTab.RowMenu(Row(vault, "a.txt"));
        await Run(shell, "Все версии…");
        var file = Assert.IsType<VaultFilePageViewModel>(shell.Nav.Current);
        Assert.Equal("a.txt", shell.Title);
        // Versions load in the background, so the three are polled for.
        await Phone.Until(() => vault.Versions.Count == 3, "версии");
        var v1 = vault.Versions.Single(v => v.Version.VersionNumber == 1);
        v1.TitleEdit = "первая";
        // The title edit is saved and is expected back on the reloaded version 1.
        await file.SaveMetaAsync(v1);
        Assert.Equal("Сохранено.", shell.Notice);
        Assert.Equal("первая", vault.Versions.Single(v => v.Version.VersionNumber == 1).Version.Title);
        file.DeleteVersion(vault.Versions.Single(v => v.Version.VersionNumber == 1));
        await Run(shell, "Да, удалить версию");
        // After deleting version 1, versions 3 and 2 remain.
        Assert.Equal([3, 2], vault.Versions.Select(v => v.Version.VersionNumber).OrderDescending());

        // Delete from the file page with the exact name; the page closes.
        file.Delete();
        // Deletion needs the exact file name; afterwards the file page closes and only the folder
        // is left.
        await Confirm(shell, "a.txt");
        Assert.Null(shell.Nav.Current);
        Assert.Equal(["Архив"], vault.Rows.Select(r => r.Node.Name));
    }

    [Fact]
    public async Task Vault_refuses_an_empty_folder_name_and_a_wrong_delete_confirmation_on_the_sheet()
    {
        var token = await f.NewUserAsync("vlad");
        var (shell, _, vault) = await VaultOf(f.Url, "vlad", token);
        shell.VaultTab.PromptNewFolder();
        // A whitespace-only name is refused and the sheet stays open with its Error.
        await Confirm(shell, "  ");
        Assert.Equal("Введите имя папки.", shell.Sheet?.Error);
        await Confirm(shell, "Папка");
        shell.VaultTab.PromptDelete(Row(vault, "Папка"));
        // "папка" differs in case from "Папка", so the delete is refused and the row stays.
        await Confirm(shell, "папка");
        Assert.Equal("Введите точное имя для подтверждения удаления.", shell.Sheet?.Error);
        Assert.Single(vault.Rows);
    }

    [Fact]
    public async Task Vault_shares_a_folder_joins_it_receives_files_and_offers_unfinished_uploads()
    {
        var ownerToken = await f.NewUserAsync("olga");
        var (owner, phone, vault) = await VaultOf(f.Url, "olga", ownerToken);
        owner.VaultTab.PromptNewFolder();
        await Confirm(owner, "Общая");

        // Files sent from another app go to the folder picker, then into the chosen folder.
        await owner.ReceiveSharedAsync([new PickedFile(TempFile("scan.pdf", "pdf"))]);
        var picker = Assert.IsType<VaultFolderPickerPageViewModel>(owner.Nav.Current);
        Assert.Equal("Куда загрузить?", owner.Title);
        await Phone.Until(() => picker.Folders.Count == 1, "папки для загрузки");
        await picker.OpenAsync(picker.Folders[0]);
        await picker.PickAsync();
        // After the pick, the vault shows that folder, whose only row is the uploaded file.
        Assert.Equal("scan.pdf", Assert.Single(vault.Rows).Node.Name);
        owner.VaultTab.GoUp();
        // Going up reloads the root in the background, so it is polled until only the folder
        // shows.
        await Phone.Until(() => vault.Rows.Count == 1 && vault.AtRoot, "корень");

        // Share page: create, copy and share the link.
        owner.VaultTab.RowMenu(Row(vault, "Общая"));
        await Run(owner, "Поделиться этой папкой…");
        var share = Assert.IsType<VaultSharePageViewModel>(owner.Nav.Current);
        await share.Inner.CreateShareCommand.ExecuteAsync(null);
        await share.CopyLinkAsync();
        await share.ShareLinkAsync();
        // The new link is what the phone's clipboard and share sheet received.
        Assert.Equal(share.Inner.NewUrl, Assert.Single(phone.Copied));
        Assert.Equal(share.Inner.NewUrl, Assert.Single(phone.Shared));

        // Another user joins by the link and opens the shared root from the shared tab.
        var (guest, _, guestVault) = await VaultOf(f.Url, "gleb", await f.NewUserAsync("gleb"));
        guest.SelectTab(MobileTab.Shared);
        guest.SharedTab.Join();
        var join = Assert.IsType<VaultJoinPageViewModel>(guest.Nav.Current);
        // The guest joins with the full link the owner created.
        join.Inner.Input = share.Inner.NewUrl!;
        await join.Inner.JoinCommand.ExecuteAsync(null);
        Assert.Equal(MobileTab.Shared, guest.SelectedTab);
        await Phone.Until(() => guest.SharedTab.Roots?.Count == 1, "общая папка у гостя");
        await guest.SharedTab.OpenAsync(guest.SharedTab.Roots![0]);
        // Opening a shared root switches the guest to the vault tab, showing the folder's file.
        Assert.Equal(MobileTab.Vault, guest.SelectedTab);
        Assert.Equal("scan.pdf", Assert.Single(guestVault.Rows).Node.Name);

        // The owner removes the grantee and revokes the link.
        await share.Inner.LoadCommand.ExecuteAsync(null);
        share.RemoveGrant(Assert.Single(share.Inner.Grantees));
        await Run(owner, "Убрать доступ");
        Assert.Empty(share.Inner.Grantees);
        share.Revoke();
        await Run(owner, "Отозвать");
        Assert.False(share.Inner.HasActiveShare);

        // An upload the app did not finish is offered on the next start: retried, or forgotten.
        var (again, _, dir) = Phone.SignedIn(f.Url, "olga", ownerToken);
        // The entry points at a real temp file, so StartAsync offers it and a retry can read it.
        again.Pending.Add("s1", "file", 0, 0, "late.txt", TempFile("late.txt", "late"), null, null);
        await again.StartAsync();
        Assert.Equal("Загрузка не была завершена", again.Sheet?.Title);
        await Run(again, "Повторить");
        Assert.Empty(again.Pending.Items);
        await again.VaultTab.RefreshAsync();
        Assert.Contains(again.Vault!.Rows, r => r.Node.Name == "late.txt");
        // Same shape, but the path does not exist; OfferPendingUploads shows the sheet again and
        // forgetting clears the entry.
        again.Pending.Add("s1", "file", 0, 0, "lost.txt", "/nonexistent/lost.txt", null, null);
        again.OfferPendingUploads();
        await Run(again, "Забыть");
        Assert.Empty(again.Pending.Items);
    }
}
