namespace AlmeBex.Core.CloudBackend.Models;

using System;
using System.Collections.Generic;
using AlmeBex.Core.Models;

/// <summary>
/// 雲端讀取時的 alignment 快照 · session 建立時由 cloud 填入（family 下書的 sentence 已知 · 不需等本機下載）。
///
/// 設計：
///   - Alignment = cloud canonical reading_marks（human + crowd_non_grey）· 客戶端依 offset 範圍切片成 session 時間軸（StartedAt 為 0 時間點）
///   - Overrides = session 期間本就累積的 override（多為空 · 換元態時會被讀 mark 取代）
///   - 離線 · 客戶端 emit 純讀 mark 模式（不 stamp 任何 alignment 資料 · MARKS_JSONL 純 reference_index + ts + client）
/// </summary>
public sealed record ReadingAlignmentSnapshot(
    Guid SessionId,
    Guid? BookId,
    DateTimeOffset StartedAt,
    IReadOnlyList<CharAlignment> Alignment,
    IReadOnlyDictionary<int, AlignmentType> Overrides);

/// <summary>單條 cloud reading_marks 紀錄 · projection 給 ICloudStore.GetReadingSessionOverridesAsync</summary>
public sealed record ReadingMarkOverride(
    long Id,
    int ReferenceIndex,
    AlignmentType CorrectedType,
    bool IsRevert,
    string? Reason,
    string? OverriddenByName,
    DateTimeOffset CreatedAt);
