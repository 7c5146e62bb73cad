using System.Runtime.CompilerServices;

namespace AlmeBex.Core.Grading;

/// <summary>Options for the Taiwan MOE reading-level scale.
/// Default = Standard stream, 10th edition.</summary>
public sealed record MoeSyllabusOptions(MoeStream Stream = MoeStream.Standard, MoeEdition Edition = MoeEdition.Edition10)
{
    /// <summary>
    /// Records compare by value, so any default-constructed options equal this shared instance.
    /// </summary>
    public static readonly MoeSyllabusOptions Default = new();
}
