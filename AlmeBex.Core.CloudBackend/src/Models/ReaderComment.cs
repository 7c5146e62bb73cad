namespace AlmeBex.Core.CloudBackend.Models;

using System;
using AlmeBex.Core.Teaching;

/// <summary>
/// 朗讀回放留言 · 對應 cloud.reader_comments 表。
/// 不繼承 CloudEntity（無 RowVersion / SyncedAt · cheap insert · cascade tombstone）。
/// 跨房間留言 reader_id + 姊妹共學（主+姊妹 session）模型見 A.4.1 引。
/// </summary>
public sealed class ReaderComment
{
    public Guid Id { get; set; }

    /// <summary>艾孩（孩子）的 user_id · 跨房間鎖桌面 UUID</summary>
    public Guid ReaderId { get; set; }

    /// <summary>留言綁定的 reading_session UUID · 孩子被刪 cascade</summary>
    public Guid? SessionId { get; set; }

    /// <summary>anchor · 把留言釘到原文特定時間點</summary>
    public CommentAnchor? Anchor { get; set; }

    public string? Body { get; set; }

    public Guid? AuthorId { get; set; }
    public string? AuthorName { get; set; }
    public CommentAuthorKind AuthorKind { get; set; }

    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>逆向指標 · 替換舊 comment</summary>
    public Guid? SupersededBy { get; set; }

    /// <summary>
    /// Deletion is soft: the row stays, and this timestamp is what IsDeleted and IsLive check.
    /// </summary>
    public DateTimeOffset? DeletedAt { get; set; }
    public string? DeletedByName { get; set; }

    /// <summary>Who may read the comment besides its author.</summary>
    public CommentAudience Audience { get; set; }

    /// <summary>
    /// Live means neither superseded nor deleted. A superseded comment still reports IsDeleted as
    /// false, so filter current comments with IsLive.
    /// </summary>
    public bool IsLive => SupersededBy == null && DeletedAt == null;
    public bool IsDeleted => DeletedAt != null;
}

/// <summary>cloud teaching_comments 子 entity target shape（teacher/parent UserId 對齊）</summary>
public readonly record struct ReaderCommentTarget(
    Guid CommentId,
    Guid TeacherId,
    string TeacherName);
