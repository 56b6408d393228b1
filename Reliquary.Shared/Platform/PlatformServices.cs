namespace Reliquary.Shared.Platform;

/// <summary>Применение темы к окну/платформе.</summary>
public interface IThemeApplier
{
    void Apply(string theme);
}

/// <summary>Открыть ссылку во внешнем браузере.</summary>
public interface ILauncher
{
    Task<bool> OpenUrlAsync(string url);
}

/// <summary>Системный буфер обмена.</summary>
public interface IClipboardText
{
    Task SetTextAsync(string text);
}

/// <summary>Системный выбор файла.</summary>
public interface IFilePicker
{
    Task<IReadOnlyList<Reliquary.Core.IUploadSource>> PickAsync(string title,
        bool multiple, CancellationToken ct = default);

    /// <summary>
    /// Reopens a source previously picked, by its stored bookmark.
    /// </summary>
    Task<Reliquary.Core.IUploadSource> ReopenAsync(string bookmark,
        CancellationToken ct = default);
}

/// <summary>Системный диалог «Сохранить как…» и открытие файла.</summary>
public interface IFileSaver
{
    /// <summary>
    /// Copies an already cached file to a user-chosen location; false when not saved.
    /// </summary>
    Task<bool> SaveAsAsync(string suggestedName, string cachedPath, CancellationToken ct = default);
    Task<bool> OpenAsync(string cachedPath, CancellationToken ct = default);
}

/// <summary>Системная шторка «Поделиться».</summary>
public interface IShareSheet
{
    /// <returns>true — отправлено в шторку; false — шторка недоступна.</returns>
    Task<bool> ShareTextAsync(string text, string title);
}

/// <summary>
/// Android-самообновление: чтение скачанного APK и системный установщик.
/// </summary>
public interface IApkInstaller
{
    /// <summary>Пакет установленного приложения.</summary>
    string PackageName { get; }
    /// <summary>
    /// Compared against ApkPackage.VersionName to decide on an update.
    /// </summary>
    string InstalledVersion { get; }

    /// <summary>Пакет и версия скачанного файла; null — не APK или битый файл.</summary>
    ApkPackage ReadPackage(string apkPath);

    /// <summary>Открывает системный установщик.
    /// Started — установка запущена; NeedsPermission — нужно разрешение на установку
    /// из этого источника; Failed — механизм недоступен.</summary>
    Task<ApkInstallResult> InstallAsync(string apkPath, CancellationToken ct = default);
}

/// <summary>
/// NeedsPermission lets the caller ask for install rights and retry.
/// </summary>
public enum ApkInstallResult { Started, NeedsPermission, Failed }

/// <summary>Метаданные APK: чей пакет и какая версия.</summary>
public sealed record ApkPackage(string PackageName, string VersionName);

/// <summary>Заглушка: самообновление недоступно.</summary>
public sealed class NullApkInstaller : IApkInstaller
{
    public string PackageName => "ru.reliquary.android";
    /// <summary>
    /// Three-part assembly version, or "0.0.0" when the assembly has none.
    /// </summary>
    public string InstalledVersion => typeof(NullApkInstaller).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    /// <summary>
    /// Null signals "not a readable APK", so no update is ever offered.
    /// </summary>
    public ApkPackage ReadPackage(string apkPath) => null;
    public Task<ApkInstallResult> InstallAsync(string apkPath, CancellationToken ct = default) => Task.FromResult(ApkInstallResult.Failed);
}
