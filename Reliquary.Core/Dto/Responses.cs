/*
 * Immutable records that carry repository tree listings, file and readme contents, and commit
 * metadata as response data, with value equality from the record types.
 */
using System.Collections.Generic;

namespace Reliquary.Core.Dto;

public sealed record TreeEntryInfo(string Name, string Path, string Type, string Mode, string Sha)
{
    /// <summary>
    /// String equality is exact and case-sensitive, so an entry whose Type is anything other than
    /// "tree" or "commit" counts as neither a directory nor a submodule.
    /// </summary>
    public bool IsDir => Type == "tree";
    public bool IsSubmodule => Type == "commit";
}

public sealed record TreeResponse(string Rev, string Sha, string Path, IReadOnlyList<TreeEntryInfo> Entries);

public sealed record BlobResponse(
    string Rev,
    string Path,
    string Sha,
    long Size,
    bool Binary,
    bool TooLarge,
    bool IsMarkdown,
    string? Text);

public sealed record ReadmeResponse(
    string Rev,
    string Name,
    bool IsMarkdown,
    bool TooLarge,
    string? Text);

public sealed record CommitInfo(
    string Sha,
    string Short,
    string AuthorName,
    string AuthorEmail,
    string AuthorTime,
    string Subject,
    string Body,
    IReadOnlyList<string> Parents);
