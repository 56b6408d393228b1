/*
 * Immutable data records describing issues with their comment threads, the payloads for creating
 * and editing issues and comments, and vault version metadata; none has any behavior.
 */
namespace Reliquary.Core.Dto;

/// <summary>Full issue detail, including its comment thread.</summary>
public sealed record IssueDetail(
    int Number,
    string Title,
    string State,
    string AuthorLogin,
    string CreatedAt,
    string UpdatedAt,
    int Comments,
    string Body,
    string? ClosedAt,
    IReadOnlyList<CommentInfo> CommentsThread);

/// <summary>
/// Body defaults to null, so only Title must be given.
/// </summary>
public sealed record CreateIssueRequest(string Title, string? Body = null);

/// <summary>
/// All three members default to null, so a caller may set any subset.
/// </summary>
public sealed record PatchIssueRequest(string? Title = null, string? Body = null, string? State = null);

public sealed record CreateCommentRequest(string Body);

/// <summary>Vault version metadata.</summary>
public sealed record VaultVersionInfo(
    long Id,
    long NodeId,
    int VersionNumber,
    string Title,
    string Description,
    long Size,
    string StorageKind,
    string CreatedAt,
    string CreatedByLogin);
