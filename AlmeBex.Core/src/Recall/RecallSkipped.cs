// 文件路径: AlmeBex.App.Avalonia\AlmeBex.Core\Recall\RecallSkipped.cs

namespace AlmeBex.Core.Recall;

/// <summary>A segment no question was made for, and why.</summary>
public sealed record RecallSkipped(string Text, RecallSkipReason Reason);
