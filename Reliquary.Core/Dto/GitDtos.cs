namespace Reliquary.Core.Dto;

/// <summary>Ветка репозитория: имя, коммит и признак ветки по умолчанию.</summary>
public sealed record RepoBranchInfo(string Name, string Sha, bool IsDefault);

/// <summary>Тег репозитория: имя и коммит.</summary>
public sealed record RepoTagInfo(string Name, string Sha);
