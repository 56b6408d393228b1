namespace Reliquary.Shared.Services;

/// <summary>
/// Size is a byte count and Sha256 a checksum of File, going by the names.
/// </summary>
public sealed record ApkUpdateInfo(string Version, string File, long Size, string Sha256, string Notes);
/// <summary>
/// Update is null when no update is offered.
/// </summary>
public sealed record ApkCheck(string ServerVersion, ApkUpdateInfo? Update);
