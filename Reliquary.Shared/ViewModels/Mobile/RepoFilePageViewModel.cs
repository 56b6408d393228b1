using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Reliquary.Core;
using Reliquary.Core.Dto;
using Reliquary.Shared.Text;

namespace Reliquary.Shared.ViewModels.Mobile;

/// <summary>
/// A file at a revision: its source (numbered, monospace) or — for Markdown — formatted. What cannot be shown — a binary file
/// or one bigger than the viewer limit, see <see cref="BlobResponse"/> — is offered as a download instead.
/// </summary>
public sealed partial class RepoFilePageViewModel : RepoPageBase
{
    [ObservableProperty]
    private BlobResponse? _blob;

    [ObservableProperty]
    private bool _showSource;

    [ObservableProperty]
    private string _text = "";

    [ObservableProperty]
    private string _numbersText = "";

    public string Rev { get; }
    public string Path { get; }
    /// <summary>
    /// Everything after the last slash; a path with no slash yields the whole path, since
    /// LastIndexOf returns -1.
    /// </summary>
    public string Name => Path[(Path.LastIndexOf('/') + 1)..];

    public ObservableCollection<MdBlock> Blocks { get; } = new();

    public RepoFilePageViewModel(MobileShellViewModel shell, RepoInfo repo, string rev, string path) : base(shell, repo)
    {
        Rev = rev;
        Path = path;
        // Loading starts from the constructor without awaiting; failures are handled inside
        // RunGuarded.
        _ = LoadCommand.ExecuteAsync(null);
    }

    public string SizeText => Blob is null ? "" : TransferFormat.Bytes(Blob.Size);

    public bool IsLoaded => Blob is not null;

    public bool NeedsDownload => Blob is not null && (Blob.Binary || Blob.TooLarge);

    /// <summary>
    /// Markdown is shown formatted only while it is readable text and the source view is off;
    /// otherwise IsTextView takes over.
    /// </summary>
    public bool IsMarkdownView => Blob is not null && Blob.IsMarkdown && !Blob.Binary && !Blob.TooLarge && !ShowSource;

    public bool IsTextView => Blob is not null && !Blob.Binary && !Blob.TooLarge && !IsMarkdownView;

    public bool CanToggleSource => Blob is not null && Blob.IsMarkdown && !Blob.Binary && !Blob.TooLarge;

    public string DownloadReason => Blob?.Binary == true
        ? "Двоичный файл — его можно только скачать."
        : Blob?.TooLarge == true
            ? "Файл больше 1 МиБ — показать его целиком нельзя, только скачать."
            : "";

    public string ToggleLabel => ShowSource ? "Показать отформатированным" : "Показать исходный текст";

    /// <summary>
    /// Switching source and formatted views changes IsMarkdownView, IsTextView and ToggleLabel,
    /// which depend on ShowSource.
    /// </summary>
    partial void OnShowSourceChanged(bool value) => NotifyViews();

    private void NotifyViews()
    {
        OnPropertyChanged(nameof(SizeText));
        OnPropertyChanged(nameof(IsLoaded));
        OnPropertyChanged(nameof(NeedsDownload));
        OnPropertyChanged(nameof(IsMarkdownView));
        OnPropertyChanged(nameof(IsTextView));
        OnPropertyChanged(nameof(CanToggleSource));
        OnPropertyChanged(nameof(DownloadReason));
        OnPropertyChanged(nameof(ToggleLabel));
    }

    [RelayCommand]
    public Task LoadAsync() => RunGuarded(async () =>
    {
        using var client = Client();
        var blob = await client.BlobAsync(Repo.OwnerLogin, Repo.Name, Rev, Path);
        Blob = blob;

        // Earlier content is cleared before the new blob is checked, so a binary or oversized file
        // leaves no stale text or blocks behind.
        Blocks.Clear();
        Text = "";
        NumbersText = "";

        if (!blob.Binary && !blob.TooLarge)
        {
            // One number per line of the normalised text, so the numbers stay on the same rows as the text on screen.
            Text = blob.Text.Replace("\r\n", "\n").TrimEnd('\n');
            // A trailing newline is trimmed first, so "a\nb\n" counts two lines and gets "1\n2";
            // an empty file still gets the number 1.
            NumbersText = string.Join("\n", Enumerable.Range(1, Text.Count(ch => ch == '\n') + 1));

            // Markdown is also prepared as blocks for the formatted view.
            if (blob.IsMarkdown)
                foreach (var block in MarkdownLite.Parse(blob.Text))
                    Blocks.Add(block);
        }

        // The derived view flags are computed properties the generator does not track, so they
        // must be raised by hand once Blob and the text are set.
        NotifyViews();
    });

    [RelayCommand]
    public void ToggleSource() => ShowSource = !ShowSource;

    /// <summary>Saves the file into the app's own downloads directory and hands it to the system.</summary>
    [RelayCommand]
    public Task DownloadAsync() => RunGuarded(async () =>
    {
        var dir = System.IO.Path.Combine(Shell.Platform.CacheDir, "downloads");
        Directory.CreateDirectory(dir);
        // Named by file name only, so files with the same name from different paths or revisions
        // overwrite one another.
        var cached = System.IO.Path.Combine(dir, Name);

        await Shell.Transfers.RunAsync("download", Name, async (progress, ct) =>
        {
            using var client = Client();
            await client.DownloadRawAsync(Repo.OwnerLogin, Repo.Name, Rev, Path, cached, progress, ct);
        });

        Shell.OfferDownloadedFile(Name, cached);
    });
}
