using System.Collections.Generic;

namespace Reliquary.Core.Dto;

/// <summary>Repo detail including collaborator list.</summary>
public sealed record RepoDetail(
    long Id, string OwnerLogin, string Name, string Description, string Visibility,
    string DefaultBranch, string CreatedAt, string UpdatedAt, string LastPushedAt,
    string Role, string CloneUrl,
    IReadOnlyList<CollaboratorInfo> Collaborators);
