using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Reliquary.Core.Dto;

// Vault DTO-kit.

/// <summary>Yksittäisen vault-puun nimikkeen koko tila.</summary>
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
/// Kansion sisällön listaus: kansioiden alikansiot + tiedostot.
/// </summary>
public sealed record VaultTreeResponse(
    [property: JsonPropertyName("parentId")] long ParentId,
    [property: JsonPropertyName("folders")] IReadOnlyList<VaultNodeInfo> Folders,
    [property: JsonPropertyName("files")] IReadOnlyList<VaultNodeInfo> Files,
    // Tämän kansion uploadit.
    [property: JsonPropertyName("uploads")] IReadOnlyList<VaultUploadInfo>? Uploads = null);

/// <summary>Luo kansio.</summary>
public sealed record CreateVaultFolderRequest(
    [property: JsonPropertyName("parentId")] long ParentId,
    [property: JsonPropertyName("name")] string Name);

/// <summary>
/// Osittainen päivitys: nimen vaihto ja/tai siirto toisen kansion alle.
/// </summary>
public sealed record PatchVaultNodeRequest(
    [property: JsonPropertyName("name")] string? Name = null,
    [property: JsonPropertyName("parentId")] long? ParentId = null);

/// <summary>Versio-metadatan osittainen päivitys.</summary>
public sealed record PatchVaultVersionRequest(
    [property: JsonPropertyName("title")] string? Title = null,
    [property: JsonPropertyName("description")] string? Description = null);

/// <summary>Yksi jakolinkki summary.</summary>
public sealed record VaultShareInfo(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("nodeId")] long NodeId,
    [property: JsonPropertyName("createdByLogin")] string CreatedByLogin,
    [property: JsonPropertyName("createdAt")] string CreatedAt,
    [property: JsonPropertyName("revokedAt")] string? RevokedAt,
    [property: JsonPropertyName("token")] string? Token,
    [property: JsonPropertyName("url")] string Url);

/// <summary>Suora jako yksittäiselle käyttäjälle summary.</summary>
public sealed record VaultGrantInfo(
    [property: JsonPropertyName("granteeLogin")] string GranteeLogin,
    [property: JsonPropertyName("grantedAt")] string GrantedAt);
