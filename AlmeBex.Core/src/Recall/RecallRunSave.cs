// 文件路径: AlmeBex.App.Avalonia\AlmeBex.Core\Listening\RecallRunSave.cs

using AlmeBex.Core.Recall;
using AlmeBex.Core.Recording;

namespace AlmeBex.Core.Recall;

/// <summary>What a run's end-save attempt decides: the run, and whether it completed.</summary>
public sealed record RecallRunSave(System.Guid RunId, bool Completed);
