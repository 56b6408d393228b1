namespace Reliquary.Core.Dto;

/// <summary>Create-repo request.</summary>
public sealed record CreateRepoRequest(string Name, string? Visibility = null, string? Description = null);
