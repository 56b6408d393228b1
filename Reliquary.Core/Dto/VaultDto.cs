using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Reliquary.Core.Dto;

/// <summary>Full state of one vault tree node.</summary>
public sealed record VaultNodeInfo(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("parentId")] long ParentId,
    [property: JsonPropertyName("ownerLogin")] string OwnerLogin,
    [property: JsonPropertyName("createdAt")] string CreatedAt,
    [property: JsonPropertyName("updatedAt")] string UpdatedAt,
    [property: JsonPropertyName("currentVersion")] VaultVersionInfo? CurrentVersion);

/// <summary>
/// Listing of a folder: its subfolders and files.
/// </summary>
public sealed record VaultTreeResponse(
    [property: JsonPropertyName("parentId")] long ParentId,
    [property: JsonPropertyName("folders")] IReadOnlyList<VaultNodeInfo> Folders,
    [property: JsonPropertyName("files")] IReadOnlyList<VaultNodeInfo> Files,
    // Uploads into this folder.
    [property: JsonPropertyName("uploads")] IReadOnlyList<VaultUploadInfo>? Uploads = null);

/// <summary>Create a folder.</summary>
public sealed record CreateVaultFolderRequest(
    [property: JsonPropertyName("parentId")] long ParentId,
    [property: JsonPropertyName("name")] string Name);

/// <summary>
/// Partial update: rename and/or move under another folder.
/// </summary>
public sealed record PatchVaultNodeRequest(
    [property: JsonPropertyName("name")] string? Name = null,
    [property: JsonPropertyName("parentId")] long? ParentId = null);

/// <summary>Partial update of version metadata.</summary>
public sealed record PatchVaultVersionRequest(
    [property: JsonPropertyName("title")] string? Title = null,
    [property: JsonPropertyName("description")] string? Description = null);

/// <summary>One share link.</summary>
public sealed record VaultShareInfo(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("nodeId")] long NodeId,
    [property: JsonPropertyName("createdByLogin")] string CreatedByLogin,
    [property: JsonPropertyName("createdAt")] string CreatedAt,
    [property: JsonPropertyName("revokedAt")] string? RevokedAt,
    [property: JsonPropertyName("token")] string? Token,
    [property: JsonPropertyName("url")] string Url);

/// <summary>Direct share to one user.</summary>
public sealed record VaultGrantInfo(
    [property: JsonPropertyName("granteeLogin")] string GranteeLogin,
    [property: JsonPropertyName("grantedAt")] string GrantedAt);
