using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Composition;

namespace AlmeBex.ViewModels;

public partial class CompositionWriteViewModel
{
    // ===== Plan boxes (D11) =====

    /// <summary>One editable plan entry — a book excerpt, a situation, or a
    /// transcribed classmate composition. Re-assembled in list order before save
    /// and assess. Text edits write through to the plan.</summary>
    public sealed partial class PlanBox : ObservableObject
    {
        private readonly CompositionWriteViewModel _owner;
        private readonly CompositionPlanField _field;
        private readonly CompositionPlanTerm? _term;
        private readonly bool _showTerm;
        private readonly bool _showHint;

        /// <summary>
        /// The constructor assigns the backing field, not Text, so OnTextChanged does not fire and
        /// building boxes never marks the plan dirty.
        /// </summary>
        [ObservableProperty] private string _text;
        public PlanBox(
            CompositionWriteViewModel owner,
            CompositionPlanField field,
            string text,
            string? sourceLanguage = null,
            string? promptLanguage = null)
        {
            _owner = owner;
            _field = field;
            _text = text;
            // The text box: source term and the one-time idea hints, when the
            // plan has them.
            if (CompositionPlanShape.AllKeys.Contains(field.Key))
            {
                // The hints are read from the owner, so DescriptionHints must be filled before boxes
                // are built, or the box shows no hint.
                _term = CompositionPlanTerms.TermFor(field.Key);
                var hasHints = owner.DescriptionHints.Count > 0;
                _showHint = _term is not null || hasHints;
                _showTerm = _term is not null;
            }
            // Grammar-bay boxes: the heading carries the headword.
            if (Regex.Match(field.Heading,
                    $@"^{HeadingSegment.bayGrammar}\d\d_(.+)$").Groups[1].Value is { Length: > 0 } bay)
                _term = new CompositionPlanTerm(bay, string.Empty, string.Empty);
            // Exercise-prompt boxes show the picked prompt word.
            if (field.Kind == CompositionPlanFieldKind.ExercisePrompt
                && field.Heading.StartsWith(HeadingSegment.compositionExercise, StringComparison.Ordinal)
                && PromptWord(sourceLanguage, promptLanguage) is { } prompt)
            {
                // Runs last, so the prompt word replaces a body source term or a grammar-bay
                // headword. _showTerm and _showHint keep the values set above; only _term changes.
                // A missing pinyin or meaning becomes an empty string.
                _term = new CompositionPlanTerm(
                    prompt.Headword,
                    prompt.Pinyin ?? string.Empty,
                    prompt.English ?? string.Empty);
            }
        }

        /// <summary>
        /// The word picked for the exercise prompt: the writer's own word from the tray, with the
        /// pinyin and meaning the plan's terms give it. None while the prompt is set in a language
        /// other than the writing's.
        /// </summary>
        private PromptWordPick? PromptWord(string? sourceLanguage, string? promptLanguage)
        {
            if (promptLanguage is not null && sourceLanguage is not null && promptLanguage != sourceLanguage) return null;
            if (_owner.TrayWords.FirstOrDefault(w => w.IsThisTerm) is not { } word) return null;
            var known = CompositionPlanTerms.Keys.Select(CompositionPlanTerms.TermFor).FirstOrDefault(t => t?.Hanzi == word.Word);
            return new PromptWordPick(word.Word, known?.Pinyin, known?.English is { Length: > 0 } english ? english : null);
        }

        /// <summary>The plan field this box edits.</summary>
        public CompositionPlanField Field => _field;

        /// <summary>The entry's source word + pinyin + meaning (D11) when it has
        /// one. Null otherwise.</summary>
        public CompositionPlanTerm? SourceTerm => _term;

        /// <summary>The source term's Hanzi.</summary>
        public string SourceHanzi => _term?.Hanzi ?? string.Empty;

        /// <summary>The source term's pinyin.</summary>
        public string SourcePinyin => _term?.Pinyin ?? string.Empty;

        /// <summary>True — for my own source term.</summary>
        public bool ShowsTerm => _showTerm;

        /// <summary>True — for the box's source term or its one-time ideas for
        /// sentence-template drills.</summary>
        public bool ShowsHint => _showHint;

        /// <summary>The plan's label for this box — the screen shows it above the
        /// editable text.</summary>
        public string Label => PlanFieldText.Label(_field.Key);

        /// <summary>The plan's guidance for this box — shown faint under the label.</summary>
        public string Hint => PlanFieldText.Hint(_field.Key);

        /// <summary>The plan's own id for this box ("image_01", "situation_01", …) —
        /// the key the assessment's focus line names a box by (D11).</summary>
        public string FieldName => _field.Key;

        partial void OnTextChanged(string value)
        {
            // Every edit, including one that restores the old text, marks the plan dirty.
            _owner.OnPlanEdited();
        }
    }

    /// <summary>The prompt word an exercise box shows: the headword, its pinyin and meaning when known.</summary>
    private sealed record PromptWordPick(string Headword, string? Pinyin, string? English);

    /// <summary>One of the spare "extra ideas" words: every Chinese composition has
    /// one tray per book, grown by the coach. Not part of the promptbook text.</summary>
    public sealed record TrayWord(GoodWord Source)
    {
        /// <summary>The headword — the chip's main label.</summary>
        public string Word => Source.Word;

        /// <summary>True for a word the writer brought in themselves.</summary>
        public bool IsThisTerm => Source.Source == GoodWordSource.Writer;

        /// <summary>The chip's context tag for this page: "this term" on the
        /// classmate task's chip, nothing else.</summary>
        public string ThisTermLabel => IsThisTerm ? "this term" : string.Empty;
    }

    /// <summary>The label and guidance the screen shows for each story-plan key.</summary>
    private static class PlanFieldText
    {
        public static string Label(string key) => key switch
        {
            CompositionPlanShape.When => "When",
            CompositionPlanShape.Where => "Where",
            CompositionPlanShape.Who => "Who",
            CompositionPlanShape.What => "What happens",
            CompositionPlanShape.Opening => "Opening",
            CompositionPlanShape.Cause => "How it starts",
            CompositionPlanShape.Climax => "The big moment",
            CompositionPlanShape.Result => "What comes of it",
            CompositionPlanShape.Ending => "Ending",
            _ => key,
        };

        public static string Hint(string key) => key switch
        {
            CompositionPlanShape.When => "When does the story happen?",
            CompositionPlanShape.Where => "Where does it happen?",
            CompositionPlanShape.Who => "Who is in it?",
            CompositionPlanShape.What => "What happens, in a sentence?",
            CompositionPlanShape.Opening => "How will you begin?",
            CompositionPlanShape.Cause => "What sets things going?",
            CompositionPlanShape.Climax => "What is the most exciting part?",
            CompositionPlanShape.Result => "How does it turn out?",
            CompositionPlanShape.Ending => "How will you finish?",
            _ => string.Empty,
        };
    }

    /// <summary>
    /// A photographed page: its local image path and its page number. Immutable.
    /// </summary>
    public sealed record PendingPage(string LocalPath, int Ordinal)
    {
        /// <summary>
        /// Ordinal 3 gives "Page 3".
        /// </summary>
        public string Label => $"Page {Ordinal}";
    }
}
