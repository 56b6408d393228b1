using System.Text.Json.Serialization;

namespace Reliquary.Core.Dto;

/// <summary>Repository metadata returned by the API</summary>
public sealed record RepoInfo(
    long Id,
    string OwnerLogin,
    string Name,
    string? Description,
    string Visibility,
    string DefaultBranch,
    string CreatedAt,
    string UpdatedAt,
    string? LastPushedAt,
    string Role);

/// <summary>Collaborator entry for a repository</summary>
public sealed record CollaboratorInfo(
    string Login,
    string Role);
