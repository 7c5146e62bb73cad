namespace AlmeBex.Core.CloudBackend.Models;

using System;

/// <summary>家長設定「呢位学生噉樣唸呢門語言」· 對應 cloud.reader_language_profile 表</summary>
public class ReaderLanguageProfile
{
    public Guid UserId { get; set; }
    /// <summary>
    /// There is no default, and null! only silences the nullable warning, so set it before saving.
    /// A zero in either hours field still counts as set for HasAnyTuition.
    /// </summary>
    public string Language { get; set; } = null!;

    /// <summary>補習班學齡班每週個別節數（半小時一節）· null = 未設</summary>
    public double? TuitionIndividualHours { get; set; }

    /// <summary>補習班學齡班每週小組節數（半小時一節）· null = 未設</summary>
    public double? TuitionGroupHours { get; set; }

    /// <summary>A0 學習模式 · 該語種課程級別（例：'K2' / 'Jyutping A' / 'PolyU 普通話 L1'）· null = 自修</summary>
    public string? CourseLevel { get; set; }

    /// <summary>A0 學習模式 · 教協 stream key（例：'tradition' / 'y5_heritage' / 'golden_line_standard'）· null = 暫無教協對照</summary>
    public string? MoeStream { get; set; }

    /// <summary>A0 學習模式 · 教協 edition key（例：'prep_k1_k2'） · null = 暫無教協對照</summary>
    public string? MoeEdition { get; set; }

    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary>是否已設任一節數 · drill 佔比判斷用</summary>
    public bool HasAnyTuition => TuitionIndividualHours != null || TuitionGroupHours != null;
}
