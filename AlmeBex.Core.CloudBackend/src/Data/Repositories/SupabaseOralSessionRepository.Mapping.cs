using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Oral;

namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>Row ↔ model mapping. Areas are stored snake_case ("vowel_length"), bands by name ("AtRung").</summary>
public sealed partial class SupabaseOralSessionRepository
{
    private readonly record struct FeedbackEntry(OralFeedbackArea? Area, OralBand? Band, string Text);

    private static OralSession ToOralSession(SupabaseOralSessionRow row) => new()
    {
        Id = row.Id,
        UserId = row.UserId,
        FamilyId = row.FamilyId,
        BookId = row.BookId,
        BookTitleSnapshot = row.BookTitleSnapshot,
        PageNumber = row.PageNumber,
        Language = row.Language,
        Rung = (OralRung)row.Rung,
        StimulusKind = row.StimulusKind,
        VideoClipId = row.VideoClipId,
        VideoTitleSnapshot = row.VideoTitleSnapshot,
        LevelLabel = row.LevelLabel,
        GlossLanguage = row.GlossLanguage,
        ConversationId = row.ConversationId,
        ReadingSessionId = row.ReadingSessionId,
        StartedAt = row.StartedAt,
        CompletedAt = row.CompletedAt,
    };

    private static OralTurn ToOralTurn(SupabaseOralTurnRow row) => new()
    {
        SessionId = row.SessionId,
        TurnIndex = row.TurnIndex,
        Speaker = row.Speaker,
        Text = row.Text,
        English = row.English,
        Gloss = row.Gloss,
        AudioPath = row.AudioPath,
        AsrRoute = row.AsrRoute,
        DurationMs = row.DurationMs,
        Replays = row.Replays,
        SlowerUsed = row.SlowerUsed,
        EnglishUsed = row.EnglishUsed,
        CreatedAt = row.CreatedAt,
    };

    private static string AreaToWire(OralFeedbackArea area) =>
        System.Text.Json.JsonNamingPolicy.SnakeCaseLower.ConvertName(area.ToString());

    private static OralFeedbackArea? AreaFromWire(string? wire) =>
        Enum.GetValues<OralFeedbackArea>().Where(a => AreaToWire(a) == wire).Select(a => (OralFeedbackArea?)a).FirstOrDefault();

    private static OralBand? BandFromWire(string? wire) =>
        Enum.TryParse(wire, ignoreCase: false, out OralBand band) ? band : null;

    private static FeedbackEntry ParseFeedbackRow(SupabaseOralFeedbackRow row) =>
        new(AreaFromWire(row.Area), BandFromWire(row.Band), row.Evidence ?? string.Empty);

    private static FeedbackEntry ParseOverrideRow(SupabaseOralFeedbackOverrideRow row) =>
        new(AreaFromWire(row.Area), BandFromWire(row.Band), row.OverriddenByName ?? string.Empty);

    /// <summary>A row with an unknown area or band is dropped.</summary>
    private static bool IsValidFeedbackEntry(FeedbackEntry entry) => entry.Area is not null && entry.Band is not null;

    private static bool IsValidOverrideEntry(FeedbackEntry entry) => IsValidFeedbackEntry(entry);

    private static OralFeedbackItem ToFeedbackItem(FeedbackEntry entry) => new(entry.Area!.Value, entry.Band!.Value, entry.Text);

    private static OralFeedbackOverride ToFeedbackOverride(FeedbackEntry entry) => new(entry.Area!.Value, entry.Band!.Value, entry.Text);

    private static SupabaseOralFeedbackRow ToFeedbackRow(Guid sessionId, OralFeedbackItem item) => new()
    {
        SessionId = sessionId,
        Area = AreaToWire(item.Area),
        Band = item.Band.ToString(),
        Evidence = item.Evidence,
    };
}

/// <summary>Where oral turn audio is stored: the recordings bucket the reading sessions use.</summary>
internal static class OralTurnAudio
{
    public const string BucketName = "recordings";
}
