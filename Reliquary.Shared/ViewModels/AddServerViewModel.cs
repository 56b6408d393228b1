/*
 * Walks a new server through steps that must run in order. ProbeAsync fetches the TLS probe
 * result, and AcceptCertificate lets the user approve a certificate the system does not trust.
 * LoginAndAddAsync then logs in, and only after that writes the server, the active id and the
 * token to the shared config. Trusted gates the last step, and Added is set once the server is
 * saved.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Reliquary.Core;
using Reliquary.Shared.Services;

namespace Reliquary.Shared.ViewModels;

/// <summary>
/// Добавление сервера: URL → probe/TOFU → логин с получением токена → запись в конфиг.
/// </summary>
public sealed partial class AddServerViewModel : ViewModelBase
{
    private readonly AppServices _svc;

    [ObservableProperty] private string _url = "";
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private ProbeResult? _probe;
    [ObservableProperty] private bool _needsTrust;
    [ObservableProperty] private bool _trusted;
    [ObservableProperty] private string _login = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private ServerRef? _added;

    public AddServerViewModel(AppServices svc) => _svc = svc;

    /// <summary>
    /// Computed from Probe, so ProbeAsync raises its change notification by hand after replacing
    /// Probe.
    /// </summary>
    public string Fingerprint => Probe?.Fingerprint ?? "";
    public bool CanProbe => Uri.TryCreate(TlsProbe.NormalizeUrl(Url), UriKind.Absolute, out _);
    public bool CanLogin => Trusted && Login.Length > 0 && Password.Length > 0 && !Busy;

    [RelayCommand]
    public Task ProbeAsync() => RunGuarded(async () =>
    {
        var pr = await TlsProbe.ProbeAsync(TlsProbe.NormalizeUrl(Url));
        Probe = pr;
        // Only HTTPS with a certificate the system does not accept needs the user's approval;
        // plain HTTP and system-trusted HTTPS are marked trusted straight away.
        if (pr.Scheme == "https" && !pr.SystemTrusted)
        {
            NeedsTrust = true;
            Trusted = false;
        }
        else
        {
            NeedsTrust = false;
            Trusted = true;
        }
        OnPropertyChanged(nameof(Fingerprint));
    });

    /// <summary>Пользователь сверил отпечаток сертификата и доверяет ему, дальше идёт логин.</summary>
    [RelayCommand]
    public void AcceptCertificate()
    {
        // Without a probe there is no fingerprint the user could have checked, so nothing is
        // accepted.
        if (Probe == null) return;
        NeedsTrust = false;
        Trusted = true;
    }

    [RelayCommand]
    public Task LoginAndAddAsync() => RunGuarded(async () =>
    {
        if (Probe == null || !Trusted) throw new InvalidOperationException("probe the server first");
        var cfg = _svc.Config;
        var normalizedUrl = TlsProbe.NormalizeUrl(Url);

        // The id is taken before login because the stored certificate file is named after it, e.g.
        // id 3 gives 3.crt.
        var id = cfg.NextId();
        // An empty or blank name falls back to the probed host, and UniqueName receives the
        // trimmed result.
        var sref = new ServerRef { Id = id, Url = normalizedUrl, Name = cfg.UniqueName(string.IsNullOrWhiteSpace(Name) ? Probe.Host : Name.Trim()) };
        // The leaf certificate is written and its fingerprint recorded only in the user-approved,
        // not system-trusted case; CertPath is kept relative while the file goes into CertsDir.
        if (Probe.Scheme == "https" && !Probe.SystemTrusted && Probe.LeafPem != null)
        {
            Directory.CreateDirectory(cfg.CertsDir);
            await File.WriteAllTextAsync(Path.Combine(cfg.CertsDir, id + ".crt"), Probe.LeafPem);
            sref.CertFingerprint = Probe.Fingerprint;
            sref.CertPath = Path.Combine("servers", id + ".crt");
        }

        // The client is built after the certificate is written and uses AbsCertPath of the new
        // reference, so the login call can use the stored certificate.
        using var client = new ServerClient(normalizedUrl, null, cfg.AbsCertPath(sref));
        var resp = await client.LoginTokenAsync(Login, Password);
        // The login returned by the server is kept, not the text the user typed.
        sref.Login = resp.Login;

        // The config is changed only after the login call returned; StoreToken runs before Save.
        cfg.Upsert(sref);
        cfg.ActiveServerId = id;
        _svc.StoreToken(sref, resp.Login, resp.Token);
        cfg.Save();
        Added = sref;
    });
}
