/*
 * Creates a repository on the active server, then clones it below a chosen parent folder while
 * turning git output lines into a progress text and percentage. The clone result lands in Cloned.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Reliquary.Core;
using Reliquary.Core.Dto;
using Reliquary.Core.Git;
using Reliquary.Services;
using Reliquary.Shared.Services;
using Reliquary.Shared.ViewModels;

namespace Reliquary.ViewModels;

public sealed partial class NewRepoViewModel : ViewModelBase
{
    private readonly AppServices _svc;
    private readonly CloneService _cloneService;

    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _description = "";
    [ObservableProperty] private bool _isPublic;
    [ObservableProperty] private string _destinationParent = "";

    [ObservableProperty] private string _progress = "";
    /// <summary>
    /// -1 means no known percentage and hides the progress bar.
    /// </summary>
    [ObservableProperty] private int _progressPercent = -1;
    [ObservableProperty] private CloneRef? _cloned;

    public NewRepoViewModel(AppServices svc)
    {
        _svc = svc;
        _cloneService = new CloneService(svc);
    }

    public string ActiveServerName => _svc.Config.Active?.Name ?? "(нет сервера)";

    public bool ProgressBarVisible => ProgressPercent >= 0;

    /// <summary>
    /// ProgressBarVisible is computed, so its change must be raised here whenever the percent
    /// changes.
    /// </summary>
    partial void OnProgressPercentChanged(int value) => OnPropertyChanged(nameof(ProgressBarVisible));

    private void ShowGitLine(string line)
    {
        // Updates go through UiThread.Run because they change bound properties from a callback of
        // the clone service.
        UiThread.Run(() =>
        {
            if (GitProgress.TryParse(line, out var g))
            {
                Progress = g.Describe();
                // A parsed line without a percentage keeps the previous value; empty unparsed
                // lines change nothing.
                if (g.Percent >= 0) ProgressPercent = g.Percent;
            }
            else if (line.Length > 0)
            {
                Progress = line;
            }
        });
    }

    public bool CanCreate =>
        _svc.Config.Active is not null && Name.Length > 0 && DestinationParent.Length > 0 && !Busy;

    [RelayCommand]
    public Task CreateAndCloneAsync() => RunGuarded(async () =>
    {
        var s = _svc.Config.Active ?? throw new InvalidOperationException("нет активного сервера");
        using var client = _svc.ClientFor(s);

        RepoDetail created = await client.CreateRepoAsync(new CreateRepoRequest(
            Name, IsPublic ? "public" : "private",
            string.IsNullOrWhiteSpace(Description) ? null : Description));

        Progress = "репозиторий создан, клонирую…";
        // Resets to -1 to hide the bar until cloning reports a percentage.
        ProgressPercent = -1;
        Cloned = await _cloneService.CloneAsync(s, created.OwnerLogin, created.Name, DestinationParent, ShowGitLine);
    });
}
