/*
 * Code-behind for the login window: it hands the service set and server to a login view model,
 * closes itself once the model reports Done as true, opens registration as a modal dialog, and
 * sends the forgot-password action to the server's web page.
 */
using System;
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Reliquary.Core;
using Reliquary.Shared.Services;
using Reliquary.Shared.ViewModels;

namespace Reliquary.Views;

public partial class LoginWindow : Window
{
    private readonly AppServices _svc;
    private readonly ServerRef _server;

    /// <summary>
    /// Only loads the markup; the other constructor chains here so the buttons exist before
    /// handlers are attached.
    /// </summary>
    public LoginWindow() { InitializeComponent(); }

    public LoginWindow(AppServices svc, ServerRef server) : this()
    {
        _svc = svc;
        _server = server;

        var vm = new LoginViewModel(svc, server);
        vm.PropertyChanged += (_, e) =>
        {
            // Checking the value too keeps a reset of Done to false from closing the window.
            if (e.PropertyName == nameof(LoginViewModel.Done) && vm.Done)
                Close();
        };
        DataContext = vm;

        RegisterBtn.Click += OnRegister;
        ForgotBtn.Click += OnForgot;
    }

    private async void OnRegister(object? s, RoutedEventArgs e)
    {
        await new RegisterWindow(_svc, _server).ShowDialog(this);
    }

    /// Забыл пароль → открываем страницу /forgot сервера в браузере.
    private void OnForgot(object? s, RoutedEventArgs e)
    {
        try
        {
            // Trailing slashes are trimmed first so a base ending in '/' does not produce
            // '//forgot'.
            var url = _server.Url.TrimEnd('/') + "/forgot";
            // UseShellExecute lets the operating system open the URL with its default browser.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch { /* не критично */ }
    }
}
