/*
 * Accepts an invitation to a shared vault on one server. JoinAsync pulls the token out of Input,
 * calls the server through a client from AppServices.ClientFor, and exposes the resulting node as
 * Joined.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Reliquary.Core;
using Reliquary.Core.Dto;
using Reliquary.Shared.Services;

namespace Reliquary.Shared.ViewModels;

/// <summary>
/// Принять ссылку/токен приглашения в общее хранилище на сервере.
/// </summary>
public sealed partial class JoinShareViewModel : ViewModelBase
{
    private readonly AppServices _svc;
    private readonly ServerRef _server;

    [ObservableProperty] private string _input = "";
    [ObservableProperty] private VaultNodeInfo? _joined;

    public JoinShareViewModel(AppServices svc, ServerRef server)
    {
        _svc = svc;
        _server = server;
    }

    [RelayCommand]
    public Task JoinAsync() => RunGuarded(async () =>
    {
        var token = ExtractToken(Input.Trim());
        // A blank input or a link ending in token= yields an empty token; Error is set and the
        // server is not called.
        if (string.IsNullOrEmpty(token))
        {
            Error = "Вставьте ссылку или код приглашения.";
            return;
        }
        using var client = _svc.ClientFor(_server);
        var resp = await client.AcceptVaultShareAsync(token);
        Joined = resp.Node;
    });

    /// <summary>Принимает и голый токен, и полную ссылку reliquary://join?…&token=….</summary>
    private static string ExtractToken(string input)
    {
        var i = input.IndexOf("token=", StringComparison.OrdinalIgnoreCase);
        return i >= 0 ? input[(i + "token=".Length)..] : input;
    }
}
