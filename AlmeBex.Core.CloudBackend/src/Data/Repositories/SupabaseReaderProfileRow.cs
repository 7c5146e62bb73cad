namespace AlmeBex.Core.CloudBackend.Data.Repositories;

using System;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

/// <summary>
/// Supabase wire-side shape for <c>public.reader_profiles</c> (composite
/// PK <c>(user_id, language)</c>). Backs the per-learner per-language
/// profile repository.
///
/// Columns: composite PK, four language-exposure categories, optional
/// consent fields (<c>consented_by</c> / <c>consented_at</c>) and the
/// <c>created_at</c> / <c>updated_at</c> timestamps. <c>created_at</c>
/// is never sent on insert or update.
/// </summary>
[Table("reader_profiles")]
internal class SupabaseReaderProfileRow : BaseModel
{
    /// <summary>
    /// With shouldInsert set to true, both key columns are part of the insert payload, so the
    /// client must supply user_id and language.
    /// </summary>
    [PrimaryKey("user_id", shouldInsert: true)]
    public Guid UserId { get; set; }

    [PrimaryKey("language", shouldInsert: true)]
    public string Language { get; set; } = "";

    /// <summary>
    /// The exposure categories travel as strings. A row built without a value sends the empty
    /// string.
    /// </summary>
    [Column("home_chinese", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public string HomeChinese { get; set; } = "";

    [Column("outside_chinese", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public string OutsideChinese { get; set; } = "";

    [Column("leisure_reading_chinese", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public string LeisureReadingChinese { get; set; } = "";

    [Column("media_chinese", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public string MediaChinese { get; set; } = "";

    [Column("consented_by", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public Guid? ConsentedBy { get; set; }

    [Column("consented_at", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public DateTimeOffset? ConsentedAt { get; set; }

    /// <summary>
    /// Because it is ignored on both insert and update, created_at is never sent, and the database
    /// value stands.
    /// </summary>
    [Column("created_at", ignoreOnInsert: true, ignoreOnUpdate: true)]
    public DateTimeOffset CreatedAt { get; set; }

    [Column("updated_at", ignoreOnInsert: false, ignoreOnUpdate: false)]
    public DateTimeOffset UpdatedAt { get; set; }
}
