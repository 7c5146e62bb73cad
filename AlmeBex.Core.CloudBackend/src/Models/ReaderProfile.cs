/*
 * Holds one reader's family language settings keyed by UserId, with string defaults on every new
 * instance and optional consent fields.
 */
namespace AlmeBex.Core.CloudBackend.Models;

using System;

/// <summary>艾孩（孩子 reader）A.3 家庭設定 · 對應 cloud.reader_profile 表</summary>
public class ReaderProfile
{
    public Guid UserId { get; set; }

    /// <summary>
    /// These initializers apply only when an instance is created in code without setting them.
    /// </summary>
    public string Language { get; set; } = "yue";
    public string HomeChinese { get; set; } = "pth";
    public string OutsideChinese { get; set; } = "pth";
    public string LeisureReadingChinese { get; set; } = "canto";
    public string MediaChinese { get; set; } = "canto";

    /// <summary>
    /// Null means no consent is recorded; nothing here keeps the two consent fields in step.
    /// </summary>
    public Guid? ConsentedBy { get; set; }
    public DateTimeOffset? ConsentedAt { get; set; }

    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
