using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace AlmeBex.Views;

/// <summary>The "Things to Do" screen: teaching assignments for this profile. A
/// teacher profile creates assignments (what, how many times, up to what score,
/// which book to practise from) and sees who has done what; a student profile
/// sees only their own rows and can start one (it opens the book) or tick a
/// non-activity assignment done.</summary>
public sealed partial class AssignmentsPage : Page
{
    private readonly AlmeBex.ViewModels.AssignmentsViewModel _vm;

    public AssignmentsPage()
    {
        InitializeComponent();
        _vm = App.Services.GetRequiredService<AlmeBex.ViewModels.AssignmentsViewModel>();
        _vm.ComposeAssignmentAsync = PromptCreateAsync;
        _vm.StartActivity = OpenAssignment;
    }

    /// <summary>Opens the assignment's book in the assignment's mode.</summary>
    private void OpenAssignment(AlmeBex.ViewModels.AssignmentsViewModel.AssignmentRow row)
    {
        var model = row.Model;
        switch (model.Kind)
        {
            case AlmeBex.Core.Teaching.AssignmentKind.EchoReading when model.BookId is { } bookId:
                Frame?.Navigate(typeof(ReadingPage), new AlmeBex.Core.Pages.ReadingNavigation(bookId));
                break;
            case AlmeBex.Core.Teaching.AssignmentKind.WordListPractice or AlmeBex.Core.Teaching.AssignmentKind.WordListTest when model.BookId is { } bookId:
                Frame?.Navigate(typeof(WordListPlayPage), bookId);
                break;
            case AlmeBex.Core.Teaching.AssignmentKind.SpellingSay or AlmeBex.Core.Teaching.AssignmentKind.SpellingWrite
                or AlmeBex.Core.Teaching.AssignmentKind.SpellingTest when model.BookId is { } bookId && Frame is { } frame:
                var mode = model.Kind switch
                {
                    AlmeBex.Core.Teaching.AssignmentKind.SpellingSay => AlmeBex.Core.Spelling.SpellingMode.SayRepeat,
                    AlmeBex.Core.Teaching.AssignmentKind.SpellingWrite => AlmeBex.Core.Spelling.SpellingMode.Write,
                    _ => AlmeBex.Core.Spelling.SpellingMode.Test,
                };
                _ = new Uno.Extensions.Navigation.FrameNavigator(frame).NavigateRouteAsync(this, "SpellingPlay",
                    new AlmeBex.ViewModels.SpellingPlayRequest(mode, bookId, model.SectionIndex, "zh"));
                break;
            case AlmeBex.Core.Teaching.AssignmentKind.AudienceIdea when Frame is { } frame:
                _ = new Uno.Extensions.Navigation.FrameNavigator(frame).NavigateRouteAsync(this, "CompositionHub");
                break;
        }
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        await _vm.LoadAsync();
    }

    private void OnStartClick(object sender, RoutedEventArgs e) => RunOnRow(_vm.StartCommand, sender);

    private void OnTickClick(object sender, RoutedEventArgs e) => RunOnRow(_vm.ToggleDoneCommand, sender);

    private void OnRemoveClick(object sender, RoutedEventArgs e) => RunOnRow(_vm.RemoveCommand, sender);

    private void OnRestoreClick(object sender, RoutedEventArgs e) => RunOnRow(_vm.RestoreCommand, sender);

    private void OnEditClick(object sender, RoutedEventArgs e) => RunOnRow(_vm.EditAssignmentCommand, sender);

    /// <summary>Runs a row command for the row the clicked button sits in.</summary>
    private static void RunOnRow(System.Windows.Input.ICommand command, object sender)
    {
        if (sender is FrameworkElement { DataContext: AlmeBex.ViewModels.AssignmentsViewModel.AssignmentRow row } && command.CanExecute(row))
            command.Execute(row);
    }

    private static TextBlock Caption(string text) =>
        new() { Text = text, Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"] };

    private static StackPanel Row(string label, FrameworkElement control) => new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = UiSpacing.ListGap,
        Children = { new TextBlock { Text = label, Width = 140, VerticalAlignment = VerticalAlignment.Center }, control },
    };

    // ---- create dialog picker choices ------------------------------------

    /// <summary>One kind option, shown by its practice name.</summary>
    private sealed class KindChoice(AlmeBex.Core.Teaching.AssignmentKind kind)
    {
        public AlmeBex.Core.Teaching.AssignmentKind Kind { get; } = kind;
        public string Label { get; } = AlmeBex.Core.Teaching.AssignmentKinds.DisplayName(kind);

        /// <summary>The drop-down shows an item's text.</summary>
        public override string ToString() => Label;
    }

    /// <summary>One book option: an individual learning book or a study book, told apart by an icon.</summary>
    private sealed class BookChoice(AlmeBex.Core.CloudBackend.Models.Book book)
    {
        public AlmeBex.Core.CloudBackend.Models.Book Book { get; } = book;
        public string Label { get; } = !book.IsListLike
            ? $"📖  {book.Title}"
            : $"🗒️  {book.Title}";

        public override string ToString() => Label;
    }

    /// <summary>
    /// Builds the create-assignment form: an activity kind picker (a plain
    /// dropdown, every activity kind with its practice name), a how-many-times
    /// stepper, an up-to-score box, a stop-early toggle, a book picker above a
    /// lesson picker (both dropdowns; the lesson one lists the chosen book's
    /// lessons in order and clears when the book changes), a due date and a note.
    /// </summary>
    /// <returns>The typed form on Confirm; null on Cancel.</returns>
    public async Task<AlmeBex.Core.CloudBackend.Models.NewAssignment?> PromptCreateAsync(
        Guid readerId, IReadOnlyList<AlmeBex.Core.CloudBackend.Models.Book> books)
    {
        // ---- the picker options ------------------------------------------

        var kinds = new ComboBox { Width = 300, ItemsSource = AlmeBex.Core.Teaching.AssignmentWire.Assignable.Select(k => new KindChoice(k)).ToList() };
        var noBooks = new TextBlock { Text = "Publish a book first, to assign one that is not a file in this build.", Visibility = Visibility.Collapsed };
        var bookPicker = new ComboBox { Width = 300, ItemsSource = books.Select(b => new BookChoice(b)).ToList() };

        // The lesson picker, reloaded to the chosen book's lessons whenever the book
        // changes; the token drops answers that come back after the book was changed.
        var lessons = new ComboBox { Width = 300 };
        var lessonToken = 0;
        async Task LoadLessons()
        {
            // Each call takes a new token, so any earlier load still awaiting sees a mismatch. For
            // example, picking book A then book B gives A token 1 and B token 2, and A's late
            // answer is dropped. Clearing the list first keeps the old book's lessons from showing
            // while the new ones load.
            var mine = ++lessonToken;
            lessons.ItemsSource = null;
            if (bookPicker.SelectedItem is not BookChoice { Book: var book })
            {
                return;
            }

            lessons.PlaceholderText = "Loading lessons…";
            // Resumes on the UI thread, because the lines after this touch the picker.
            var loaded = await _vm.LessonsOfBookAsync(book.Id).ConfigureAwait(true);
            // Only the most recent load may fill the picker.
            if (mine == lessonToken)
            {
                lessons.ItemsSource = loaded;
                lessons.PlaceholderText = loaded.Count == 0 ? "This book has no lessons." : "Pick a lesson…";
            }
        }

        var score = new NumberBox { Header = "Score at least", Minimum = AlmeBex.Core.Teaching.AssignmentSpans.MinScore, Maximum = AlmeBex.Core.Teaching.AssignmentSpans.MaxScore, Value = 80, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
        var stopEarly = new CheckBox { Content = "Stop once the score is there today", IsChecked = true };
        var times = new NumberBox { Header = "Times", Minimum = AlmeBex.Core.Teaching.AssignmentSpans.MinTimes, Maximum = AlmeBex.Core.Teaching.AssignmentSpans.MaxTimes, Value = 1, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
        var due = new CalendarDatePicker { Header = "Due by", PlaceholderText = "No due date" };
        var note = new TextBox { Header = "Note for the student", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };

        // ---- the form ------------------------------------------------------

        var panel = new StackPanel { Spacing = UiSpacing.ListGap };
        panel.Children.Add(Caption("The student must..."));
        panel.Children.Add(kinds);
        panel.Children.Add(Row("How many times", times));
        panel.Children.Add(Row("To what score", score));
        panel.Children.Add(stopEarly);
        panel.Children.Add(Caption("From the book..."));
        panel.Children.Add(noBooks);
        var bookRow = Row("Book", bookPicker);
        bookRow.Visibility = books.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        panel.Children.Add(bookRow);
        panel.Children.Add(Row("Start from", lessons));
        panel.Children.Add(due);
        panel.Children.Add(note);

        void Refresh()
        {
            // Picks the first kind only while nothing is selected, so a choice the user made
            // survives later refreshes.
            kinds.SelectedItem ??= kinds.ItemsSource is System.Collections.IList { Count: > 0 } src ? src[0] : null;
            if (books.Count > 0)
            {
                // Setting this raises the book picker's SelectionChanged. The handlers are
                // attached before the first Refresh, so the first book's lessons load without any
                // click.
                bookPicker.SelectedItem ??= bookPicker.ItemsSource is System.Collections.IList { Count: > 0 } bookSrc ? bookSrc[0] : null;
            }
            // Little-sentences kinds take no book, so the book row is hidden for them.
            var isSgd = kinds.SelectedItem is KindChoice { Kind: AlmeBex.Core.Teaching.AssignmentKind kind } && AlmeBex.Core.Teaching.AssignmentKinds.IsLittleSentences(kind);
            bookRow.Visibility = isSgd ? Visibility.Collapsed : Visibility.Visible;
            // The no-books message shows only when a book is needed and none exist.
            noBooks.Visibility = (!isSgd && books.Count == 0) ? Visibility.Visible : Visibility.Collapsed;
        }
        kinds.SelectionChanged += (_, _) => Refresh();
        // Refresh runs before the load, so the book row and message match the new choice straight
        // away.
        bookPicker.SelectionChanged += async (_, _) => { Refresh(); await LoadLessons().ConfigureAwait(true); };
        Refresh();

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "New assignment",
            Content = panel,
            PrimaryButtonText = Strings.AssignCreate,
            CloseButtonText = Strings.CancelButton,
            DefaultButton = ContentDialogButton.Primary,
        };

        // Both Cancel and dismissing the dialog return null.
        if (await dialog.ShowAsync().AsTask() != ContentDialogResult.Primary)
        {
            return null;
        }

        if (kinds.SelectedItem is not KindChoice { Kind: var chosenKind })
        {
            return null;
        }

        // A book or lesson picked before switching to a little-sentences kind is dropped here.
        var noBook = AlmeBex.Core.Teaching.AssignmentKinds.IsLittleSentences(chosenKind);
        return new AlmeBex.Core.CloudBackend.Models.NewAssignment(
            readerId,
            chosenKind,
            TargetCount: double.IsNaN(times.Value) ? 1 : (int)times.Value,
            TargetScorePct: double.IsNaN(score.Value) ? 80 : (int)score.Value,
            StopEarly: stopEarly.IsChecked == true,
            BookId: noBook ? null : (bookPicker.SelectedItem as BookChoice)?.Book.Id,
            SectionIndex: noBook ? null : (lessons.SelectedItem as AlmeBex.Core.Teaching.LessonOption)?.SectionIndex,
            DueOn: due.Date is { } dueDate ? DateOnly.FromDateTime(dueDate.Date) : null,
            Note: string.IsNullOrWhiteSpace(note.Text) ? null : note.Text.Trim());
    }
}
