namespace AlmeBex.Core.CloudBackend.Models;

using System;
using System.ComponentModel.DataAnnotations.Schema;

/// <summary>
/// 閱讀 session · 對齊 cloud.reading_sessions 表。
/// 沒有 RowVersion / SyncedAt 欄 · 朗讀 session 是 write-once（沒有編輯衝突需求）· 只 Added + Updated（補 ended_at）兩階段 push。
///
/// Audit 場域（2026-05-07 schema audit）：
///   - UpdatedAt 新增 · DB 寫 entity_sync_touch() trigger 全欄 now() · 跟 WritingSession 對齊
///   - StartedAt / EndedAt 由 AppDbContext DateTimeNowUtc converter 主軸已 UTC
/// </summary>
public class ReadingSession
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public Guid? BookId { get; set; }
    /// <summary>
    /// The alignment snapshot treats this as time zero when it slices marks onto the session
    /// timeline, so changing it after creation shifts every mark.
    /// </summary>
    public DateTimeOffset StartedAt { get; set; }
    /// <summary>
    /// This stays null while the session runs. The row is pushed once when added and again when
    /// this is filled, with no row version to resolve conflicts.
    /// </summary>
    public DateTimeOffset? EndedAt { get; set; }
    public SessionMode Mode { get; set; }
    public string? DeviceName { get; set; }
    public string? AppVersion { get; set; }
    public string? Remark { get; set; }

    /// <summary>教師課堂錄音 blob path（{uid}/sessions/{sessionId}/editable/recording.opus）· null = 未上傳 / 唔存在</summary>
    public string? RecordingBlobPath { get; set; }

    /// <summary>戳記/耳機-only capture 兩階段上傳 · 第一階段 Storage 原始音檔 path（{uid}/sessions/{sessionId}/recording.{ext}）· Stop 後立即填 · ReconcileRecordingPath 完成後兩欄同值 · 既有課堂錄音 session 為 null（純看 RecordingBlobPath）。</summary>
    public string? OriginalRecordingBlobPath { get; set; }

    /// <summary>戳記 / 耳機-only capture 兩階段上傳 · capture_studio federation Id（pre-fill）· null = 課堂錄音 / 無 capture_studio 關聯。</summary>
    public Guid? CaptureId { get; set; }

    /// <summary>戳記 / 耳機-only capture 兩階段上傳 · capture_studio.capture_kind（pre-push 讀一次 cache · v1 兩值：text_stamp / audio_stamp · 配 stamp_stories.stamp_kind 對齊）· null = 課堂錄音。</summary>
    public string? CaptureKind { get; set; }

    /// <summary>戳記 / 耳機-only capture 兩階段上傳 · 活動單元 JSON blob（stamp_stories.EchoUnit JSONB · 字詞內文 only · 不寫共振資訊 · Designer 隔離）· null = 無戳記 / 課堂錄音。</summary>
    public string? EchoUnit { get; set; }

    /// <summary>[NotMapped] 書題快照 · 純本機 UI 顯示用 · 雲端無 column · LocalDbContext 設 ValueGeneratedNever 保留 client-side 值.</summary>
    [NotMapped]
    public string? BookTitleSnapshot { get; set; }

    /// <summary>
    /// New instances start as InProgress. Loaded rows keep their stored status.
    /// </summary>
    public SessionStatus Status { get; set; } = SessionStatus.InProgress;

    /// <summary>對齊 cloud.reading_sessions.updated_at · 本機 trigger 自動更新 · UI 不直寫</summary>
    public DateTimeOffset UpdatedAt { get; set; }
}
