using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Reliquary.Core;
using Reliquary.Core.Git;
using Reliquary.Services;
using Reliquary.Shared.Services;
using Reliquary.Shared.ViewModels;

namespace Reliquary.ViewModels;

/// <summary>
/// Область репозитория: вкладки «Проект» / «История» / «Задачи». Ничего не сохраняется промежуточно,
/// фиксация и синхронизация явные (без авто-пуша). История не грузится до первого переключения на вкладку.
/// </summary>
public sealed partial class RepoPaneViewModel : ViewModelBase
{
    private readonly AppServices _svc;
    private readonly GitRepo _repo;
    private readonly CloneRef _clone;

    public string Title => _clone.OwnerLogin + "/" + _clone.Name;
    public string Dir => _clone.Path;

    /// <summary>Папки репозитория уже нет (удалена — отдельно или всем пакетом). Следующее действие
    /// не доходит до git; проверку делает <see cref="RepoPresent"/>.</summary>
    private bool _gone;
    private readonly Action _onGone;

    /// <summary>Есть ли папка репозитория; если исчезла — сигнализирует наружу <i>один раз</i>,
    /// повторные действия просто ничего не делают.</summary>
    private bool RepoPresent()
    {
        if (Directory.Exists(_clone.Path)) return true;
        // The flag makes the callback fire at most once per pane, even if several actions notice
        // the missing folder.
        if (!_gone) { _gone = true; _onGone?.Invoke(); }
        return false;
    }

    public RepoPaneViewModel(AppServices svc, CloneRef clone, Action onGone = null)
    {
        _svc = svc;
        _clone = clone;
        _onGone = onGone;
        // Construction fails without a git executable, so every later member may rely on _repo
        // being set.
        if (svc.Git == null) throw new InvalidOperationException(svc.GitError ?? "git не найден");
        _repo = new GitRepo(svc.Git, clone.Path);
    }

    // ---------- ПРОЕКТ ----------

    public ObservableCollection<FileRowViewModel> Changes { get; } = new();

    /// <summary>Расхождение с сервером: подписи кнопки синхронизации считаются вместе с остальным статусом,
    /// локальные расхождения показываются сразу.</summary>
    [ObservableProperty] private int _ahead;   // локально есть, на сервере нет
    [ObservableProperty] private int _behind;  // на сервере есть, локально нет
    [ObservableProperty] private bool _detached; // отделённая HEAD: ветки нет — ни толкать, ни «синхронизировать» с нею нечего
    [ObservableProperty] private bool _noUpstream; // локальная ветка есть, на сервере её нет: окно прочитывалось как «всё синхронизировано»

    public string SyncLabel
    {
        get
        {
            if (Detached) return "Отделённая HEAD";
            // Ветки нет на сервере: кнопка предлагает её опубликовать.
            if (NoUpstream) return "Опубликовать ветку";
            if (Ahead <= 0 && Behind <= 0) return "Получить изменения"; // синхронизировано — кнопка ради проверки
            if (Ahead <= 0) return $"Получить ({Behind})";
            if (Behind <= 0) return $"Отправить ({Ahead})";
            return "Синхронизировать";  // разошлись — нужна ручная сшивка
        }
    }

    /// <summary>Иконка того же смысла, что подпись, — значение читается без обращения к слову.</summary>
    public string SyncIcon
    {
        get
        {
            if (Detached) return "IcoBranch";
            if (NoUpstream) return "IcoPublish";
            if (Ahead <= 0 && Behind <= 0) return "IcoSync";
            if (Ahead <= 0) return "IcoDown";
            if (Behind <= 0) return "IcoUp";
            return "IcoSwap";
        }
    }

    public string SyncSub
    {
        get
        {
            if (Ahead <= 0 && Behind <= 0) return "нет расхождений";
            if (Ahead <= 0) return $"на сервере новее на {Behind}";
            if (Behind <= 0) return $"локально впереди на {Ahead}";
            return $"↑{Ahead} ↓{Behind}";
        }
    }
    [ObservableProperty] private FileRowViewModel _selectedFile;
    [ObservableProperty] private string _branch = "";

    private readonly HashSet<string> _unchecked = new();
    private bool _suppressDiffReload;

    public bool HasChanges => Changes.Count > 0;
    public int CheckedCount => Changes.Count(c => c.IsChecked);

    /// <summary>Правая область: какую вкладку показать, решает текущий выбор слева.
    /// 0 — Проект, 1 — История, 2 — Задачи.</summary>
    [ObservableProperty] private int _activeTab;

    partial void OnActiveTabChanged(int value) => RaisePane();

    public bool ShowDiff => ActiveTab == 0 && SelectedFile != null;
    public bool ShowCard => ActiveTab == 1 && SelectedCommit != null;
    public bool ShowIssue => ActiveTab == 2 && SelectedIssue != null;
    /// <summary>Ничего не выбрано в текущем разделе — сама вкладка решает, что тут сказать.</summary>
    public bool PaneEmpty => !ShowDiff && !ShowCard && !ShowIssue;
    public bool PaneHeaderVisible => ShowDiff;
    public string PaneHeader => SelectedFile?.Path ?? "";
    public string PaneEmptyText => ActiveTab switch
    {
        1 => "Выберите коммит слева, чтобы увидеть его содержимое.",
        2 => "Выберите задачу слева, чтобы увидеть её содержимое.",
        _ => "Выберите файл слева, чтобы увидеть изменения.",
    };

    private void RaisePane()
    {
        OnPropertyChanged(nameof(ShowDiff));
        OnPropertyChanged(nameof(ShowCard));
        OnPropertyChanged(nameof(ShowIssue));
        OnPropertyChanged(nameof(PaneEmpty));
        OnPropertyChanged(nameof(PaneHeaderVisible));
        OnPropertyChanged(nameof(PaneHeader));
        OnPropertyChanged(nameof(PaneEmptyText));
    }
    [ObservableProperty] private string _diffText = "";
    /// <summary>Тот же дифф, но построчно с именем вида, чтобы клиенту не строить разметку самому.
    /// Вид — строчными именами («add»/«del»/«meta»/«»), без Avalonia.Controls в модели представления.</summary>
    public ObservableCollection<DiffLine> DiffLines { get; } = new();

    partial void OnSelectedFileChanged(FileRowViewModel value)
    {
        RaisePane();
        if (!_suppressDiffReload) _ = LoadDiffCommand.ExecuteAsync(null);
    }

    private void OnRowToggled(FileRowViewModel row)
    {
        if (row.IsChecked) _unchecked.Remove(row.Path);
        else _unchecked.Add(row.Path);
        // During a bulk toggle, each row still updates _unchecked, but the commit state is raised
        // once by the caller afterwards.
        if (_bulkToggle) return; // «все»/«снять все» раздувает вызов на каждом, пересчёт — один на пачке
        RaiseCommitState();
    }

    private void RaiseCommitState()
    {
        OnPropertyChanged(nameof(CheckedCount));
        OnPropertyChanged(nameof(CanCommit));
        OnPropertyChanged(nameof(CommitButtonText));
    }

    /// <summary>Пакетное переключение флагов: пересчёт состояния фиксации нужен один — когда всё переключено,
    /// а не на каждом файле.</summary>
    private bool _bulkToggle;
    private IgnoreTemplate _ignoreTemplate;
    private string _dismissedIgnore;
    [ObservableProperty] private string _ignoreSuggestion;

    /// <summary>Скрыть подсказку на текущий набор файлов.</summary>
    [RelayCommand]
    public void DismissIgnoreSuggestion()
    {
        _dismissedIgnore = _ignoreTemplate?.Id;
        _ignoreTemplate = null;
        IgnoreSuggestion = null;
    }

    /// <summary>Записать предложенные шаблоном игнорируемые пути в это репо
    /// и перечитать статус — такие файлы уходят из списка.</summary>
    [RelayCommand]
    public Task ApplyIgnoreTemplateAsync() => RunGuarded(async () =>
    {
        if (_ignoreTemplate == null || !RepoPresent()) return;
        IgnoreTemplates.Apply(_clone.Path, _ignoreTemplate);
        _ignoreTemplate = null;
        IgnoreSuggestion = null;
        _unchecked.Clear();
        await RefreshInner();
    });

    public bool CanCommit => CheckedCount > 0 && Summary.Trim().Length > 0 && !Busy;

    public string CommitButtonText
    {
        get
        {
            var n = CheckedCount;
            var b = string.IsNullOrEmpty(Branch) ? "ветку" : Branch;
            return n == 0 ? $"Зафиксировать в {b}" : $"Зафиксировать {n} {PluralFiles(n)} в {b}";
        }
    }

    private static string PluralFiles(int n)
    {
        // Russian plural rule: 11–20 after mod 100 always take "файлов", so 11, 12 and 111 are
        // "файлов", while 21 is "файл", 22 is "файла" and 25 is "файлов".
        var m = n % 100;
        if (m is >= 11 and <= 20) return "файлов";
        return (n % 10) switch { 1 => "файл", >= 2 and <= 4 => "файла", _ => "файлов" };
    }

    /// <summary>Личность коммитера: логин на сервере репо и локальный <c>login@host</c>.</summary>
    private (string name, string email) Committer()
    {
        var server = _svc.Config.Servers.FirstOrDefault(s => s.Id == _clone.ServerId);
        var name = server?.Login;
        // With no login on the server entry, the clone owner's login is used as the committer
        // name.
        if (string.IsNullOrEmpty(name)) name = _clone.OwnerLogin;
        var host = "localhost";
        // When the server entry is missing or its URL does not parse, the email host falls back to
        // "localhost", e.g. "alice@localhost".
        if (server != null && Uri.TryCreate(server.Url, UriKind.Absolute, out var u)) host = u.Host;
        return (name, name + "@" + host);
    }

    /// <summary>Первая буква имени — аватарная пилюля шапки: без сети её не взять, имени достаточно.</summary>
    public string AuthorInitials
    {
        get
        {
            var (name, _) = Committer();
            // An empty name gives "?" so the avatar is never blank.
            return string.IsNullOrEmpty(name) ? "?" : name.Substring(0, 1).ToUpperInvariant();
        }
    }

    [RelayCommand]
    public Task RefreshAsync() => RunGuarded(RefreshInner);

    [RelayCommand]
    public Task RefreshNowAsync() => RunGuarded(async () =>
    {
        await RefreshInner();
        await FetchAndRestatus(surface: true);
    });

    /// <summary>Внешние правки (git в консоли, фетч другим приложением) видны тихо, без флага «занято».</summary>
    public async Task AutoRefreshAsync()
    {
        if (Busy || !RepoPresent()) return;
        // The background refresh swallows exceptions, so a transient git failure does not raise an
        // error from the timer.
        try { await RefreshInner(); } catch { /* фоновая попытка не шумит */ }
        // The silent fetch runs at most once per 45 seconds. The time is recorded even when the
        // fetch fails, so an unreachable server is not retried on every tick.
        if (DateTime.UtcNow - _lastFetchUtc > TimeSpan.FromSeconds(45))
            await FetchAndRestatus(surface: false);
    }

    /// <summary>Свежесть удалённого — фоновый <c>fetch</c>, статус от него; редкие попытки, чтобы не душить сервер.</summary>
    private async Task FetchAndRestatus(bool surface)
    {
        if (!RepoPresent()) return;
        try
        {
            var res = await _repo.FetchAsync(_ => { });
            _lastFetchUtc = DateTime.UtcNow;
            if (!res.Ok) { if (surface) SyncLine = "не удалось связаться с сервером"; return; }
            var st = await _repo.StatusAsync();
            Ahead = st.Ahead; Behind = st.Behind;
            Detached = st.Detached;
            // A missing upstream counts only with a branch checked out; a detached HEAD never
            // shows "publish".
            NoUpstream = !st.Detached && st.Upstream == null;
            RaiseSyncChanged();
        }
        catch (Exception ex) { if (surface) SyncLine = ex.Message; }
    }

    /// <summary>Можно ли прочесть входящие кнопкой «Синхронизировать» (не светится у отделённой HEAD — тянуть в неё нечего).</summary>
    public bool HasIncoming => Behind > 0 && !Detached;

    private DateTime _lastFetchUtc = DateTime.MinValue;
    /// <summary>
    /// The starting value cannot equal any joined signature, including the empty one, so the first
    /// refresh always builds the list even when there are no changes.
    /// </summary>
    private string _changesSig = "\x00";              // сигнатура списка изменений последнего применения

    private async Task RefreshInner()
    {
        if (!RepoPresent()) return;
        var st = await _repo.StatusAsync();
        // Detached HEAD is labelled "HEAD" so the commit button names no branch that does not
        // exist.
        Branch = st.Detached ? "HEAD" : st.Branch;       // отделённая HEAD поверх хэша — подпись «HEAD», не хэш
        Detached = st.Detached;
        NoUpstream = !st.Detached && st.Upstream == null;
        Ahead = st.Ahead; Behind = st.Behind;
        RaiseSyncChanged();

        // В «Проекте» — всё «как сейчас»: и проиндексированное, и ещё не внесённое, и новые неотслеживаемые.
        var merged = new Dictionary<string, FileChange>();
        // Staged entries are written first and the other two lists only add paths not already
        // present, so for a path that is both staged and modified in the worktree the staged entry
        // wins.
        foreach (var c in st.Staged) merged[c.Path] = c;
        foreach (var c in st.Unstaged) merged.TryAdd(c.Path, c);
        foreach (var c in st.Untracked) merged.TryAdd(c.Path, c);

        // Сигнатура показанного списка: файлы и их черты. Авто-обновление вызывает это почти непрерывно,
        // а Changes.Clear() роняет ListBox.SelectedItem в null одновременно с очисткой диффа.
        // Идентичный список — выбор на месте, дифф тоже.
        var files = merged.Values.OrderBy(c => c.Path, StringComparer.Ordinal).ToList();
        // Example: a modified file "src/a.cs" with X='M' and Y=' ' gives "src/a.cs|M |" followed
        // by its Kind. Any change in a path, either status letter or the kind forces a rebuild.
        var sig = string.Join("\n", files.Select(c => $"{c.Path}|{c.X}{c.Y}|{c.Kind}"));

        // Авто-игнор: подсказка показывается, пока пользователь не скрыл её на этот набор.
        var tmpl = IgnoreTemplates.Detect(_clone.Path, files.Select(c => c.Path));
        // A template hidden by the user stays hidden only while the same template id is detected;
        // a different template shows its suggestion again.
        if (tmpl != null && tmpl.Id != _dismissedIgnore) { _ignoreTemplate = tmpl; IgnoreSuggestion = tmpl.Suggestion; }
        else { _ignoreTemplate = null; IgnoreSuggestion = null; }

        if (sig != _changesSig)
        {
            // The signature is taken before the rows are rebuilt, so a throw while adding rows
            // still marks this list as applied; the next identical status then skips the rebuild.
            _changesSig = sig;
            var keepSel = SelectedFile?.Path;
            // Clearing the rows drops the selection to null and re-selecting fires
            // OnSelectedFileChanged; the flag stops those changes from each starting a diff load,
            // and the single load happens after the block.
            _suppressDiffReload = true;
            Changes.Clear();
            foreach (var c in files)
                Changes.Add(new FileRowViewModel(c, !_unchecked.Contains(c.Path), OnRowToggled));
            // Unchecked paths that left the status are dropped here, after the rows are built, so
            // a file that disappears and later comes back starts out checked again.
            _unchecked.RemoveWhere(p => !merged.ContainsKey(p));
            OnPropertyChanged(nameof(HasChanges));
            OnPropertyChanged(nameof(CheckedCount));
            OnPropertyChanged(nameof(CanCommit));
            OnPropertyChanged(nameof(CommitButtonText));
            // The previous selection is found again by path, because the row objects are new; if
            // the file is gone, the first row is taken instead.
            if (keepSel != null) SelectedFile = Changes.FirstOrDefault(r => r.Path == keepSel);
            if (SelectedFile == null && Changes.Count > 0) SelectedFile = Changes[0];
            _suppressDiffReload = false;
        }

        // The diff is reloaded even when the list is unchanged, because a file's content can
        // change without its status letters changing; LoadDiffCore skips the rebuild when the text
        // is identical.
        if (SelectedFile != null) await LoadDiffInner();
        else { DiffLines.Clear(); DiffText = ""; }

        // History and branches are reloaded only after their tabs have been opened once; until
        // then the refresh stays with the status only.
        if (_historyLoaded) await LoadHistoryInner();
        if (_branchesLoaded) await LoadBranchesInner();
    }

    private void RaiseSyncChanged()
    {
        OnPropertyChanged(nameof(SyncLabel));
        OnPropertyChanged(nameof(SyncIcon));
        OnPropertyChanged(nameof(SyncSub));
        OnPropertyChanged(nameof(HasIncoming));
        OnPropertyChanged(nameof(CommitButtonText));
    }

    [RelayCommand]
    public Task LoadDiffAsync() => RunGuarded(LoadDiffInner);

    /// <summary>Очередь на дифф: смена выбора иначе гоняет несколько загрузок сразу;
    /// они идут по одной, последний запрошенный выбор побеждает.</summary>
    private readonly SemaphoreSlim _diffGate = new(1, 1);

    private async Task LoadDiffInner()
    {
        // The gate lets one load run at a time. Each load reads SelectedFile when it starts and
        // drops its result if the selection has moved on, so the last selection is what gets
        // shown.
        await _diffGate.WaitAsync();
        try { await LoadDiffCore(); }
        finally { _diffGate.Release(); }
    }

    private async Task LoadDiffCore()
    {
        var sel = SelectedFile;
        if (sel == null || !RepoPresent()) { DiffLines.Clear(); DiffText = ""; return; }
        var full = Path.Combine(_clone.Path, sel.Path);
        // Папка ≠ файл: `git diff --no-index` на каталоге падает фатально («is a directory: cannot
        // compare with file after recursing»). Для новой папки показывается её сводка.
        // Обход тяжёлой папки может занять секунды, поэтому он идёт в отдельной задаче.
        if (sel.Untracked && Directory.Exists(full))
        {
            var (count, bytes, sample, capped) = await Task.Run(() => FolderSummary(full));
            // The summary ran off the UI thread; if the selection changed meanwhile, this result
            // is for a row that is no longer shown and is discarded.
            if (SelectedFile?.Path != sel.Path) return; // успел смениться
            var head = $"Новая папка «{sel.Path}»: {count} {PluralFiles(count)}, {TransferFormat.Bytes(bytes)}"
                     + (capped ? " (посчитаны первые 50 000)" : "");
            // The header holds the count and size, so an equal header means the same summary and
            // the lines are left alone.
            if (head == DiffText && DiffLines.Count > 0) return; // пересчёт дал тот же ответ
            DiffLines.Clear();
            DiffLines.Add(new DiffLine("meta", head));
            DiffLines.Add(new DiffLine("", " "));
            foreach (var p in sample) DiffLines.Add(new DiffLine("add", "+ " + p));
            if (count > sample.Count) DiffLines.Add(new DiffLine("", $"… и ещё {count - sample.Count}"));
            DiffText = head;
            return;
        }
        var diff = await _repo.WorkingDiffAsync(sel.Path, sel.Untracked);
        if (SelectedFile?.Path != sel.Path) return; // успел смениться
        // Авто-обновление зовёт метод на каждом ударе интервала — тот же дифф не пересобирается.
        if (diff == DiffText && DiffLines.Count > 0) return;
        DiffLines.Clear();
        var inHunk = false;
        // Carriage returns are stripped so CRLF diffs split cleanly on '\n'. Empty lines become a
        // single space, so the row keeps its height.
        foreach (var ln in diff.Replace("\r", "").Split('\n'))
        {
            // From a hunk's "@@" on, a removed "-- x" or an added "++ x" is content, not a header.
            inHunk = ln.StartsWith("@@") || (inHunk && !ln.StartsWith("diff "));
            DiffLines.Add(new DiffLine(Classify(ln, inHunk), ln.Length == 0 ? " " : ln));
        }
        DiffText = diff;
    }

    /// <summary>Сколько файлов внутри новой, не зафиксированной папки, сколько они весят, первые имена и
    /// прерван ли счёт: обход останавливается на пятидесяти тысячах файлов.</summary>
    internal static (int Count, long Bytes, List<string> Sample, bool Capped) FolderSummary(string dir)
    {
        int n = 0;
        long bytes = 0;
        var sample = new List<string>(100);
        var opts = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None };
        try
        {
            foreach (var f in Directory.EnumerateFiles(dir, "*", opts))
            {
                n++;
                // A file that vanishes or cannot be read during the walk still counts; its size is
                // simply left out.
                try { bytes += new FileInfo(f).Length; } catch { }
                if (sample.Count < 100) sample.Add(Path.GetRelativePath(dir, f).Replace('\\', '/'));
                // The walk stops at the 50 000th file, and Capped tells the header that the count
                // and size are lower bounds.
                if (n >= 50000) return (n, bytes, sample, true);
            }
        }
        catch { }
        return (n, bytes, sample, false);
    }

    /// <summary>Вид строки диффа: служебная, добавленная, удалённая или обычная.</summary>
    private static string Classify(string ln, bool inHunk)
    {
        // The header prefixes are checked before the single '+' and '-' tests; otherwise "+++" and
        // "---" lines would be classed as an added or deleted line.
        if (ln.StartsWith("@@") || (!inHunk && (ln.StartsWith("+++") || ln.StartsWith("---") || ln.StartsWith("diff ")
            || ln.StartsWith("index ") || ln.StartsWith("new file") || ln.StartsWith("deleted file")
            || ln.StartsWith("rename ") || ln.StartsWith("similarity ")))) return "meta";
        if (ln.StartsWith('+')) return "add";
        if (ln.StartsWith('-')) return "del";
        return "";
    }

    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private string _details = "";

    partial void OnSummaryChanged(string value) => OnPropertyChanged(nameof(CanCommit));

    [RelayCommand]
    public void CheckAll()
    {
        _bulkToggle = true;
        try { foreach (var c in Changes) c.IsChecked = true; }
        finally { _bulkToggle = false; }
        RaiseCommitState();
    }

    [RelayCommand]
    public void UncheckAll()
    {
        _bulkToggle = true;
        try { foreach (var c in Changes) c.IsChecked = false; }
        finally { _bulkToggle = false; }
        RaiseCommitState();
    }

    [RelayCommand]
    public Task CommitAsync() => RunGuarded(async () =>
    {
        if (!RepoPresent()) return;
        var picked = Changes.Where(c => c.IsChecked).ToList();
        if (picked.Count == 0) throw new InvalidOperationException("не выбрано ни одного файла");
        if (Summary.Trim().Length == 0) throw new InvalidOperationException("нужно краткое описание");
        // When every listed file is picked, the repository gets the everything flag so it can
        // commit the whole tree instead of a path list.
        var everything = picked.Count == Changes.Count;
        // Переименование несёт исходный путь парой: без него исходный файл не попадает в фиксацию.
        var paths = new List<string>(picked.Count);
        foreach (var c in picked)
        {
            paths.Add(c.Path);
            // For a rename, both the new path and the original path are passed; with only the new
            // path, the deletion of the old one would be left out of the commit.
            if (c.Change.OrigPath is { } orig) paths.Add(orig);
        }
        var (committerName, committerEmail) = Committer();
        // Summary and details are captured before the transfer so edits typed while it runs do not
        // change the commit message.
        var summary = Summary.Trim();
        var details = Details;
        var what = $"{picked.Count} {PluralFiles(picked.Count)}";
        await _svc.Transfers.RunItemAsync("git", Title, async (item, ct) =>
        {
            item.Label = "Коммит в «" + Title + "»";
            item.ReportStage("подготовка", -1, what);
            // Stage callbacks come from the git process, so they are marshalled to the UI thread
            // before the transfer item is touched.
            await _repo.CommitSelectiveAsync(paths, everything, summary, details, committerName, committerEmail, stage => UiThread.Run(() => item.ReportStage(stage, -1, what)), ct);
        });

        Summary = "";
        Details = "";
        _unchecked.Clear();
        await RefreshAsync();
    });

    [ObservableProperty] private string _syncLine = "";

    [RelayCommand]
    public Task SyncAsync() => RunGuarded(async () =>
    {
        if (!RepoPresent()) return;
        SyncLine = "";
        await _svc.Transfers.RunItemAsync("git", Title, async (item, ct) =>
        {
            void Progress(string l) => UiThread.Run(() =>
            {
                if (GitProgress.TryParse(l, out var p)) item.ReportStage(p.Label, p.Percent, p.Detail);
                else if (l.Length > 0) SyncLine = l; // «Everything up-to-date» и подобное без числа — в строку диалога
            });
            item.Label = "Синхронизация «" + Title + "»";
            item.ReportStage("получение с сервера", -1);
            var f = await _repo.FetchAsync(Progress, ct);
            if (!f.Ok) throw new InvalidOperationException(f.Stderr.Trim());
            var st = await _repo.StatusAsync(ct);
            // With a detached HEAD, the fetch still runs but nothing is pushed or pulled.
            if (st.Detached) return; // отделённая HEAD: ветки нет — толкать и тянуть в неё нечего
            // Diverged branches are reported as an error before any push, because pushing would be
            // rejected and pulling would need a merge.
            if (st.Upstream != null && st.Ahead > 0 && st.Behind > 0)
                throw new InvalidOperationException(
                    $"Ветки разошлись: локально +{st.Ahead}, на сервере +{st.Behind}. " +
                    "Автоматическое слияние здесь не делается — разрешите вручную (git pull/merge в терминале) и повторите.");
            // A branch without an upstream is pushed under its own name to publish it; otherwise a
            // push happens only when there are local commits.
            if (st.Upstream == null || st.Ahead > 0)
            {
                item.Label = "Отправка «" + Title + "» на сервер";
                item.ReportStage("подготовка объектов", -1, st.Ahead > 0 ? $"{st.Ahead} {PluralCommits(st.Ahead)}" : "");
                var r = await _repo.PushAsync(Progress, st.Upstream == null ? st.Branch : null, ct);
                if (!r.Ok) throw new InvalidOperationException(r.Stderr.Trim());
            }
            // Behind is from the status taken before the push, so a publish or push followed by a
            // pull only happens when Ahead was 0; the diverged case was rejected above.
            if (st.Behind > 0)
            {
                item.Label = "Получение «" + Title + "» с сервера";
                item.ReportStage("получение с сервера", -1, $"{st.Behind} {PluralCommits(st.Behind)}");
                var r = await _repo.PullAsync(Progress, ct);
                if (!r.Ok) throw new InvalidOperationException(r.Stderr.Trim());
            }
        });
        await RefreshAsync();
    });

    private static string PluralCommits(int n)
    {
        // Same rule as PluralFiles: 1 or 21 → "коммит", 3 → "коммита", 12 → "коммитов".
        var m = n % 100;
        if (m is >= 11 and <= 20) return "коммитов";
        return (n % 10) switch { 1 => "коммит", >= 2 and <= 4 => "коммита", _ => "коммитов" };
    }

    // ---------- ИСТОРИЯ ----------

    public ObservableCollection<CommitRowViewModel> History { get; } = new();
    [ObservableProperty] private CommitGraphResult _graph;
    [ObservableProperty] private bool _historyAllBranches = true;
    [ObservableProperty] private bool _historyHasOlder;
    [ObservableProperty] private CommitRowViewModel _selectedCommit;
    [ObservableProperty] private string _commitCardText = "";

    private bool _historyLoaded;
    private string _historySig = "";
    private string _cardSha = "";

    partial void OnHistoryAllBranchesChanged(bool value) => _ = LoadHistoryCommand.ExecuteAsync(null);

    partial void OnSelectedCommitChanged(CommitRowViewModel value)
    {
        RaisePane();
        _ = LoadCommitCardCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    public Task LoadHistoryAsync() => RunGuarded(LoadHistoryInner);

    private async Task LoadHistoryInner()
    {
        if (!RepoPresent()) return;
        var g = await _repo.GraphAsync(HistoryAllBranches);
        // Nodes are ordered by X descending, then by Y, before the signature is built, so the same
        // graph always gives the same signature.
        var sorted = g.Nodes.OrderByDescending(n => n.X).ThenBy(n => n.Y).ToList();
        _historyLoaded = true;

        // Лента перечитывается каждые несколько секунд: список почти всегда один и тот же.
        // Пересобирать CommitRowViewModel — это новые объекты в привязках; если карта коммитов не изменилась — оставляем прежние.
        var sig = string.Join("\n", sorted.Select(n => n.Sha + "|" + string.Join(",", n.BranchTips))) + "|older=" + g.HasOlder;
        // The count check adds to the signature, which already covers the shas, tips and the older
        // flag; when both match, the row objects and selection stay as they are.
        if (sig == _historySig && History.Count == sorted.Count) return;
        Graph = new CommitGraphResult(sorted, g.Edges, g.Lanes, g.HasOlder);
        HistoryHasOlder = g.HasOlder;
        var keepSha = SelectedCommit?.Sha;
        History.Clear();
        foreach (var n in sorted) History.Add(new CommitRowViewModel(n));
        // If the selected commit is no longer in the graph, the selection becomes null and the
        // card pane is hidden.
        if (keepSha != null) SelectedCommit = History.FirstOrDefault(r => r.Sha == keepSha);
        _historySig = sig;
    }

    [RelayCommand]
    public Task LoadCommitCardAsync() => RunGuarded(async () =>
    {
        var sel = SelectedCommit;
        if (sel == null || !RepoPresent()) { CommitCardText = ""; _cardSha = ""; return; }
        // Cards are cached by sha; a repeat load of the same commit is skipped until another
        // commit has been loaded.
        if (sel.Sha == _cardSha) return; // авто-обновление: та же карта — не перестраивать секции с нуля
        var card = await _repo.CommitCardAsync(sel.Sha);
        var sb = new StringBuilder();
        var c = card.Commit;
        sb.Append("commit ").Append(c.Sha).Append('\n');
        sb.Append("Автор:  ").Append(c.AuthorName).Append(" <").Append(c.AuthorEmail).Append(">\n");
        sb.Append("Дата:   ").Append(c.AuthorTime.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss")).Append('\n');
        // Parent hashes in the merge line are cut to nine characters.
        if (card.IsMerge) sb.Append("Слияние: ").Append(string.Join(' ', c.Parents.Select(p => p.Length > 9 ? p[..9] : p))).Append('\n');
        sb.Append('\n').Append(c.Subject).Append('\n');
        if (c.Body.Trim().Length > 0) sb.Append('\n').Append(c.Body.TrimEnd()).Append('\n');
        sb.Append('\n');
        foreach (var f in card.Files)
        {
            string st = f.Status switch
            {
                'A' => "добавлен",
                'D' => "удалён",
                'M' => "изменён",
                'R' => "переименован",
                'C' => "скопирован",
                _ => f.Status.ToString(),
            };
            sb.Append("  ").Append(st).Append("  ").Append(f.OldPath == null ? f.Path : f.OldPath + " → " + f.Path).Append('\n');
        }
        if (card.IsMerge) sb.Append("\n(коммит слияния — различия не показаны)\n");
        else foreach (var f in card.Files)
        {
            if (f.Binary) { sb.Append("\n--- ").Append(f.Path).Append(" (двоичный)\n"); continue; }
            if (f.DiffText.Length > 0) sb.Append('\n').Append(f.DiffText.TrimEnd('\n')).Append('\n');
        }
        // The card is built after an await, so it is kept only if the same commit is still
        // selected.
        if (SelectedCommit?.Sha != sel.Sha) return; // успел смениться
        CommitCardText = sb.ToString();
        _cardSha = sel.Sha;
    });

    // ---------- ВЕТКИ ----------

    public ObservableCollection<BranchRowViewModel> Branches { get; } = new();
    [ObservableProperty] private string _newBranchName = "";

    private bool _branchesLoaded;
    private string _branchesSig = "";

    [RelayCommand]
    public Task LoadBranchesAsync() => RunGuarded(LoadBranchesInner);

    private async Task LoadBranchesInner()
    {
        if (!RepoPresent()) return;
        var list = (await _repo.BranchesAsync())
            .OrderBy(b => b.IsRemote)
            .ThenBy(b => b.Name, StringComparer.Ordinal)
            .ToList();
        _branchesLoaded = true;
        var sig = string.Join("\n", list.Select(b => (b.IsCurrent ? "*" : "") + b.Name));
        // The signature covers the current branch marker and the names; a change of current branch
        // alone rebuilds the rows.
        if (sig == _branchesSig && Branches.Count == list.Count) return;   // лента тикает: список на месте
        Branches.Clear();
        foreach (var b in list) Branches.Add(new BranchRowViewModel(b));
        _branchesSig = sig;
    }

    [RelayCommand]
    public Task CheckoutAsync(BranchRowViewModel row) => RunGuarded(async () =>
    {
        if (row == null || row.IsCurrent || !RepoPresent()) return;
        // For a remote row the first path segment is dropped, so "origin/feature/x" becomes the
        // local branch "feature/x": git checkout creates it tracking the remote one (or switches to
        // it when it already exists).
        var name = row.IsRemote && row.Name.Contains('/') ? row.Name[(row.Name.IndexOf('/') + 1)..] : row.Name;
        await _repo.CheckoutAsync(name);
        _unchecked.Clear(); // набор файлов другой — снимать у него чужие флаги нечего
        await RefreshAsync();
    });

    /// <summary>Создать ветку — из текущего HEAD (так же пишет сам git: <c>git switch -c</c>), сразу на ней.</summary>
    [RelayCommand]
    public Task CreateBranchAsync() => RunGuarded(async () =>
    {
        if (!RepoPresent()) return;
        var name = NewBranchName.Trim();
        if (name.Length == 0) throw new InvalidOperationException("укажите имя ветки");
        await _repo.CreateBranchAsync(name, checkout: true);
        NewBranchName = "";
        await RefreshAsync();
    });

    // ---------- ЗАДАЧИ ----------

    private ServerRef ServerOf() => _svc.Config.Servers.FirstOrDefault(s => s.Id == _clone.ServerId);

    public ObservableCollection<IssueRowViewModel> Issues { get; } = new();
    [ObservableProperty] private IssueRowViewModel _selectedIssue;
    [ObservableProperty] private Reliquary.Core.Dto.IssueDetail _selectedIssueDetail;
    [ObservableProperty] private string _newIssueTitle = "";
    [ObservableProperty] private string _newIssueBody = "";
    [ObservableProperty] private string _newCommentText = "";

    partial void OnSelectedIssueChanged(IssueRowViewModel value)
    {
        RaisePane();
        OnPropertyChanged(nameof(ToggleIssueLabel));
        _ = LoadIssueDetailCommand.ExecuteAsync(null);
    }
    partial void OnNewIssueTitleChanged(string value) => OnPropertyChanged(nameof(CanCreateIssue));
    public bool CanCreateIssue => NewIssueTitle.Trim().Length > 0 && !Busy;
    public string ToggleIssueLabel => SelectedIssue?.IsOpen ?? false ? "Закрыть задачу" : "Открыть задачу";

    [RelayCommand]
    public Task LoadIssuesAsync() => RunGuarded(LoadIssuesInner);

    private async Task LoadIssuesInner()
    {
        if (!RepoPresent()) return;
        var s = ServerOf();
        if (s == null) return;
        using var client = _svc.ClientFor(s);
        var list = await client.IssuesAsync(_clone.OwnerLogin, _clone.Name);
        // Обновление списка: перезахватить ту задачу, что была открыта.
        var keepNumber = SelectedIssue?.Number;
        Issues.Clear();
        foreach (var it in list) Issues.Add(new IssueRowViewModel(it));
        // The open issue is selected again by number after the list is rebuilt; if it is gone, the
        // selection clears and so does the detail.
        if (keepNumber is { } n) SelectedIssue = Issues.FirstOrDefault(r => r.Number == n);
    }

    [RelayCommand]
    public Task LoadIssueDetailAsync() => RunGuarded(LoadIssueDetailInner);

    private async Task LoadIssueDetailInner()
    {
        var sel = SelectedIssue;
        if (sel == null) { SelectedIssueDetail = null; return; }
        var s = ServerOf() ?? throw new InvalidOperationException("сервер этого репозитория удалён из списка серверов");
        using var client = _svc.ClientFor(s);
        var d = await client.IssueAsync(_clone.OwnerLogin, _clone.Name, sel.Number);
        // The detail is dropped if the user picked another issue while the request was in flight.
        if (SelectedIssue?.Number != sel.Number) return;
        SelectedIssueDetail = d;
    }

    [RelayCommand]
    public Task CreateIssueAsync() => RunGuarded(async () =>
    {
        var s = ServerOf() ?? throw new InvalidOperationException("сервер этого репозитория удалён из списка серверов");
        var title = NewIssueTitle.Trim();
        if (title.Length == 0) throw new InvalidOperationException("нужен заголовок");
        using var client = _svc.ClientFor(s);
        await client.CreateIssueAsync(_clone.OwnerLogin, _clone.Name, new Reliquary.Core.Dto.CreateIssueRequest(title, NewIssueBody));
        NewIssueTitle = "";
        NewIssueBody = "";
        await LoadIssuesInner();
    });

    [RelayCommand]
    public Task ToggleIssueStateAsync() => RunGuarded(async () =>
    {
        var sel = SelectedIssue;
        if (sel == null) return;
        var s = ServerOf() ?? throw new InvalidOperationException("сервер этого репозитория удалён из списка серверов");
        using var client = _svc.ClientFor(s);
        var next = sel.IsOpen ? "closed" : "open";
        // Only the state is sent; the title and body are passed as null.
        await client.PatchIssueAsync(_clone.OwnerLogin, _clone.Name, sel.Number, new Reliquary.Core.Dto.PatchIssueRequest(State: next));
        await LoadIssuesInner();
        await LoadIssueDetailInner();
    });

    [RelayCommand]
    public Task PostCommentAsync() => RunGuarded(async () =>
    {
        var sel = SelectedIssue;
        if (sel == null) return;
        var body = NewCommentText.Trim();
        // An empty comment does nothing and gives no error.
        if (body.Length == 0) return;
        var s = ServerOf() ?? throw new InvalidOperationException("сервер этого репозитория удалён из списка серверов");
        using var client = _svc.ClientFor(s);
        await client.CreateIssueCommentAsync(_clone.OwnerLogin, _clone.Name, sel.Number, new Reliquary.Core.Dto.CreateCommentRequest(body));
        NewCommentText = "";
        await LoadIssueDetailInner();
    });
}
