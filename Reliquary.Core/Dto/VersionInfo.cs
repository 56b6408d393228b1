namespace Reliquary.Core.Dto;

/// <summary>Version info.</summary>
public sealed record VersionInfo(string Reliq, string Api);
