/*
 * Immutable records describing a list of client file entries, plus an error shape that pairs an
 * error string with a message.
 */
namespace Reliquary.Core.Dto;

/// <summary>
/// Trailing optional fields default to null when a caller omits them.
/// </summary>
public sealed record ClientEntry(
    string File,
    string Os,
    string Arch,
    string Kind,
    long Size,
    string Sha256,
    string Version = null,
    string Product = null,
    string Label = null,
    string Channel = null,
    string Notes = null);

public sealed record ClientsManifest(IReadOnlyList<ClientEntry> Clients);

public sealed record ApiError(string Error, string Message);
