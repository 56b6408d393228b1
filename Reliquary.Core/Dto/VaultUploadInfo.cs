namespace Reliquary.Core.Dto;

/// <summary>A resumable or batch upload currently owned by the serving process. The wire is lower
/// camelCase through <see cref="Api.ReliquaryApiJson"/>; ids are opaque decimal strings.</summary>
public sealed record VaultUploadInfo(
    string Id,
    string Kind,
    string Name,
    long ParentId,
    long NodeId,
    string ActorLogin,
    long Received,
    long Total,
    int Percent,
    string Phase,
    string StartedAt);
