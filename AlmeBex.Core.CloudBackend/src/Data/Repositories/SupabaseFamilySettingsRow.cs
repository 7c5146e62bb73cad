/*
 * Maps the family_settings table to a Postgrest model and reads one family's row by its key. The
 * property initialisers are the values a new row object starts with: reminders and streak nudges
 * on, reminders at 19:00 (hour 19, minute 0) in "UTC", and the "reveal_missed" help style. The
 * repository filters on family_id and keeps only the first returned model.
 */
using System.Text.Json.Nodes;
using Supabase.Postgrest.Attributes;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>Supabase public.family_settings row.</summary>
[Table("family_settings")]
internal class SupabaseFamilySettingsRow : Supabase.Postgrest.Models.BaseModel
{
    /// <summary>
    /// family_id is both the primary key and the only filter GetByFamilyIdAsync uses, so at most
    /// one row is expected per family.
    /// </summary>
    [PrimaryKey("family_id")]
    public Guid FamilyId { get; set; }

    [Column("hide_other_parent_names")]
    public bool HideOtherParentNames { get; set; }

    [Column("reminders_enabled")]
    public bool RemindersEnabled { get; set; } = true;

    /// <summary>
    /// Read together with ReminderLocalMinute, whose default is 0, so an unset row means 19:00 in
    /// the zone named by Timezone.
    /// </summary>
    [Column("reminder_local_hour")]
    public int ReminderLocalHour { get; set; } = 19;

    [Column("reminder_local_minute")]
    public int ReminderLocalMinute { get; set; }

    [Column("streak_nudges_enabled")]
    public bool StreakNudgesEnabled { get; set; } = true;

    [Column("timezone")]
    public string Timezone { get; set; } = "UTC";

    [Column("worksheet_help_style")]
    public string WorksheetHelpStyle { get; set; } = "reveal_missed";
}

/// <summary>Reads a family's <c>family_settings</c> row.</summary>
internal sealed class SupabaseFamilySettingsRepository(CancellableTable<SupabaseFamilySettingsRow> rows)
{
    /// <summary>The family's settings, or null when it has none yet.</summary>
    public async Task<SupabaseFamilySettingsRow?> GetByFamilyIdAsync(Guid familyId) =>
        (await rows.Table.Where(r => r.FamilyId == familyId).Get(rows.Ct)).Models.FirstOrDefault();
}
