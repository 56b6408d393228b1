/*
 * Records for a commit graph: nodes carry their parent shas and integer x/y positions, and edges
 * link commits by sha.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Reliquary.Core.Dto;

/// <summary>
/// One commit in <c>git log --all</c> annotated with a simple vertical lane position.
/// </summary>
public sealed record GraphNodeInfo(
    [property: JsonPropertyName("sha")] string Sha,
    [property: JsonPropertyName("parents")] IReadOnlyList<string> Parents,
    [property: JsonPropertyName("subject")] string Subject,
    [property: JsonPropertyName("authorName")] string AuthorName,
    [property: JsonPropertyName("authorTime")] string AuthorTime,
    [property: JsonPropertyName("x")] int X,
    [property: JsonPropertyName("y")] int Y,
    [property: JsonPropertyName("branchTips")] IReadOnlyList<string> BranchTips);

/// <summary>
/// Endpoints are plain sha strings, so an edge refers to nodes only through matching Sha values.
/// </summary>
public sealed record GraphEdgeInfo(
    [property: JsonPropertyName("from")] string From,
    [property: JsonPropertyName("to")] string To);
