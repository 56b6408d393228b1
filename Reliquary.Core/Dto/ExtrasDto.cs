/*
 * Sealed positional records that group values into response shapes; they hold data only, with no
 * logic or shared state.
 */
namespace Reliquary.Core.Dto;

/// <summary>
/// Record equality compares the list properties by reference, so two responses holding equal nodes
/// in different list instances are unequal.
/// </summary>
public sealed record GraphResponse(
    string Branch,
    int Skip,
    int Limit,
    IReadOnlyList<GraphNodeInfo> Nodes,
    IReadOnlyList<GraphEdgeInfo> Edges,
    int Lanes,
    bool HasOlder);

public sealed record SearchMatchInfo(int Number, string Text);

public sealed record SearchFileInfo(string Path, IReadOnlyList<SearchMatchInfo> Matches);

public sealed record SearchResponse(
    string Query,
    string Rev,
    IReadOnlyList<SearchFileInfo> Files,
    int Matches,
    bool Truncated);

/// <summary>
/// The time and merge fields are plain strings, so nothing here parses or checks their format.
/// </summary>
public sealed record PullInfo(
    int Number,
    string Title,
    string State,
    string AuthorLogin,
    string SourceBranch,
    string TargetBranch,
    string CreatedAt,
    string UpdatedAt,
    string MergedAt,
    string MergedSha);

public sealed record PullCommit(string Sha, string Subject, string AuthorName, string AuthorTime);
