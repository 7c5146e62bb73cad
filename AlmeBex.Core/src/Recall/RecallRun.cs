// 文件路径: AlmeBex.App.Avalonia\AlmeBex.Core\Recall\RecallRun.cs

using System.Runtime.CompilerServices;
using AlmeBex.Core.Models;

namespace AlmeBex.Core.Recall;

/// <summary>
/// Steps through a fixed list of questions in order: each Answer call builds an outcome from the
/// current question, appends it to Outcomes and advances Index, so Outcomes always holds exactly
/// Index entries.
/// </summary>
public sealed class RecallRun
{
    private readonly IReadOnlyList<RecallQuestion> _questions;
    private readonly List<RecallOutcome> _outcomes = new();
    private int _index;

    public RecallRun(IReadOnlyList<RecallQuestion> questions)
    {
        _questions = questions;
    }

    public int Count => _questions.Count;
    public int Index { get => _index; private set => _index = value; }
    public bool IsComplete => Index >= Count;
    /// <summary>
    /// Indexes the list directly, so reading it once IsComplete is true, or on an empty list,
    /// throws; Answer relies on it, so it throws there too.
    /// </summary>
    public RecallQuestion Current => _questions[Index];
    public IReadOnlyList<RecallOutcome> Outcomes => _outcomes;

    /// <summary>Records <paramref name="chosen"/> for the current question and moves on.</summary>
    public RecallOutcome Answer(string chosen)
    {
        var q = Current;
        var outcome = new RecallOutcome(q.Prompt, q.CorrectAnswer, chosen, q.Direction);
        _outcomes.Add(outcome);
        Index++;
        return outcome;
    }
}
