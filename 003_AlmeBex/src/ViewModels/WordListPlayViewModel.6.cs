using CommunityToolkit.Mvvm.ComponentModel;

namespace AlmeBex.ViewModels;

public partial class WordListPlayViewModel : ObservableObject
{
}
