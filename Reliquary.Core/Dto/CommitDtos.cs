/*
 * Immutable records that System.Text.Json writes and reads under the camelCase keys set by each
 * JsonPropertyName attribute, so renaming a C# property leaves the JSON shape unchanged.
 * CommitDetail nests its file entries as a list of CommitFileInfo records, while FileDiffResponse
 * stands alone, keyed by a sha and a path.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Reliquary.Core.Dto;

public sealed record CommitFileInfo(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("oldPath")] string OldPath,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("binary")] bool Binary,
    [property: JsonPropertyName("hasDiff")] bool HasDiff,
    [property: JsonPropertyName("additions")] int Additions,
    [property: JsonPropertyName("deletions")] int Deletions);

/// <summary>
/// The abbreviated sha is sent under the key "short", not the property name; each Files element is
/// written as a nested CommitFileInfo object.
/// </summary>
public sealed record CommitDetail(
    [property: JsonPropertyName("sha")] string Sha,
    [property: JsonPropertyName("short")] string Short,
    [property: JsonPropertyName("authorName")] string AuthorName,
    [property: JsonPropertyName("authorEmail")] string AuthorEmail,
    [property: JsonPropertyName("authorTime")] string AuthorTime,
    [property: JsonPropertyName("subject")] string Subject,
    [property: JsonPropertyName("body")] string Body,
    [property: JsonPropertyName("parents")] IReadOnlyList<string> Parents,
    [property: JsonPropertyName("isMerge")] bool IsMerge,
    [property: JsonPropertyName("truncated")] bool Truncated,
    [property: JsonPropertyName("files")] IReadOnlyList<CommitFileInfo> Files);

public sealed record FileDiffResponse(
    [property: JsonPropertyName("sha")] string Sha,
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("binary")] bool Binary,
    [property: JsonPropertyName("tooLarge")] bool TooLarge,
    [property: JsonPropertyName("text")] string Text);
