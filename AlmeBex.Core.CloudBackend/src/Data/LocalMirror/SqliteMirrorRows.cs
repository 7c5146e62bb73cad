/*
 * Holds the column lists and parameter binders that the mirror stores use when they read and write
 * rows through plain SQLite commands instead of EF. A store puts a *Columns list into its SELECT
 * and reads the result by ordinal, and before an upsert it calls the matching Bind method. That
 * method adds one named parameter per column through SqliteValues.Bind, so Guids, dates, enums and
 * arrays land in the same text forms the EF mirror reads. The SQL with its @ names is written by
 * the caller; each Bind method only fills a command the caller created, and its parameter names
 * must match that SQL.
 */
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Data.LocalMirror;

/// <summary>
/// Shared plain-SQLite mirror helpers used by both local mirror stores.
///
/// Every SELECT in those stores names its columns explicitly (never <c>SELECT *</c>) and reads them
/// by a running ordinal index that MUST match the C# object initializer's property order. Both sides
/// are driven from the SAME <c>*Columns</c> constant so the SELECT list (SQL) and the initializer
/// (C#) cannot drift. Binding code drives every SQLite parameter through the helpers in
/// <see cref="SqliteValues"/>.
/// </summary>
public static class SqliteMirrorRows
{
    // ---- Column lists (SELECT-list side). Each must match its model's initializer order exactly.
    public const string UserColumns = "Id, FamilyId, AuthUserId, DisplayName, Username, Role, BirthDate, AvatarUrl, CreatedAt, UpdatedAt, RemovedAt, PurgeAfter";
    /// <summary>
    /// 47 columns, ordinals 0 to 46, with the share columns after ContentType. A new column goes in here, at the
    /// same position in the Book initializer, and in BindBook. DeletedAt is read like any other
    /// column, because the EF query filter on it does not apply to SQL built from this list.
    /// </summary>
    public const string BookColumns = "Id, FamilyId, Title, Author, SubjectHeadingsBisac, SubjectTags, Summary, Isbn, Eisbn, Publisher, PublisherLocation, PublicationDate, Edition, TitleTranslated, AuthorTranslated, SummaryTranslated, PublisherTranslated, PublisherLocationTranslated, EditionTranslated, Language, PageCount, ReadingGrade, HskBand, Complexity, Status, Visibility, Source, SourceFilename, AddedBy, AddedAt, PublishedAt, CoverBlobPath, CoverIsDefault, ContentHash, CoverPHash, MetadataSource, MetadataConfidence, NeedsReview, UpdatedAt, Version, DeletedAt, ContentType, ExampleSourceId, SharedSourceBookId, SharedByUserId, SharedByName, SharedForReaderId";
    /// <summary>
    /// 16 columns, ordinals 0 to 15, one for each parameter BindPage binds.
    /// </summary>
    public const string PageColumns = "Id, BookId, PageNumber, ImageBlobPath, OriginalOcrText, ReferenceText, Pinyin, EnglishTranslation, Skipped, EditedBy, EditedAt, UpdatedAt, Version, PrintedPinyin, TextSource, TextSourceAt";
    /// <summary>
    /// 16 columns, matching the 16 parameters BindSession binds, in the same order.
    /// </summary>
    public const string SessionColumns = "Id, UserId, BookId, StartedAt, EndedAt, Mode, DeviceName, AppVersion, Remark, RecordingBlobPath, CaptureId, CaptureKind, EchoUnit, Status, UpdatedAt, OriginalRecordingBlobPath";
    /// <summary>
    /// 14 columns; SessionId comes first because it is the Analyses key, and BindAnalysis binds the
    /// same 14 values.
    /// </summary>
    public const string AnalysisColumns = "SessionId, OverallScorePct, WordsExpected, WordsCorrect, WordsMissed, WordsSubstituted, WordsInserted, TranscriptJson, AlignmentJson, GeneratedAt, AnalysisAppVersion, PartialWordsAttempted, PartialWordsTotal, ReferenceScope";
    /// <summary>
    /// 9 columns, one for each SyncQueueEntry property, in the order BindQueueEntry binds them.
    /// </summary>
    public const string QueueColumns = "Id, EntityType, EntityId, Operation, PayloadJson, AttemptCount, LastError, CreatedAt, LastAttemptAt";

    // ---- Binding side: upsert params shared by both stores.

    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void BindUser(global::Microsoft.Data.Sqlite.SqliteCommand cmd, User u)
    {
        // Parameter names must match the @ names in the upsert SQL: 12 parameters, one per
        // UserColumns entry.
        cmd.Parameters.Bind("@id", u.Id);
        cmd.Parameters.Bind("@fid", u.FamilyId);
        cmd.Parameters.Bind("@au", u.AuthUserId);
        cmd.Parameters.Bind("@dn", u.DisplayName);
        cmd.Parameters.Bind("@un", u.Username);
        cmd.Parameters.Bind("@role", u.Role);
        cmd.Parameters.Bind("@bd", u.BirthDate);
        cmd.Parameters.Bind("@av", u.AvatarUrl);
        cmd.Parameters.Bind("@ca", u.CreatedAt);
        cmd.Parameters.Bind("@ua", u.UpdatedAt);
        cmd.Parameters.Bind("@ra", u.RemovedAt);
        cmd.Parameters.Bind("@pa", u.PurgeAfter);
    }

    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void BindBook(global::Microsoft.Data.Sqlite.SqliteCommand cmd, Book b)
    {
        cmd.Parameters.Bind("@id", b.Id);
        cmd.Parameters.Bind("@fid", b.FamilyId);
        cmd.Parameters.Bind("@t", b.Title);
        cmd.Parameters.Bind("@a", b.Author);
        cmd.Parameters.Bind("@sh", b.SubjectHeadingsBisac);
        cmd.Parameters.Bind("@st", b.SubjectTags);
        cmd.Parameters.Bind("@s", b.Summary);
        cmd.Parameters.Bind("@isbn", b.Isbn);
        cmd.Parameters.Bind("@eisbn", b.Eisbn);
        cmd.Parameters.Bind("@pub", b.Publisher);
        cmd.Parameters.Bind("@pubLoc", b.PublisherLocation);
        cmd.Parameters.Bind("@pubDate", b.PublicationDate);
        cmd.Parameters.Bind("@ed", b.Edition);
        cmd.Parameters.Bind("@tT", b.TitleTranslated);
        cmd.Parameters.Bind("@tAuthor", b.AuthorTranslated);
        cmd.Parameters.Bind("@tSummary", b.SummaryTranslated);
        cmd.Parameters.Bind("@tPub", b.PublisherTranslated);
        cmd.Parameters.Bind("@tPubLoc", b.PublisherLocationTranslated);
        cmd.Parameters.Bind("@tEd", b.EditionTranslated);
        cmd.Parameters.Bind("@lang", b.Language);
        cmd.Parameters.Bind("@pc", b.PageCount);
        // ReadingGrade becomes invariant text first, so a grade of 2.5 binds as 2.5 even under a
        // culture that writes 2,5; a null grade stays null and binds as DBNull.
        cmd.Parameters.Bind("@rg", b.ReadingGrade?.ToString(System.Globalization.CultureInfo.InvariantCulture));
        cmd.Parameters.Bind("@hb", b.HskBand);
        cmd.Parameters.Bind("@cx", b.Complexity);
        cmd.Parameters.Bind("@st2", b.Status);
        cmd.Parameters.Bind("@vi", b.Visibility);
        // Source is a BookSource enum, so SqliteValues binds its name, for example Upload,
        // matching the enum-to-name convention in the context.
        cmd.Parameters.Bind("@src", b.Source);
        cmd.Parameters.Bind("@sf", b.SourceFilename);
        cmd.Parameters.Bind("@ab", b.AddedBy);
        cmd.Parameters.Bind("@aa", b.AddedAt);
        cmd.Parameters.Bind("@pa", b.PublishedAt);
        cmd.Parameters.Bind("@cb", b.CoverBlobPath);
        // A bool falls through SqliteValues to the raw value, which Microsoft.Data.Sqlite stores
        // as the integer 0 or 1.
        cmd.Parameters.Bind("@ci", b.CoverIsDefault);
        cmd.Parameters.Bind("@ch", b.ContentHash);
        cmd.Parameters.Bind("@ph", b.CoverPHash);
        cmd.Parameters.Bind("@ms", b.MetadataSource);
        cmd.Parameters.Bind("@mc", b.MetadataConfidence);
        cmd.Parameters.Bind("@nr", b.NeedsReview);
        cmd.Parameters.Bind("@ua", b.UpdatedAt);
        cmd.Parameters.Bind("@v", b.Version);
        // DeletedAt is bound even when set, so an upsert writes a soft delete into the mirror row
        // as well; null binds as DBNull.
        cmd.Parameters.Bind("@da", b.DeletedAt);
        // ContentType is a BookContentType enum and binds by name; the share columns after it keep
        // the order they have in BookColumns.
        cmd.Parameters.Bind("@ct", b.ContentType);
        cmd.Parameters.Bind("@ex", b.ExampleSourceId);
        cmd.Parameters.Bind("@ssb", b.SharedSourceBookId);
        cmd.Parameters.Bind("@sbu", b.SharedByUserId);
        cmd.Parameters.Bind("@sbn", b.SharedByName);
        cmd.Parameters.Bind("@sfr", b.SharedForReaderId);
    }

    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void BindPage(global::Microsoft.Data.Sqlite.SqliteCommand cmd, Page p)
    {
        cmd.Parameters.Bind("@id", p.Id);
        cmd.Parameters.Bind("@bid", p.BookId);
        cmd.Parameters.Bind("@pn", p.PageNumber);
        cmd.Parameters.Bind("@ip", p.ImageBlobPath);
        cmd.Parameters.Bind("@ocr", p.OriginalOcrText);
        cmd.Parameters.Bind("@ref", p.ReferenceText);
        cmd.Parameters.Bind("@pin", p.Pinyin);
        cmd.Parameters.Bind("@eng", p.EnglishTranslation);
        // Skipped is a bool and binds as 0 or 1.
        cmd.Parameters.Bind("@sk", p.Skipped);
        cmd.Parameters.Bind("@eb", p.EditedBy);
        cmd.Parameters.Bind("@ea", p.EditedAt);
        cmd.Parameters.Bind("@ua", p.UpdatedAt);
        cmd.Parameters.Bind("@v", p.Version);
        cmd.Parameters.Bind("@pp", p.PrintedPinyin);
        cmd.Parameters.Bind("@ts", p.TextSource);
        cmd.Parameters.Bind("@tsa", p.TextSourceAt);
    }

    /// <summary>
    /// Binds 16 parameters; Status here is a SessionStatus enum and binds by name, such as
    /// InProgress.
    /// </summary>
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void BindSession(global::Microsoft.Data.Sqlite.SqliteCommand cmd, ReadingSession s)
    {
        // Id, UserId and BookId are Guids and bind as upper-case text, the form SqliteValues gives
        // for rows written by EF.
        cmd.Parameters.Bind("@id", s.Id);
        cmd.Parameters.Bind("@uid", s.UserId);
        cmd.Parameters.Bind("@bid", s.BookId);
        // StartedAt binds as text with seven fractional digits and an offset, from the fixed
        // format in SqliteValues.
        cmd.Parameters.Bind("@sa", s.StartedAt);
        cmd.Parameters.Bind("@ea", s.EndedAt);
        cmd.Parameters.Bind("@m", s.Mode);
        cmd.Parameters.Bind("@dev", s.DeviceName);
        cmd.Parameters.Bind("@app", s.AppVersion);
        cmd.Parameters.Bind("@rm", s.Remark);
        cmd.Parameters.Bind("@rb", s.RecordingBlobPath);
        cmd.Parameters.Bind("@cid", s.CaptureId);
        cmd.Parameters.Bind("@ck", s.CaptureKind);
        cmd.Parameters.Bind("@eu", s.EchoUnit);
        cmd.Parameters.Bind("@st", s.Status);
        cmd.Parameters.Bind("@ua", s.UpdatedAt);
        cmd.Parameters.Bind("@orb", s.OriginalRecordingBlobPath);
    }

    /// <summary>
    /// Binds the 14 AnalysisColumns values, keyed by SessionId.
    /// </summary>
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void BindAnalysis(global::Microsoft.Data.Sqlite.SqliteCommand cmd, Analysis a)
    {
        cmd.Parameters.Bind("@sid", a.SessionId);
        // OverallScorePct is formatted with the invariant culture before binding, so 87.5 binds as
        // the text 87.5 whatever the current culture is.
        cmd.Parameters.Bind("@pct", a.OverallScorePct.ToString(System.Globalization.CultureInfo.InvariantCulture));
        cmd.Parameters.Bind("@we", a.WordsExpected);
        cmd.Parameters.Bind("@wc", a.WordsCorrect);
        cmd.Parameters.Bind("@wm", a.WordsMissed);
        cmd.Parameters.Bind("@ws", a.WordsSubstituted);
        cmd.Parameters.Bind("@wi", a.WordsInserted);
        cmd.Parameters.Bind("@tj", a.TranscriptJson);
        cmd.Parameters.Bind("@aj", a.AlignmentJson);
        cmd.Parameters.Bind("@ga", a.GeneratedAt);
        cmd.Parameters.Bind("@av", a.AnalysisAppVersion);
        cmd.Parameters.Bind("@pwa", a.PartialWordsAttempted);
        cmd.Parameters.Bind("@pwt", a.PartialWordsTotal);
        cmd.Parameters.Bind("@rs", a.ReferenceScope);
    }

    /// <summary>
    /// Binds the 9 QueueColumns values; EntityType and Operation are plain strings here, so they
    /// bind unchanged rather than through an enum name.
    /// </summary>
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void BindQueueEntry(global::Microsoft.Data.Sqlite.SqliteCommand cmd, SyncQueueEntry e)
    {
        cmd.Parameters.Bind("@id", e.Id);
        cmd.Parameters.Bind("@et", e.EntityType);
        cmd.Parameters.Bind("@eid", e.EntityId);
        cmd.Parameters.Bind("@op", e.Operation);
        cmd.Parameters.Bind("@pj", e.PayloadJson);
        // AttemptCount is an int and binds as is; LastError and LastAttemptAt bind as DBNull while
        // they are null.
        cmd.Parameters.Bind("@ac", e.AttemptCount);
        cmd.Parameters.Bind("@le", e.LastError);
        cmd.Parameters.Bind("@ca", e.CreatedAt);
        cmd.Parameters.Bind("@la", e.LastAttemptAt);
    }
}
