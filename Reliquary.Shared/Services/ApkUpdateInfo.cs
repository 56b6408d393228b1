namespace Reliquary.Shared.Services;

/// <summary>
/// Size is the byte count of File and Sha256 its checksum.
/// </summary>
public sealed record ApkUpdateInfo(string Version, string File, long Size, string Sha256, string Notes);
/// <summary>
/// Update is null when no update is offered.
/// </summary>
public sealed record ApkCheck(string ServerVersion, ApkUpdateInfo? Update);
