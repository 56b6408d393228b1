/*
 * Wraps an AddServerViewModel so it can be pushed as a page in the mobile shell, turns its probe
 * result into display properties, and hands a finished add to the shell. The constructor
 * subscribes to the inner model's PropertyChanged. When Probe, Trusted or NeedsTrust changes, it
 * re-raises all four derived properties. Once Added holds a server, it calls
 * Shell.OnServerAddedAsync.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Reliquary.Core;

namespace Reliquary.Shared.ViewModels.Mobile;

/// <summary>
/// Добавление сервера как отдельная страница (вместо десктопного <c>AddServerWindow</c>):
/// список шагов-кнопок (<see cref="AddServerViewModel"/>) + превью входа под ним когда адрес
/// доверен. Это та же модель, что в десктопном окне; здесь она не окно.
/// </summary>
public sealed partial class AddServerPageViewModel : ObservableObject
{
    public MobileShellViewModel Shell { get; }
    public AddServerViewModel Inner { get; }

    public bool Probed => Inner.Probe != null;
    public bool Insecure => Inner.Probe is { Scheme: "http" };
    public bool ShowLogin => Inner.Trusted;
    /// <summary>
    /// Plain http takes priority over certificate state, and an https probe that is not
    /// SystemTrusted gets the fingerprint hint. With no probe yet, the summary is empty.
    /// </summary>
    public string ProbeSummary => Inner.Probe is { } p
        ? p.Scheme == "http"
            ? p.Host + ": соединение без шифрования (http)"
            : p.SystemTrusted
                ? p.Host + ": сертификат доверенный"
                : p.Host + ": самоподписанный сертификат — сверьте отпечаток с тем, что показывает сервер, и нажмите «Доверять»"
        : "";

    public AddServerPageViewModel(MobileShellViewModel shell)
    {
        Shell = shell;
        Inner = new AddServerViewModel(shell.Services);
        Inner.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(AddServerViewModel.Probe)
                or nameof(AddServerViewModel.Trusted) or nameof(AddServerViewModel.NeedsTrust))
            {
                OnPropertyChanged(nameof(Probed));
                OnPropertyChanged(nameof(ProbeSummary));
                OnPropertyChanged(nameof(Insecure));
                OnPropertyChanged(nameof(ShowLogin));
            }
            // The task is not awaited. The shell's handler clears the navigation stack, which also
            // removes this page.
            if (e.PropertyName == nameof(AddServerViewModel.Added) && Inner.Added is { } s)
                _ = Shell.OnServerAddedAsync(s);
        };
    }
}
