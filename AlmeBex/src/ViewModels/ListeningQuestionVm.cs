/*
 * Presents one comprehension item as a quiz question, with a prompt that has a default, the item's
 * options copied into an observable list, and the selected option index.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using AlmeBex.Core.Comprehension;

namespace AlmeBex.ViewModels;

public partial class ListeningQuestionVm : ObservableObject
{
    private readonly ComprehensionItem _item;

    public ListeningQuestionVm(ComprehensionItem item)
    {
        _item = item;
        Prompt = item.Prompt ?? "Listen to the recording and choose an answer.";
        // The options are copied once, so later changes to item.Options do not show here.
        Options = new ObservableCollection<string>(item.Options);
    }

    /// <summary>A question numbered <paramref name="index"/> (1 up) on the quiz.</summary>
    public ListeningQuestionVm(int index, ComprehensionItem item) : this(item) => Index = index;

    public int Index { get; }

    public string Prompt { get; }

    /// <summary>What is read out for the question.</summary>
    public string Text => Prompt;

    public ObservableCollection<string> Options { get; }

    /// <summary>
    /// Starts at -1, meaning nothing is selected; the generated setter also raises a change for
    /// IsAnswered, which is computed from this value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAnswered))]
    private int selectedIndex = -1;

    public bool IsAnswered => SelectedIndex >= 0;
}
