// Stand-in for the Reliquary server: start-up, options, authentication, errors, accounts and
// client builds. Options: --urls, --data <folder>, --user login:password (repeatable),
// --invite CODE (repeatable), --https (a self-signed certificate made once under the data folder).
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Reliquary.Core.Api;
using Reliquary.Core.Dto;

namespace Reliquary.Server;

/// Ошибка API: статус и тело ApiError {error, message}.
public sealed class ApiFail(int status, string code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}

public static class ServerApp
{
    public static async Task Main(string[] args)
    {
        var app = Build(args);
        await app.RunAsync();
    }

    /// Builds and starts the server (for hosting inside a test); the bound addresses are in app.Urls.
    public static async Task<WebApplication> Start(string[] args)
    {
        var app = Build(args);
        await app.StartAsync();
        return app;
    }

    public static WebApplication Build(string[] args)
    {
        string urls = "http://127.0.0.1:5080", data = "reliquary-data";
        var https = false;
        var users = new List<string>();
        var invites = new List<string>();
        for (var i = 0; i < args.Length; i++)
        {
            string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException("нет значения для " + args[i]);
            switch (args[i])
            {
                case "--urls": urls = Next(); break;
                case "--data": data = Next(); break;
                case "--user": users.Add(Next()); break;
                case "--invite": invites.Add(Next()); break;
                case "--https": https = true; break;
                default: throw new ArgumentException("неизвестный параметр " + args[i]);
            }
        }

        var store = new Store(data);
        foreach (var u in users)
        {
            var c = u.IndexOf(':');
            if (c <= 0) throw new ArgumentException("--user ждёт login:password");
            store.SeedUser(u[..c], u[(c + 1)..]);
        }
        foreach (var code in invites) store.AddInvite(code);

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = store.Data });
        builder.Services.AddSingleton(store);
        builder.Services.AddSingleton<Uploads>();
        builder.Services.ConfigureHttpJsonOptions(o =>
            o.SerializerOptions.DefaultIgnoreCondition = ReliquaryApiJson.Options.DefaultIgnoreCondition);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Logging.AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
        if (https)
        {
            urls = urls.Replace("http://", "https://");
            var cert = Certificate(store.Data);
            builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = cert));
        }
        builder.WebHost.UseUrls(urls.Split(';'));
        builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null);

        var app = builder.Build();
        app.Use(Errors);
        app.Use(Authenticate);
        MapAccounts(app);
        GitApi.Map(app);
        VaultApi.Map(app);
        return app;
    }

    /// Адрес сервера, как его видит клиент: схема и хост запроса.
    public static string BaseUrl(HttpContext c) => c.Request.Scheme + "://" + c.Request.Host + c.Request.PathBase;

    public static UserRec Me(HttpContext c) => (UserRec)c.Items["user"]!;

    static async Task Errors(HttpContext c, Func<Task> next)
    {
        try { await next(); }
        catch (ApiFail f) when (!c.Response.HasStarted)
        {
            c.Response.StatusCode = f.Status;
            await c.Response.WriteAsJsonAsync(new ApiError(f.Code, f.Message), ReliquaryApiJson.Options);
        }
        catch (BadHttpRequestException e) when (!c.Response.HasStarted)
        {
            c.Response.StatusCode = 400;
            await c.Response.WriteAsJsonAsync(new ApiError("bad_request", e.Message), ReliquaryApiJson.Options);
        }
    }

    /// Всё под /api, кроме входа, регистрации и feed настольной программы, требует Authorization: Bearer <token>.
    static Task Authenticate(HttpContext c, Func<Task> next)
    {
        var path = c.Request.Path.Value ?? "";
        if (!path.StartsWith("/api/") || path is "/api/auth/login/token" or "/api/auth/register"
            || path.StartsWith("/api/clients/desktop/")) return next();
        var h = c.Request.Headers.Authorization.ToString();
        var user = h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? c.RequestServices.GetRequiredService<Store>().UserByToken(h[7..].Trim()) : null;
        if (user is null) throw new ApiFail(401, "unauthenticated", "нужен действующий токен");
        c.Items["user"] = user;
        return next();
    }

    static Me MeOf(UserRec u) => new(u.Id, u.Login, u.Email, "ru", u.IsAdmin);

    static void MapAccounts(WebApplication app)
    {
        app.MapPost("api/auth/login/token", (LoginRequest req, Store st) =>
        {
            lock (st.Gate)
            {
                var u = st.S.Users.FirstOrDefault(x => x.Login == req.Login);
                if (u is null || u.PasswordHash != Store.PasswordHash(req.Login, req.Password ?? ""))
                    throw new ApiFail(401, "bad_credentials", "неверный логин или пароль");
                var token = "rlq_" + Store.NewSecret(20);
                var t = new TokenRec { Id = st.NextId(), Login = u.Login, Hash = Store.Hash(token), Prefix = token[..8], CreatedAt = Store.Now() };
                st.S.Tokens.Add(t);
                st.Save();
                return new LoginTokenResponse(u.Login, token, t.Id, t.Prefix, "all");
            }
        });

        app.MapPost("api/auth/register", (RegisterRequest req, Store st) =>
        {
            lock (st.Gate)
            {
                var inv = st.S.Invites.FirstOrDefault(i => i.Code == req.Invite);
                if (inv is null || inv.UsedBy is not null) throw new ApiFail(400, "bad_invite", "приглашение неизвестно или уже использовано");
                if (string.IsNullOrWhiteSpace(req.Login) || !GitApi.ValidName(req.Login)) throw new ApiFail(400, "bad_login", "недопустимый логин");
                if (st.S.Users.Any(u => u.Login.Equals(req.Login, StringComparison.OrdinalIgnoreCase)))
                    throw new ApiFail(409, "login_taken", "логин занят");
                if ((req.Password ?? "").Length < 10) throw new ApiFail(400, "weak_password", "пароль короче 10 символов");
                inv.UsedBy = req.Login;
                var u = st.AddUser(req.Login, req.Email ?? "", req.Password!);
                return Results.Json(MeOf(u), statusCode: 201);
            }
        });

        app.MapGet("api/me", (HttpContext c) => MeOf(Me(c)));

        app.MapGet("api/clients", (Store st) =>
        {
            var file = Path.Combine(st.ClientsDir, "manifest.json");
            return File.Exists(file)
                ? JsonSerializer.Deserialize<ClientsManifest>(File.ReadAllText(file), ReliquaryApiJson.Options)!
                : new ClientsManifest([]);
        });

        app.MapGet("api/clients/{file}", (string file, Store st) =>
            file == "manifest.json" ? throw new ApiFail(404, "not_found", "нет такого файла") : ClientFile(st.ClientsDir, file));
        // Feed Velopack настольной программы: файлы <data>/clients/desktop/ как они лежат, без токена.
        app.MapGet("api/clients/desktop/{file}", (string file, Store st) => ClientFile(Path.Combine(st.ClientsDir, "desktop"), file));
    }

    static IResult ClientFile(string dir, string file)
    {
        var path = Path.Combine(dir, Path.GetFileName(file));
        if (file != Path.GetFileName(file) || !File.Exists(path))
            throw new ApiFail(404, "not_found", "нет такого файла");
        return Results.File(path, "application/octet-stream", file);
    }

    /// Самоподписанный сертификат: делается один раз и лежит в <data>/tls/server.pfx (+ server.crt в PEM).
    static X509Certificate2 Certificate(string data)
    {
        var dir = Path.Combine(data, "tls");
        var pfx = Path.Combine(dir, "server.pfx");
        if (!File.Exists(pfx))
        {
            Directory.CreateDirectory(dir);
            using var key = RSA.Create(2048);
            var req = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder();
            san.AddDnsName("localhost");
            san.AddIpAddress(IPAddress.Loopback);
            san.AddIpAddress(IPAddress.IPv6Loopback);
            req.CertificateExtensions.Add(san.Build());
            req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
            req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
            using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
            File.WriteAllBytes(pfx, cert.Export(X509ContentType.Pfx));
            File.WriteAllText(Path.Combine(dir, "server.crt"), cert.ExportCertificatePem());
        }
        return X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
    }
}
