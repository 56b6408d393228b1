namespace Reliquary.Core.Dto;

/// <summary>An issue.</summary>
public sealed record IssueInfo(
    int Number, string Title, string State, string AuthorLogin,
    string CreatedAt, string UpdatedAt, int Comments);

/// <summary>A single comment on an issue.</summary>
public sealed record CommentInfo(long Id, string AuthorLogin, string Body, string CreatedAt);
