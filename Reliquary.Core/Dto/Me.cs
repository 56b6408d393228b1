using System.Text.Json.Serialization;

namespace Reliquary.Core.Dto;

/// <summary>Response from POST /api/auth/login/token</summary>
public sealed record LoginTokenResponse(
    [property: JsonPropertyName("login")] string Login,
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("tokenId")] long TokenId,
    [property: JsonPropertyName("prefix")] string Prefix,
    [property: JsonPropertyName("scopes")] string Scopes);

/// <summary>Request body for POST /api/auth/register</summary>
public sealed record RegisterRequest(
    [property: JsonPropertyName("invite")] string Invite,
    [property: JsonPropertyName("login")] string Login,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("password")] string Password);

/// <summary>Response from GET /api/me</summary>
public sealed record Me(
    long Id,
    string Login,
    string Email,
    string Locale,
    bool IsAdmin);

/// <summary>Request body for PATCH /api/me</summary>
public sealed record PatchMeRequest(
    [property: JsonPropertyName("locale")] string? Locale = null,
    [property: JsonPropertyName("email")] string? Email = null,
    [property: JsonPropertyName("currentPassword")] string? CurrentPassword = null,
    [property: JsonPropertyName("newPassword")] string? NewPassword = null);
