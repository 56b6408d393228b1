/*
 * Immutable record carrying a login and password pair.
 */
namespace Reliquary.Core.Dto;

public sealed record LoginRequest(string Login, string Password);
