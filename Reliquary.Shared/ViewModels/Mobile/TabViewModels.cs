using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Reliquary.Shared.ViewModels.Mobile;

/// <summary>
/// Вкладка «Репозитории». Сама вкладка — навигационный корень: список рендерит
/// host из <see cref="MobileShellViewModel.CurrentPage"/>, поэтому здесь только ссылка на shell. Отдельный
/// класс (а не просто <see cref="MobileShellViewModel"/>) — для осмысленного
/// <c>x:DataType</c> DataTemplate'а вкладки.
/// </summary>
public sealed class ReposTabViewModel
{
    public MobileShellViewModel Shell { get; }

    public ReposTabViewModel(MobileShellViewModel shell) => Shell = shell;
}

/// <summary>
/// «Настройки»: сервер, тема, обновление. Входа на этой странице нет.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly MobileShellViewModel _shell;
    private readonly Services.AppServices _svc;
    private readonly Platform.ILauncher _launcher;

    public SettingsViewModel(MobileShellViewModel shell, Services.AppServices svc, Platform.ILauncher launcher)
    {
        _shell = shell;
        _svc = svc;
        _launcher = launcher;
        // ActiveServerLabel and CanOpenSite are computed from the shell, so their change
        // notifications are relayed here; without this handler the page keeps showing the old
        // server after a switch.
        shell.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(MobileShellViewModel.ActiveServer) or nameof(MobileShellViewModel.HasServers))
            {
                OnPropertyChanged(nameof(ActiveServerLabel));
                OnPropertyChanged(nameof(CanOpenSite));
            }
        };
    }

    public string ActiveServerLabel
    {
        get
        {
            var s = _shell.ActiveServer;
            // With no active server the label shows a placeholder, and CanOpenSite is false in the
            // same state, so the open-site button stays disabled.
            return s == null ? "сервер не выбран" : $"{s.Name} · {s.Model.Url}";
        }
    }

    public bool CanOpenSite => _shell.ActiveServer != null;

    /// <summary>
    /// Any theme value other than "light" or "dark", including null, is shown as following the
    /// system.
    /// </summary>
    public string ThemeLabel => _svc.Config.Theme switch { "light" => "Светлая", "dark" => "Тёмная", _ => "Как в системе" };

    [RelayCommand]
    public void CycleTheme()
    {
        _svc.CycleTheme();
        // ThemeLabel reads config and raises no notification of its own, so it has to be refreshed
        // after the cycle.
        OnPropertyChanged(nameof(ThemeLabel));
    }

    public bool CheckUpdatesOnLaunch
    {
        get => _shell.CheckUpdatesOnLaunch;
        // The value is stored on the shell; the notification is raised here because the shell's
        // change event is not relayed for this property.
        set { _shell.CheckUpdatesOnLaunch = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Only "en" maps to English; every other locale value shows as Russian.
    /// </summary>
    public string Locale => _svc.Config.Locale == "en" ? "English" : "Русский";

    public string Version => _shell.Update.InstalledVersion;

    // Состояния обновления (проверяем/есть версия/не получилось/скачиваем) и скачанный
    // файл — свойства <see cref="Update"/>.
    public ApkUpdateViewModel Update => _shell.Update;

    [RelayCommand]
    public void ManageServers() => _shell.OpenServers();

    /// <summary>Открыть активный сервер (главная страница экземпляра) в браузере
    /// — полезно, когда с телефона сайт открывается только через браузер.</summary>
    [RelayCommand]
    public Task OpenSiteAsync() => _launcher.OpenUrlAsync(_shell.ActiveSiteUrl);
}
