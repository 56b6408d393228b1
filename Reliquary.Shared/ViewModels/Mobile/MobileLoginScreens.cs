/*
 * Wraps the shared login and registration view models as mobile pages. Each page builds its inner
 * model from the shell's services and the chosen server. It watches that model's change
 * notifications and hands control back to the shell once Done turns true.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Reliquary.Core;

namespace Reliquary.Shared.ViewModels.Mobile;

public sealed partial class LoginPageViewModel : ObservableObject
{
    public MobileShellViewModel Shell { get; }
    public ServerRef Server { get; }
    public LoginViewModel Inner { get; }

    public LoginPageViewModel(MobileShellViewModel shell, ServerRef server)
    {
        Shell = shell;
        Server = server;
        Inner = new LoginViewModel(shell.Services, server);
        // Only a Done notification that leaves Done true moves on. The shell's async login handler
        // is then started and its task is discarded, so nothing here awaits it or sees its errors.
        Inner.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(LoginViewModel.Done) && Inner.Done)
                _ = Shell.OnLoggedInAsync();
        };
    }

    [RelayCommand]
    public void OpenRegister() => Shell.OpenRegister(Server);

    [RelayCommand]
    public Task ForgotAsync() => Shell.OpenUrlAsync(Inner.ForgotUrl);
}

public sealed class RegisterPageViewModel : ObservableObject
{
    public MobileShellViewModel Shell { get; }
    public ServerRef Server { get; }
    public RegisterViewModel Inner { get; }

    public RegisterPageViewModel(MobileShellViewModel shell, ServerRef server)
    {
        Shell = shell;
        Server = server;
        Inner = new RegisterViewModel(shell.Services, server);
        // Unlike the login page, this calls the shell's registration handler synchronously when
        // Done becomes true.
        Inner.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(RegisterViewModel.Done) && Inner.Done)
                Shell.OnRegistered();
        };
    }
}
