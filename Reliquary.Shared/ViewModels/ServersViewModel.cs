/*
 * Lists the configured servers as rows and lets the user switch the active one, remove one, or
 * re-pin its certificate. Each command acts on Selected, writes the change into the shared config,
 * saves it, and then calls Refresh. Refresh rebuilds every row from config, so the active flag and
 * token status are recomputed after each change. ReTrust edits the ServerRef held by the row
 * before upserting it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Reliquary.Core;
using Reliquary.Shared.Services;

namespace Reliquary.Shared.ViewModels;
/// <summary>One configured server row for the settings list.</summary>
public sealed partial class ServerRowViewModel(ServerRef m, bool active, bool hasToken) : ObservableObject
{
    public ServerRef Model { get; } = m;
    [ObservableProperty] private bool _isActive = active;
    [ObservableProperty] private bool _hasToken = hasToken;
    public string Name => Model.Name;
    public string Url => Model.Url;
    public string Login => Model.Login;
    public string Tls => Model.CertFingerprint != null ? "закреплён" : "CA/публичный";
    /// <summary>
    /// The active state takes precedence; inactive rows show whether a sign-in is still live.
    /// </summary>
    public string Status => IsActive ? "активный" : (HasToken ? "вход есть" : "нужен вход");
}

/// <summary>Server list + manage (switch / remove / re-trust).</summary>
public sealed partial class ServersViewModel : ViewModelBase
{
    private readonly AppServices _svc;

    /// <summary>
    /// Rows are filled during construction, so the list is populated before any command runs.
    /// </summary>
    public ServersViewModel(AppServices svc) { _svc = svc; Refresh(); }

    public ObservableCollection<ServerRowViewModel> Rows { get; } = new();
    [ObservableProperty] private ServerRowViewModel? _selected;

    public void Refresh()
    {
        // Rows are rebuilt rather than patched, so after a command Selected can refer to a row
        // that is no longer in Rows.
        Rows.Clear();
        foreach (var c in _svc.Config.Servers)
            Rows.Add(new ServerRowViewModel(c, c.Id == _svc.Config.ActiveServerId, _svc.HasLiveToken(c)));
    }

    [RelayCommand]
    public void Use()
    {
        if (Selected == null) return;
        _svc.Config.ActiveServerId = Selected.Model.Id;
        _svc.Config.Save();
        Refresh();
    }

    [RelayCommand]
    public void Remove()
    {
        if (Selected == null) return;
        var m = Selected.Model;
        // The token is forgotten first, while the ServerRef is still available, before the entry
        // is removed from config.
        _svc.ForgetToken(m);
        if (m.CertPath != null)
        {
            var certFile = _svc.Config.AbsCertPath(m);
            if (certFile != null && File.Exists(certFile)) File.Delete(certFile);
        }
        _svc.Config.Remove(m.Id);
        _svc.Config.Save();
        Refresh();
    }

    /// <summary>Re-fetch + re-pin the server's certificate after it was regenerated; a system-trusted certificate clears the pin.</summary>
    [RelayCommand]
    public Task ReTrustAsync() => RunGuarded(async () =>
    {
        if (Selected == null) return;
        var m = Selected.Model;
        var probe = await TlsProbe.ProbeAsync(m.Url, TimeSpan.FromSeconds(10));
        // A system-trusted certificate or a missing leaf PEM clears both pin fields, so the row's
        // Tls column shows the unpinned label.
        if (probe.SystemTrusted || probe.LeafPem == null) { m.CertFingerprint = null; m.CertPath = null; }
        else
        {
            Directory.CreateDirectory(_svc.Config.CertsDir);
            await File.WriteAllTextAsync(Path.Combine(_svc.Config.CertsDir, m.Id + ".crt"), probe.LeafPem);
            m.CertFingerprint = probe.Fingerprint;
            // CertPath is stored relative, as servers/<id>.crt; Remove later turns it into a file
            // path through AbsCertPath.
            m.CertPath = Path.Combine("servers", m.Id + ".crt");
        }
        _svc.Config.Upsert(m);
        _svc.Config.Save();
        Refresh();
    });
}
