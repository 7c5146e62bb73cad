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
    }

    public event EventHandler<RepositoryChangedEventArgs<ReaderComment>>? Changed;

    private void HandleRealtime(IRealtimeChannel sender, PostgresChangesResponse change)
    {
    }
}
