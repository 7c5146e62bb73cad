using System;
using Microsoft.Extensions.Logging;
using Supabase;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using Supabase.Realtime.Interfaces;
using Supabase.Realtime.PostgresChanges;
using Supabase.Realtime.Socket;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Teaching;
using BaseModel = Supabase.Postgrest.Models.BaseModel;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

// Reader comment store backed by Supabase. Writes, soft-deletes and lists
// flow through PostgREST; comments are stored inline on `reader_notes`,
// with SupabaseReaderNoteRow.DeletedAt as the soft-delete marker.
// Realtime changes on reader_notes are handled by HandleRealtime.

[Table("reader_notes")]
internal class SupabaseReaderNoteRow : BaseModel
{
    /// <summary>
    /// False leaves the id out of inserts, so the database has to supply it.
    /// </summary>
    [PrimaryKey("id", false)]
    public Guid Id { get; set; }

    [Column("reader_id")]
    public Guid ReaderId { get; set; }

    /// <summary>
    /// Each activity link is optional. The type allows a note with none, one or several of them
    /// set.
    /// </summary>
    [Column("session_id")]
    public Guid? SessionId { get; set; }

    [Column("spelling_session_id")]
    public Guid? SpellingSessionId { get; set; }

    [Column("flashcard_session_id")]
    public Guid? FlashcardSessionId { get; set; }

    [Column("game_result_id")]
    public Guid? GameResultId { get; set; }

    [Column("recall_check_run_id")]
    public Guid? RecallCheckRunId { get; set; }

    [Column("body")]
    public string Body { get; set; } = "";

    /// <summary>
    /// AuthorId is nullable, but AuthorName and AuthorKind are non-nullable strings that default to
    /// empty.
    /// </summary>
    [Column("author_id")]
    public Guid? AuthorId { get; set; }

    [Column("author_name")]
    public string AuthorName { get; set; } = "";

    [Column("author_kind")]
    public string AuthorKind { get; set; } = "";

    [Column("created_at")]
    public DateTimeOffset CreatedAt { get; set; }

    [Column("superseded_by")]
    public Guid? SupersededBy { get; set; }

    [Column("deleted_at")]
    public DateTimeOffset? DeletedAt { get; set; }

    [Column("deleted_by_name")]
    public string? DeletedByName { get; set; }

    /// <summary>
    /// Only this flag defaults to true. A row built in code without setting the flags is shown to
    /// the reader and hidden from parents and teachers.
    /// </summary>
    [Column("visible_to_reader")]
    public bool VisibleToReader { get; set; } = true;

    [Column("visible_to_parents")]
    public bool VisibleToParents { get; set; }

    [Column("visible_to_teachers")]
    public bool VisibleToTeachers { get; set; }

    /// <summary>What the comment is pinned to (a <see cref="CommentAnchorKind"/>), with AnchorId; null when unpinned.</summary>
    [Column("anchor_kind")]
    public CommentAnchorKind? AnchorKind { get; set; }

    [Column("anchor_id")]
    public Guid? AnchorId { get; set; }

    /// <summary>
    /// Anchor is built only when both AnchorKind and AnchorId are set; one without the other gives
    /// no anchor. Underscores are stripped before the case-insensitive parse, so a stored
    /// "guardian_lens" is parsed as "guardianlens", and text that matches no CommentAuthorKind
    /// falls back to Learner.
    /// </summary>
    internal ReaderComment ToDomain() => new()
    {
        Id = Id,
        ReaderId = ReaderId,
        SessionId = SessionId,
        Anchor = AnchorKind is { } kind && AnchorId is { } anchorId ? new CommentAnchor(kind, anchorId) : null,
        Body = Body,
        AuthorId = AuthorId,
        AuthorName = AuthorName,
        AuthorKind = Enum.TryParse<CommentAuthorKind>(AuthorKind.Replace("_", ""), ignoreCase: true, out var kindOfAuthor)
            ? kindOfAuthor
            : CommentAuthorKind.Learner,
        CreatedAt = CreatedAt,
        SupersededBy = SupersededBy,
        DeletedAt = DeletedAt,
        DeletedByName = DeletedByName,
        Audience = new CommentAudience(VisibleToReader, VisibleToParents, VisibleToTeachers),
    };
}

/// <summary>A teacher a comment was addressed to.</summary>
[Table("reader_note_targets")]
internal class SupabaseReaderNoteTargetRow : BaseModel
{
    /// <summary>
    /// Both key columns are inserted (true), because the caller supplies the note and teacher ids;
    /// the pair forms the row's key.
    /// </summary>
    [PrimaryKey("note_id", true)]
    public Guid NoteId { get; set; }

    [PrimaryKey("teacher_id", true)]
    public Guid TeacherId { get; set; }

    [Column("teacher_name")]
    public string? TeacherName { get; set; }
}

public sealed class SupabaseReaderCommentRepository : IReaderCommentRepository
{
    private const string NotAllowedToken = "not_allowed";
    private const string NotAllowedMessage = "You don't have permission to do that.";

    private readonly Client _supabase;
    private readonly IAuthService _auth;
    private readonly ILogger<SupabaseReaderCommentRepository> _logger;

    public SupabaseReaderCommentRepository(
        Client supabase,
        IAuthService auth,
        IRealtimeConnectionGate realtimeGate,
        ILogger<SupabaseReaderCommentRepository> logger)
    {
        _supabase = supabase;
        _auth = auth;
        _logger = logger;

        // The handler takes every change type on reader_notes, so inserts, updates and deletes all
        // reach HandleRealtime.
        realtimeGate.SubscribeInBackground("reader_notes", () =>
            _supabase.From<SupabaseReaderNoteRow>().On(PostgresChangesOptions.ListenType.All, HandleRealtime));
    }

    public event EventHandler<RepositoryChangedEventArgs<ReaderComment>>? Changed;

    private void HandleRealtime(IRealtimeChannel sender, PostgresChangesResponse change)
    {
        // Falls back to the old record when the payload has no new one. Every change with a row,
        // soft deletes included, is raised as an Upsert of that row.
        var row = change.Model<SupabaseReaderNoteRow>() ?? change.OldModel<SupabaseReaderNoteRow>();
        Changed?.Invoke(this, row is null
            ? RepositoryChangedEventArgs<ReaderComment>.Empty
            : RepositoryChangedEventArgs<ReaderComment>.Upsert(row.ToDomain()));
    }

    public async Task<IReadOnlyList<ReaderComment>> ListForReaderAsync(Guid readerId, CancellationToken ct = default)
    {
        // Soft-deleted notes are filtered out on the server, and the rest come oldest first.
        var response = await _supabase.From<SupabaseReaderNoteRow>()
            .Where(r => r.ReaderId == readerId && r.DeletedAt == null)
            .Order(r => r.CreatedAt, Supabase.Postgrest.Constants.Ordering.Ascending)
            .Get(ct);
        return response.Models.Select(r => r.ToDomain()).ToList();
    }

    /// <summary>A comment on one's own work is the learner's; anyone else writes as a guardian.</summary>
    public async Task<Guid> AddAsync(Guid readerId, string body, CommentAnchor? anchor, CommentAudience audience,
        IReadOnlyList<Guid>? teacherIds = null, CancellationToken ct = default)
    {
        var authorId = _auth.CurrentUserId;
        // SessionId is filled only for a Session anchor, so other anchor kinds leave the activity
        // link columns null. The author is the signed-in user: if that user is the reader, the
        // kind is "learner", otherwise "guardian_lens". AuthorName is empty when there is no
        // display name, and CreatedAt uses the client's clock.
        var response = await _supabase.From<SupabaseReaderNoteRow>().Insert(new SupabaseReaderNoteRow
        {
            ReaderId = readerId,
            SessionId = anchor is { Kind: CommentAnchorKind.Session } session ? session.Id : null,
            AnchorKind = anchor?.Kind,
            AnchorId = anchor?.Id,
            Body = body,
            AuthorId = authorId,
            AuthorName = _auth.CurrentDisplayName ?? "",
            AuthorKind = authorId == readerId ? "learner" : "guardian_lens",
            CreatedAt = DateTimeOffset.UtcNow,
            VisibleToReader = audience.Reader,
            VisibleToParents = audience.Parents,
            VisibleToTeachers = audience.Teachers,
        }, cancellationToken: ct);
        // The insert returns the stored row, and its generated id is needed for the targets below,
        // so an empty response throws.
        var row = response.Models.FirstOrDefault()
            ?? throw new InvalidOperationException("No row returned from insert reader_notes.");
        // Targets are written only after the note exists, because they reference its new id. If
        // writing them throws, the note stays but Changed is not raised.
        if (teacherIds is { Count: > 0 }) await SetTargetsAsync(row.Id, teacherIds, ct);
        Changed?.Invoke(this, RepositoryChangedEventArgs<ReaderComment>.Create(row.Id, row.ToDomain()));
        return row.Id;
    }

    /// <summary>The teachers named on the reader's surviving comments.</summary>
    public async Task<IReadOnlyList<ReaderCommentTarget>> ListTargetsAsync(Guid readerId, CancellationToken ct = default)
    {
        // Only ids of comments that are not soft-deleted are used, so targets of deleted comments
        // are left out.
        var ids = (await ListForReaderAsync(readerId, ct)).Select(c => (object)c.Id).ToList();
        // With no comments, the request for targets is skipped.
        if (ids.Count == 0) return [];
        var response = await _supabase.From<SupabaseReaderNoteTargetRow>()
            .Filter("note_id", Supabase.Postgrest.Constants.Operator.In, ids)
            .Get(ct);
        // A target with no stored teacher name is given an empty name.
        return response.Models.Select(t => new ReaderCommentTarget(t.NoteId, t.TeacherId, t.TeacherName ?? "")).ToList();
    }

    /// <summary>A null audience or teacher list leaves that part as it was.</summary>
    public async Task<Guid> EditAsync(Guid commentId, string body, CommentAudience? audience = null,
        IReadOnlyList<Guid>? teacherIds = null, CancellationToken ct = default)
    {
        // The body is always overwritten, and the update touches only the row with this id.
        var query = _supabase.From<SupabaseReaderNoteRow>().Where(r => r.Id == commentId).Set(r => r.Body, body);
        if (audience is { } a)
        {
            query = query.Set(r => r.VisibleToReader, a.Reader)
                .Set(r => r.VisibleToParents, a.Parents)
                .Set(r => r.VisibleToTeachers, a.Teachers);
        }
        // No updated row means no comment matched the id. The method then throws before any
        // targets are changed.
        var row = (await query.Update(cancellationToken: ct)).Models.FirstOrDefault()
            ?? throw new InvalidOperationException($"Comment not found: {commentId}");
        // A null list keeps the current targets, while an empty list clears them all, because
        // SetTargetsAsync deletes first and then returns.
        if (teacherIds is not null) await SetTargetsAsync(commentId, teacherIds, ct);
        Changed?.Invoke(this, RepositoryChangedEventArgs<ReaderComment>.Update(commentId, row.ToDomain()));
        return commentId;
    }

    /// <summary>
    /// A soft delete stamps the current time and the current display name; the row itself is kept.
    /// </summary>
    public Task DeleteAsync(Guid commentId, CancellationToken ct = default) =>
        SetDeletedAsync(commentId, DateTimeOffset.UtcNow, _auth.CurrentDisplayName, ct);

    /// <summary>
    /// Clearing both fields makes the comment show up in ListForReaderAsync again.
    /// </summary>
    public Task RestoreAsync(Guid commentId, CancellationToken ct = default) =>
        SetDeletedAsync(commentId, null, null, ct);

    private async Task SetDeletedAsync(Guid commentId, DateTimeOffset? deletedAt, string? deletedByName, CancellationToken ct)
    {
        var response = await _supabase.From<SupabaseReaderNoteRow>()
            .Where(r => r.Id == commentId)
            .Set(r => r.DeletedAt!, deletedAt)
            .Set(r => r.DeletedByName!, deletedByName)
            .Update(cancellationToken: ct);
        // When no row matches, nothing happens and no event is raised. EditAsync throws in the
        // same case.
        if (response.Models.FirstOrDefault() is { } row)
            Changed?.Invoke(this, RepositoryChangedEventArgs<ReaderComment>.Update(commentId, row.ToDomain()));
    }

    /// <summary>Replaces the comment's teachers, each with the display name it has now.</summary>
    private async Task SetTargetsAsync(Guid commentId, IReadOnlyList<Guid> teacherIds, CancellationToken ct)
    {
        // Existing targets are deleted first, which makes this a replace. If a later step fails,
        // the comment is left with no targets.
        await _supabase.From<SupabaseReaderNoteTargetRow>().Where(t => t.NoteId == commentId).Delete(cancellationToken: ct);
        if (teacherIds.Count == 0) return;
        // Display names are looked up in one request, using an In filter on the given ids.
        var teachers = await _supabase.From<SupabasePublicUserRow>()
            .Filter("id", Supabase.Postgrest.Constants.Operator.In, teacherIds.Select(id => (object)id).ToList())
            .Get(ct);
        var names = teachers.Models.ToDictionary(u => u.Id, u => u.DisplayName);
        // Distinct keeps a repeated id from producing two rows with the same key: [A, A, B] gives
        // two rows. An id with no matching user gets a null TeacherName, which ListTargetsAsync
        // turns into an empty name.
        await _supabase.From<SupabaseReaderNoteTargetRow>().Insert(teacherIds.Distinct().Select(id => new SupabaseReaderNoteTargetRow
        {
            NoteId = commentId,
            TeacherId = id,
            TeacherName = names.GetValueOrDefault(id),
        }).ToList(), cancellationToken: ct);
    }
}
