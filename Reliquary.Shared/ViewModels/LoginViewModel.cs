/*
 * Holds the login and registration forms for one given server. LoginViewModel exchanges
 * credentials for a token and stores it for that server through AppServices. RegisterViewModel
 * only sends the invite code and account data and stores no token. Both build their ServerClient
 * from the server URL and the certificate path resolved by the config, and set Done on success.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Reliquary.Core;
using Reliquary.Core.Dto;
using Reliquary.Shared.Services;

namespace Reliquary.Shared.ViewModels;

/// <summary>Вход на сервер по логину и паролю; полученный токен сохраняется для сервера этого VM.</summary>
public sealed partial class LoginViewModel : ViewModelBase
{
    private readonly AppServices _svc;
    private readonly ServerRef _server;

    [ObservableProperty] private string _login = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private bool _done;

    public LoginViewModel(AppServices svc, ServerRef server)
    {
        _svc = svc;
        _server = server;
        // The backing field is set directly, so the form starts with the server's saved login
        // without raising a change notification.
        _login = server.Login;
    }

    public string ServerName => _server.Name;
    public string ForgotUrl => _server.Url.TrimEnd('/') + "/forgot";
    public bool CanSubmit => Login.Length > 0 && Password.Length > 0 && !Busy;

    [RelayCommand]
    public Task SubmitAsync() => RunGuarded(async () =>
    {
        using var client = new ServerClient(_server.Url, null, _svc.Config.AbsCertPath(_server));
        var resp = await client.LoginTokenAsync(Login, Password);
        // The token is stored under resp.Login rather than the typed text.
        _svc.StoreToken(_server, resp.Login, resp.Token);
        Done = true;
    });
}

/// <summary>Регистрация по коду приглашения. Токен сессии здесь не сохраняется.</summary>
public sealed partial class RegisterViewModel : ViewModelBase
{
    private readonly AppServices _svc;
    private readonly ServerRef _server;

    [ObservableProperty] private string _invite = "";
    [ObservableProperty] private string _login = "";
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string _password2 = "";
    [ObservableProperty] private bool _done;

    public RegisterViewModel(AppServices svc, ServerRef server)
    {
        _svc = svc;
        _server = server;
    }

    public string ServerName => _server.Name;

    /// <summary>
    /// Only the password length is checked here, at least 10 characters; whether it matches
    /// Password2 is checked in SubmitAsync.
    /// </summary>
    public bool CanSubmit =>
        Invite.Length > 0 && Login.Length > 0 && Email.Length > 0 && Password.Length >= 10 && !Busy;

    [RelayCommand]
    public Task SubmitAsync() => RunGuarded(async () =>
    {
        // A mismatch is raised as an exception before any request is made.
        if (Password != Password2)
            throw new InvalidOperationException("Пароли не совпадают.");
        using var client = new ServerClient(_server.Url, null, _svc.Config.AbsCertPath(_server));
        await client.RegisterAsync(Invite, Login, Email, Password);
        Done = true;
    });
}
