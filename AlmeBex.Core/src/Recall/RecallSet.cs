// 文件路径: AlmeBex.App.Avalonia\AlmeBex.Core\Recall\RecallSet.cs

namespace AlmeBex.Core.Recall;

/// <summary>The questions built, and the segments skipped.</summary>
public sealed record RecallSet(
    IReadOnlyList<RecallQuestion> Questions,
    IReadOnlyList<RecallSkipped>  Skipped);
