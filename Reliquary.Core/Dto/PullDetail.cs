/*
 * Immutable record holding one pull's metadata, its commits, merge flags and diff text.
 */
namespace Reliquary.Core.Dto;

/// <summary>
/// Timestamps stay as plain strings, and DiffTooLarge is a separate flag carried beside Diff.
/// </summary>
public sealed record PullDetail(
    int Number,
    string Title,
    string State,
    string AuthorLogin,
    string SourceBranch,
    string TargetBranch,
    string CreatedAt,
    string UpdatedAt,
    string MergedAt,
    string MergedSha,
    string Body,
    string MergedByLogin,
    IReadOnlyList<PullCommit> Commits,
    bool Mergeable,
    bool Conflict,
    string Diff,
    bool DiffTooLarge);
