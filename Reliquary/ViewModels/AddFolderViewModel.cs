using System;
using System.Collections.ObjectModel;
using System.Linq;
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
///   Диалог «добавить папку как облако»: сервер, имя, локальная папка, приват
///   или публичный, и по желанию сразу push, если в папке уже есть коммиты.
/// </summary>
public sealed partial class AddFolderViewModel : ViewModelBase {
  readonly AppServices _svc;
  readonly CloneService _cloneService;
  public ObservableCollection<ServerRef> Servers { get; } = new();
  [ObservableProperty] ServerRef? _selectedServer;
  [ObservableProperty] string _localPath = "";
  [ObservableProperty] string _name = "";
  [ObservableProperty] bool _isPublic;
  [ObservableProperty] string? _existingOrigin;
  [ObservableProperty] bool _hasCommits;
  [ObservableProperty] bool _pushNow;
  [ObservableProperty] string _progress = "";
  /// <summary>
  /// A value of -1 means no known percent and keeps the progress bar hidden.
  /// </summary>
  [ObservableProperty] int _progressPercent = -1;
  [ObservableProperty] CloneRef? _adopted;
  public AddFolderViewModel(AppServices svc) {
    _svc = svc;
    _cloneService = new CloneService(svc);
    foreach (var s in svc.Config.Servers) Servers.Add(s);
    SelectedServer = svc.Config.Active ?? Servers.FirstOrDefault();
    // CanAdopt also reads Busy, which the base class raises: after InspectFolder the name is
    // filled while busy, so the button would stay disabled without this.
    PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Busy)) OnPropertyChanged(nameof(CanAdopt)); };
  }
  /// <summary>
  ///   Прогресс push в реальном времени: строки git разбираются через GitProgress.
  ///   Вызывается с фоновой нити — каждый UI-доступ в Run.
  /// </summary>
  void ShowGitLine(string line) => UiThread.Run(() => {
    // Called from a background thread, so every property write stays inside the UI-thread
    // callback; lines git reports as progress update the text, and the bar only moves when a
    // percent was parsed.
    if (GitProgress.TryParse(line, out var p)) {
      Progress = p.Describe();
      if (p.Percent >= 0) ProgressPercent = p.Percent;
    } else if (line.Length > 0) {
      Progress = line;
    }
  });
  public bool CanAdopt =>
    SelectedServer != null && LocalPath.Length > 0 && Name.Length > 0 && !Busy;
  public bool ProgressBarVisible => ProgressPercent >= 0;
  /// <summary>
  /// CanAdopt is computed, so each input it reads must raise its change by hand or the button state
  /// goes stale.
  /// </summary>
  partial void OnSelectedServerChanged(ServerRef? value) => OnPropertyChanged(nameof(CanAdopt));
  partial void OnLocalPathChanged(string value) => OnPropertyChanged(nameof(CanAdopt));
  partial void OnNameChanged(string value) => OnPropertyChanged(nameof(CanAdopt));
  partial void OnProgressPercentChanged(int value) => OnPropertyChanged(nameof(ProgressBarVisible));
  [RelayCommand]
  public Task InspectFolderAsync() => RunGuarded(async () => {
    if (LocalPath.Length == 0) return;
    // Имя по умолчанию — имя папки.
    if (Name.Length == 0) Name = SuggestName(LocalPath);
    ExistingOrigin = await _cloneService.DetectExistingOriginAsync(LocalPath);
    HasCommits = await _cloneService.HasCommitsAsync(LocalPath);
    // Offer an immediate push only when the folder already has commits.
    PushNow = HasCommits;
  });
  [RelayCommand]
  public Task AdoptAsync() => RunGuarded(async () => {
    if (SelectedServer == null) throw new InvalidOperationException("выберите сервер");
    // Clear the previous run's progress so the bar starts hidden.
    Progress = "";
    ProgressPercent = -1;
    Adopted = await _cloneService.AdoptFolderAsync(SelectedServer, SelectedServer.Login, Name,
      LocalPath, IsPublic ? "public" : "private", PushNow, ShowGitLine);
  });
  /// <summary>
  ///   ../foo → "foo": имя репо по умолчанию. Хвостовой разделитель отрезаем
  ///   первым — иначе GetFileName("../foo/") даст пустую строку.
  /// </summary>
  static string SuggestName(string path) {
    // Trailing separators are cut first, otherwise GetFileName("../foo/") returns an empty string
    // instead of "foo".
    var trimmed = path.TrimEnd('\\', '/');
    var name = Path.GetFileName(trimmed);
    // A root or separator-only path leaves no name, so "repo" is used instead.
    return string.IsNullOrWhiteSpace(name) ? "repo" : name;
  }
}
