using System.Diagnostics;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using Microsoft.UI.Dispatching;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Velbelor.Charting;
using Velbelor.Telemetry;
using Microsoft.Extensions.Logging;
using Supabase.Postgrest;
using static AlmeBex.Core.Analytics.Languages;
using AlmeBex.Core.Assistant.Actions;
using AlmeBex.Core.CloudBackend;
using AlmeBex.Core.CloudBackend.Auth;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Enrichment;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.CloudBackend.Privacy;
using AlmeBex.Core.Editing;
using AlmeBex.Core.Library;
using AlmeBex.Core.Navigation;
using AlmeBex.Helpers;
using AlmeBex.Services;
using AlmeBex.Services.Editing;

namespace AlmeBex.ViewModels;

/// <summary>
/// The parent's cloud library: every book in the family. Books arrive through the native file
/// picker; each PDF is stored and indexed so the books show up on the other platforms too.
/// </summary>
public partial class CloudLibraryViewModel : ObservableObject
{
	private const string CoversBucket = "book-covers";

	private readonly IBookRepository _books;
	private readonly IPageRepository _pages;
	private readonly IUserRepository _users;
	private readonly IBlobStorageService _blobs;
	private readonly IImageCache _imageCache;
	private readonly IAuthService _auth;
	private readonly IFamilyPrivacyService _privacy;
	private readonly IFilePickerService _filePicker;
	private readonly IBookImportService _bookImport;
	private readonly IViewSelectionMemory _selectionMemory;
	private readonly ILibraryFilterSettings? _filterSettings;
	private readonly IBookSharingService? _bookSharing;
	private readonly IReaderAccessGrantRepository? _grants;
	private readonly ISessionRepository? _sessions;
	private int _readLoadGeneration;
	private readonly IBookReadingGradeRepository? _bookGrades;
	private IReadOnlyList<GrantedReader> _grantedReaders = [];
	private Func<IReadOnlyList<GrantedReader>, Book, Task<GrantedReader?>>? _pickStudentAsync;
	private LibrarySelection? _restore;
	private bool _restoreRecalled;
	private readonly ILogger<CloudLibraryViewModel> _logger;
	private readonly BookTextGapScanner _textGaps;
	private readonly List<LibraryBookItem> _all = [];
	private readonly IVelbelorTelemetry? _telemetry;
	private bool _loadReported;
	private bool _suppressRebuild;

	/// <summary>
	/// Supplies the picker the library uses to choose which reader a book is shared with.
	/// The dialog DataTemplate must live on a page in the visual tree, so the page wires this.
	/// </summary>
	public Func<IReadOnlyList<GrantedReader>, Book, Task<GrantedReader?>>? PickStudentAsync
	{
		set => _pickStudentAsync = value;
	}

	public ObservableCollection<LibraryBookItem> Items { get; } = new();
	public ObservableCollection<string> SortOptions { get; } = new(["Newest", "Title", "Author", "Level", "Uploaded by"]);
	public ObservableCollection<string> LevelOptions { get; } = new(["All levels", "No level"]);
	public ObservableCollection<TypeOption> TypeOptions { get; } = new(new[]
	{
		new TypeOption(null, "All types"),
		new TypeOption(BookContentType.Story, "Stories only"),
		new TypeOption(BookContentType.NonStory, "Other texts only"),
	});

	/// <summary>The filter options offered to a parent: read, not read, or both.</summary>
	public ObservableCollection<ReadStatusOption> ReadStatusOptions { get; } = new(new[]
	{
		new ReadStatusOption("both", "Read & not read"),
		new ReadStatusOption("read", "Read"),
		new ReadStatusOption("unread", "Not read"),
	});

	/// <summary>The family's readers a parent can ask about. Reading status is per reader.</summary>
	public ObservableCollection<UploaderOption> ReadStatusReaderOptions { get; } = new();
	public ObservableCollection<BookLanguageOption> LanguageOptions { get; } = new();
	public ObservableCollection<UploaderOption> UploaderOptions { get; } = new(new[] { new UploaderOption(null, "All uploaders") });

	[ObservableProperty]
	private bool showLanguageFilter;

	public string BookCountSummary => BookCountFormat.Summary(Items.Count);

	public bool HasBooks => Items.Count > 0;

	public bool IsListView => !IsGridView;

	/// <summary>
	/// False when the status is "both" or nothing is selected.
	/// </summary>
	public bool ShowReadStatusReader => SelectedReadStatus is { Code: not "both" };

	[ObservableProperty]
	private bool isLoading;

	[ObservableProperty]
	private string? errorMessage;

	[ObservableProperty]
	private bool isEmpty;

	[ObservableProperty]
	private bool hasNoMatches;

	[ObservableProperty]
	private bool canShareWithStudent;

	[ObservableProperty]
	private string? statusMessage;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(IsListView))]
	private bool isGridView;

	public bool IsAdmin => _auth.CurrentUser?.Role == UserRole.Admin;

	[ObservableProperty]
	private int sortFieldIndex;

	[ObservableProperty]
	private bool sortDescending;

	[ObservableProperty]
	private string searchText = "";

	[ObservableProperty]
	private string selectedLevel = "All levels";

	[ObservableProperty]
	private UploaderOption? selectedUploader;

	[ObservableProperty]
	private TypeOption? selectedType;

	[ObservableProperty]
	private BookLanguageOption? selectedLanguage;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(ShowReadStatusReader))]
	private ReadStatusOption? selectedReadStatus;

	[ObservableProperty]
	private UploaderOption? selectedReadStatusReader;

	[ObservableProperty]
	private bool readStatusMayBeIncomplete;

	[ObservableProperty]
	private bool showDeleteDialog;

	[ObservableProperty]
	private LibraryBookItem? deleteTarget;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(CanConfirmDelete))]
	private bool deleteConfirmChecked;

	public bool CanConfirmDelete => DeleteConfirmChecked && DeleteTarget is not null;

	public string DeleteTargetTitle => DeleteTarget?.Title ?? "";

	[ObservableProperty]
	private bool showCreateDialog;

	[ObservableProperty]
	private string newBookTitle = "";

	[ObservableProperty]
	private string newBookAuthor = "";

	/// <summary>True while a new book's PDF is being uploaded.</summary>
	[ObservableProperty]
	private bool isImporting;

	[ObservableProperty]
	private string importStatus = "";

	/// <summary>
	/// Whether to process straight away after importing: the queue runs when the upload finishes,
	/// so the parent can start it without waiting to come back.
	/// </summary>
	[ObservableProperty]
	private bool autoProcessImport;

	/// <summary>
	/// The choices offered for the document language when the book is imported: the language
	/// the book is read in, independent of the interface language. Always non-empty, with
	/// English selected by default.
	/// </summary>
	public ObservableCollection<string> ImportLanguageOptions { get; } =
		new(BookLanguages.DisplayNames);

	[ObservableProperty]
	private int importLanguageIndex = BookLanguages.Codes.ToList().IndexOf("en");

	/// <summary>
	/// The book language the new book is indexed under: the selected display name mapped back to
	/// its code, English ("en") when none is selected.
	/// </summary>
	private string ImportLanguageCode =>
		ImportLanguageIndex >= 0 && ImportLanguageIndex < BookLanguages.DisplayNames.Count
			? BookLanguages.Codes[ImportLanguageIndex]
			: "en";

	/// <summary>
	/// The dispatcher queue the library's properties are written on. Library lists feed directly
	/// into UI collections, so these writes must happen on the UI thread.
	/// </summary>
	private readonly DispatcherQueue? _ui;

	/// <summary>Runs the AI agent's library plans: the queue here and its actions in the page.</summary>
	private readonly LibraryActionExecutor? _actionExecutor;

	/// <summary>Fills in a book's level and summary from a picture of its text.</summary>
	private readonly ICloudOcrService? _cloudOcr;

	[ObservableProperty]
	private string processStatus = "";

	[ObservableProperty]
	private bool isProcessing;

	public bool IsNotLoading => !IsLoading;

	public CloudLibraryViewModel(IBookRepository books, IPageRepository pages, IUserRepository users, IBlobStorageService blobs, IAuthService auth, IFamilyPrivacyService privacy, IFilePickerService filePicker, IBookImportService bookImport, IViewSelectionMemory selectionMemory, ILogger<CloudLibraryViewModel> logger, ILibraryFilterSettings? filterSettings = null, LibraryActionExecutor? actionExecutor = null, ICloudOcrService? cloudOcr = null, IBookSharingService? bookSharing = null, IReaderAccessGrantRepository? grants = null, IBookReadingGradeRepository? bookGrades = null, IImageCache? imageCache = null, IVelbelorTelemetry? telemetry = null, ISessionRepository? sessions = null, BookTextGapScanner? textGaps = null)
	{
		_books = books;
		_pages = pages;
		_textGaps = textGaps ?? new BookTextGapScanner();
		_users = users;
		_blobs = blobs;
		_imageCache = imageCache ?? ServiceLocator.GetRequiredService<IImageCache>();
		_auth = auth;
		_privacy = privacy;
		_bookSharing = bookSharing;
		_grants = grants;
		_sessions = sessions;
		_bookGrades = bookGrades;
		_filePicker = filePicker;
		_bookImport = bookImport;
		_selectionMemory = selectionMemory;
		_logger = logger;
		_filterSettings = filterSettings;
		_actionExecutor = actionExecutor;
		_cloudOcr = cloudOcr;
		_telemetry = telemetry;
		// GetForCurrentThread returns null off a thread with a dispatcher queue, so this is only
		// set when the view model is built on the UI thread.
		_ui = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
	}

	[RelayCommand]
	private void ShowGridView() => IsGridView = true;

	[RelayCommand]
	private void ShowListView() => IsGridView = false;

	[RelayCommand]
	private void ClearFilters()
	{
		// Each setter below rebuilds and stores the selection on its own; nothing is suppressed
		// here.
		SearchText = "";
		SelectedUploader = UploaderOptions.FirstOrDefault(o => o.Id is null);
		SelectedType = TypeOptions[0];
		SelectedLanguage = LanguageOptions.FirstOrDefault(o => string.IsNullOrEmpty(o.Code)) ?? LanguageOptions.FirstOrDefault();
		SelectedLevel = LevelOptions[0];
		ReadStatusMayBeIncomplete = false;
		SelectedReadStatus = ReadStatusOptions[0];
		SelectedReadStatusReader = null;
	}

	/// <summary>
	/// Shows the "Refreshing..." message only when a reload is actually starting its work, and only
	/// if nothing else is already showing a busy message. A reload can be triggered while the agent
	/// is pushing changes or a book is importing; saying "Refreshing..." then would hide those.
	/// </summary>
	private void ShowWhileRefreshing()
	{
		if (ErrorMessage is null && !IsImporting && !IsProcessing)
			StatusMessage = LoadingStatus.DefaultMessage;
	}

	/// <summary>Writes a library-load outcome to the log and, when real, telemetry.</summary>
	private void ReportLoad(long started, double? shownMs, bool fromSnapshot)
	{
		// started is a Stopwatch.GetTimestamp value, not milliseconds; the elapsed time is
		// measured from it.
		double ms = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
		_logger.LogInformation(
			"Library load {Outcome} in {Ms} ms to first draw ({Result})",
			ms < LoadingStatus.CutoffMs ? "under the 2 s cutoff" : "over the 2 s cutoff",
			(long)ms, shownMs is null ? "did not draw" : $"drew at {(long)shownMs.Value} ms");

		// A load that never drew and didn't come from the snapshot goes to the log only.
		if (shownMs is not null || fromSnapshot)
			LibraryLoadReporter.TryReport(_telemetry, ms, shownMs, fromSnapshot, ref _loadReported);
	}

	/// <summary>Turns a finished read of the library into the rows, filter options and counts on screen.</summary>
	private void ApplyLoad(LibraryLoad load)
	{
		try
		{
			// unchecked lets the counter wrap from int.MaxValue to int.MinValue instead of
			// throwing in a checked build, so a long-lived screen keeps counting loads.
			_readLoadGeneration = unchecked(_readLoadGeneration + 1);

			_grantedReaders = load.GrantedReaders;
			_members = load.Members;

			_all.Clear();
			foreach (Book book in load.Books)
			{
				_all.Add(new LibraryBookItem
				{
					Model = book,
					PageCount = book.PageCount,
					LevelGrade = load.ViewerGrades.GetValueOrDefault(book.Id)?.ReadingGrade ?? book.ReadingGrade,
					LevelLabel = ParentLibraryFilters.LevelLabel(book),
					LevelDetail = ParentLibraryFilters.LevelDetail(book),
					UploaderName = UploaderName(book, load.Members, load.HideOtherParentNames) ?? "",
					AddedAtDisplay = book.AddedAt.ToLocalTime().ToString("MMM d, h:mm tt"),
					CanManage = load.Role == UserRole.Admin || book.AddedBy == load.UserId,
					CanShare = load.Role == UserRole.Admin && book.AddedBy is Guid uploader && SharingTargets(uploader).Count > 0,
					ShareLabel = SharingTargets(book.AddedBy) is [var only] ? $"Share with {only.DisplayName}" : "Share with student",
					TextGap = book.ContentType == BookContentType.Story
						? _textGaps.Assess(book)
						: null,
				});
			}

			// Each Selected* setter below would otherwise rebuild the rows and store the selection
			// while the option lists are half rebuilt; one RebuildView follows once they are
			// complete.
			_suppressRebuild = true;
			UpdateUploaderOptions(load.Members.Select(m => new UploaderOption(m.Id, m.DisplayName ?? m.Username)));
			UpdateReadStatusReaderOptions(load.GrantedReaders.Select(r => new UploaderOption(r.ReaderId, r.DisplayName)).ToList(), load.UserId);
			UpdateLevelOptions();
			UpdateLanguageOptions();
			ShowLanguageFilter = LanguageOptions.Count > 1;
			_suppressRebuild = false;
			// IsAdmin is computed from the auth service, not a backing field, so nothing else
			// raises its change after a sign-in or role change.
			OnPropertyChanged(nameof(IsAdmin));

			RebuildView();
			RecallSelection();

			// The reader keeps a copy of each cover for viewing even when the device is offline; each row shows that copy.
			_ = ShowCoversAsync(_all.Where(x => x.Model.CoverBlobPath is not null).ToList());
		}
		finally
		{
			// The shelf's own state never leaves here as stale working text, whatever happened above.
			_suppressRebuild = false;
			StatusMessage = null;
			IsLoading = false;
		}
	}

	private async Task ShowCoversAsync(List<LibraryBookItem> rows)
	{
		foreach (LibraryBookItem row in rows)
			row.CoverImageUrl = await _imageCache.GetImageSourceAsync(row.Model.CoverBlobPath!);
	}

	/// <summary>Mirrors the parents in the family into the uploader filter options, keeping the selection.</summary>
	private void UpdateUploaderOptions(IEnumerable<UploaderOption> members)
	{
		Guid? selected = SelectedUploader?.Id;
		UploaderOptions.Clear();
		// "All uploaders" always sits at index 0 with a null Id; the fallback below and
		// ClearFilters rely on that.
		UploaderOptions.Add(new UploaderOption(null, "All uploaders"));
		foreach (UploaderOption member in members)
			UploaderOptions.Add(member);
		SelectedUploader = UploaderOptions.FirstOrDefault(o => o.Id == selected) ?? UploaderOptions[0];
	}

	/// <summary>
	/// Mirrors the family's readers into the status filter's reader options. Keeps the choice when
	/// the reader is still granted; otherwise the viewer's own reading is what the filter means.
	/// </summary>
	private void UpdateReadStatusReaderOptions(IReadOnlyList<UploaderOption> readers, Guid? viewerId)
	{
		Guid? selected = SelectedReadStatusReader?.Id;
		ReadStatusReaderOptions.Clear();
		foreach (UploaderOption reader in readers)
			ReadStatusReaderOptions.Add(reader);
		// Fallback order: the previous reader, then the viewer, then the first reader; null when
		// no readers are granted.
		SelectedReadStatusReader = ReadStatusReaderOptions.FirstOrDefault(o => o.Id == selected)
			?? ReadStatusReaderOptions.FirstOrDefault(o => o.Id == viewerId)
			?? ReadStatusReaderOptions.FirstOrDefault();
	}

	/// <summary>Builds the level-filter options from the levels present in the library.</summary>
	private void UpdateLevelOptions()
	{
		string? previous = SelectedLevel;
		// A row's assigned level wins over the book's own. Example: grades 3, 1, 3 give All
		// levels, Not assessed, then the names for 1 and 3.
		List<int> grades = _all
			.Select(x => x.LevelGrade ?? x.Model.ReadingGrade)
			.Where(g => g is not null)
			.Select(g => g!.Value)
			.Distinct()
			.Order().ToList();
		LevelOptions.Clear();
		LevelOptions.Add("All levels");
		LevelOptions.Add("Not assessed");
		foreach (int grade in grades)
		{
			string name = LevelRules.ReadingGradeName(grade);
			LevelOptions.Add(name);
		}

		// The list changes as books are added or removed; keep the choice while it still exists.
		SelectedLevel = LevelOptions.Contains(previous) ? previous! : LevelOptions[0];
	}

	/// <summary>
	/// Builds the language-filter options from the book languages present in the library, plus an
	/// "Unknown" option when some book carries no language. The selection is preserved when the
	/// option still exists after a reload; otherwise "All languages" is used.
	/// </summary>
	private void UpdateLanguageOptions()
	{
		string? prevCode = SelectedLanguage?.Code;
		bool hadUnknown = _all.Any(x => !BookLanguages.IsKnown(x.Model.Language));

		HashSet<string> present = [];
		foreach (LibraryBookItem x in _all)
		{
			if (BookLanguages.IsKnown(x.Model.Language))
				present.Add(BookLanguages.NameOf(x.Model.Language));
		}

		LanguageOptions.Clear();
		LanguageOptions.Add(new BookLanguageOption("", "All languages"));

		// Options follow the order of the supported list, not the order books appear in; books are
		// matched to it by display name.
		foreach (LanguageOption l in AlmeBex.Core.Analytics.Languages.All)
		{
			if (present.Contains(BookLanguages.NameOf(l.Code)))
				LanguageOptions.Add(new BookLanguageOption(l.Code, BookLanguages.NameOf(l.Code)));
		}

		// Unknown goes last, after every known language.
		if (hadUnknown)
			LanguageOptions.Add(new BookLanguageOption(BookLanguages.UnknownCode, BookLanguages.UnknownName));

		// Keep the previous selection by matching the code.
		BookLanguageOption? keep = null;
		// An empty code matches "All languages", so that choice is kept as well.
		if (prevCode is not null)
		{
			foreach (BookLanguageOption o in LanguageOptions)
			{
				if (o.Code == prevCode)
				{
					keep = o;
					break;
				}
			}
		}

		SelectedLanguage = keep ?? LanguageOptions[0];
	}

	private void RecallSelection()
	{
		if (_restoreRecalled || _filterSettings is null) return;
		// Set before applying, so the saved selection is restored once per view model and a later
		// reload never overwrites filters the parent has changed since.
		_restoreRecalled = true;

		// A book brought back from a reading or a learning hand-off takes priority over the last
		// filter, so the parent lands where they were without clearing their own filters.
		_restore ??= _filterSettings.Saved;
		if (_restore is not null) ApplyRecalledSelection();
	}

	/// <summary>Puts the recalled <see cref="LibrarySelection"/> back onto the search, sort, filter and view controls.</summary>
	private void ApplyRecalledSelection()
	{
		LibrarySelection? r = _restore;
		if (r is null) return;

		// Changing any control rebuilds the view. Restoring many of them at once would rebuild it
		// several times over, so hold off and rebuild once at the end.
		_suppressRebuild = true;
		try
		{
			SearchText = r.SearchText;
			SortDescending = r.SortDescending;
			IsGridView = r.IsGridView;

			// A stored index outside the sort options is ignored and the current sort stays.
			if (r.SortFieldIndex >= 0 && r.SortFieldIndex < SortOptions.Count)
				SortFieldIndex = r.SortFieldIndex;

			// A level that no longer exists in the library is ignored and the current level stays.
			if (LevelOptions.Contains(r.Level))
				SelectedLevel = r.Level;

			SelectedUploader = UploaderOptions.FirstOrDefault(o => o.Id == r.UploaderId) ?? UploaderOptions[0];
			SelectedType = TypeOptions.FirstOrDefault(o => (o.Type?.ToString() ?? "") == r.ContentType) ?? TypeOptions[0];
			// The last fallback only applies when the language list is empty, so SelectedLanguage
			// is never null here.
			SelectedLanguage = LanguageOptions.FirstOrDefault(o => o.Code == r.LanguageCode)
					   ?? LanguageOptions.FirstOrDefault()
					   ?? new BookLanguageOption("", "All languages");

			SelectedReadStatus = ReadStatusOptions.FirstOrDefault(o => o.Code == r.ReadStatus) ?? ReadStatusOptions[0];
			SelectedReadStatusReader = ReadStatusReaderOptions.FirstOrDefault(o => o.Id == r.ReadStatusReaderId)
				?? ReadStatusReaderOptions.FirstOrDefault();
		}
		finally
		{
			// Reset in finally so a failure while restoring doesn't leave every change handler
			// silenced.
			_suppressRebuild = false;
		}

		// Handlers were suppressed, so RememberSelection didn't run; the restored selection is
		// stored again only on the next change.
		RebuildView();
	}

	/// <summary>Records the current selection so the parent finds it again next time.</summary>
	private void RememberSelection()
	{
		if (_filterSettings is null) return;

		_filterSettings.Save(new LibrarySelection(
			SearchText, SortFieldIndex, SortDescending, IsGridView, SelectedLevel,
			SelectedUploader?.Id, SelectedType?.Type?.ToString() ?? "", SelectedLanguage?.Code ?? "",
			ReadStatusMayBeIncomplete || SelectedReadStatus?.Code == "both" ? null : SelectedReadStatus?.Code,
			ShowReadStatusReader ? SelectedReadStatusReader?.Id : null));
	}

	private void RebuildView()
	{
		IEnumerable<LibraryBookItem> matching = _all;
		if (ParentLibraryFilters.Compile(SearchText, SelectedType?.Type, SelectedLevel, SelectedUploader?.Id, SelectedLanguage?.Code, SelectedReadStatus?.Code, SelectedReadStatusReader?.Id, _readBooks) is { } predicate)
			matching = _all.Where(x => predicate(x.Model));

		// Index 0 and any out-of-range index fall through to the AddedAt arm.
		IOrderedEnumerable<LibraryBookItem> sorted = SortFieldIndex switch
		{
			1 => matching.OrderBy(x => x.Title, StringComparer.OrdinalIgnoreCase),
			2 => matching.OrderBy(x => x.Author, StringComparer.OrdinalIgnoreCase),
			3 => matching.OrderBy(x => x.LevelGrade ?? int.MaxValue),
			4 => matching.OrderBy(x => x.UploaderName, StringComparer.OrdinalIgnoreCase),
			_ => matching.OrderBy(x => x.Model.AddedAt),
		};
		// Descending reverses the stable ascending order, so books with equal keys also appear in
		// reverse.
		List<LibraryBookItem> filtered = SortDescending ? sorted.Reverse().ToList() : sorted.ToList();

		// An empty library and a filter that hides every book are different states: IsEmpty is
		// only for the first, HasNoMatches only for the second.
		if (_all.Count == 0)
		{
			Items.Clear();
			IsEmpty = true;
			HasNoMatches = false;
			CanShareWithStudent = false;
			// BookCountSummary and HasBooks are computed from Items and raise no change of their
			// own, so every path out of here raises them.
			OnPropertyChanged(nameof(BookCountSummary));
			OnPropertyChanged(nameof(HasBooks));
			return;
		}

		ObservableDiff.ApplyInPlace(Items, filtered);
		int shown = filtered.Count;
		IsEmpty = false;
		// Counted over the whole library, not just the rows shown, so the share action stays
		// available while filters hide the shareable books.
		CanShareWithStudent = _all.Any(x => x.CanShare);

		HasNoMatches = shown == 0;
		OnPropertyChanged(nameof(BookCountSummary));
		OnPropertyChanged(nameof(HasBooks));
	}

	/// <summary>The students a book can be shared with: the readers who granted access, other than the uploader. Empty before the first load.</summary>
	private IReadOnlyList<GrantedReader> SharingTargets(Guid? uploaderUserId) =>
		_grantedReaders.Where(r => r.ReaderId != uploaderUserId).ToList();

	/// <summary>The Create button opens the Create book dialog empty, so the parent types their own name for the book.</summary>
	[RelayCommand]
	private void OpenCreateDialog()
	{
		if (IsImporting) return;
		NewBookTitle = "";
		NewBookAuthor = "";
		ShowCreateDialog = true;
	}

	/// <summary>Closes the dialog without importing anything.</summary>
	[RelayCommand]
	private void CancelCreate()
	{
		if (IsImporting) return;
		ShowCreateDialog = false;
		NewBookTitle = "";
		NewBookAuthor = "";
	}

	/// <summary>True while another import can be started.</summary>
	public bool CanImportMultiple => !IsImporting;

	/// <summary>True while at least one book can be sent to be processed.</summary>
	public bool CanProcessBooks => _actionExecutor is not null && !IsProcessing;

	[RelayCommand]
	private async Task ImportMultiplePdfs()
	{
		string[] paths = await _filePicker.PickPdfsAsync();
		if (paths.Length == 0) return;

		// Set only after the picker returns a file; a cancelled pick leaves the state untouched.
		IsImporting = true;

		try
		{
			// The language is read once and applies to every file in this batch.
			BookImportOptions options = new()
			{
				LanguageCode = ImportLanguageCode,
			};

			// Files are imported one after another; a failure stops the rest, and files already
			// imported stay in the library without the reload below.
			foreach (string path in paths)
			{
				ImportStatus = $"Copying {Path.GetFileName(path)}...";
				await _bookImport.ImportAsync(path, options);
			}

			await LoadCoreAsync();
			ImportStatus = "";
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Importing the selected files failed");
			ImportStatus = "";
			ErrorMessage = "Unable to import the selected files.";
		}
		finally
		{
			IsImporting = false;
		}
	}

	[RelayCommand]
	private async Task ConfirmCreate()
	{
		if (IsImporting) return;

		// Empty text is a valid state: the importer then falls back to its own defaults.
		string title = NewBookTitle?.Trim() ?? "";
		string author = NewBookAuthor?.Trim() ?? "";
		string language = ImportLanguageCode;

		string[] paths = await _filePicker.PickPdfsAsync();
		// A cancelled pick leaves the dialog open with its text.
		if (paths.Length == 0) return;

		// Only the first chosen file is imported.
		string path = paths[0];

		IsImporting = true;
		// The dialog's text is used up here, so a later Import PDF doesn't name its book after this one.
		ShowCreateDialog = false;
		NewBookTitle = "";
		NewBookAuthor = "";
		ImportStatus = $"Copying {Path.GetFileName(path)}...";

		try
		{
			BookImportOutcome? created = await _bookImport.ImportAsync(path, new BookImportOptions { Title = title, LanguageCode = language });
			// The import names only the title; the author typed in the dialog is set on the new book.
			if (created is not null && author.Length > 0)
				await _books.UpdateMetadataAsync(created.BookId, new BookMetadataPatch(Author: author));
			await LoadCoreAsync();
			// A null outcome clears the status without a message.
			ImportStatus = created switch
			{
				not null =>
					$"Copied {Path.GetFileName(path)}; wording it now.",
				null => "",
			};
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Creating a book failed");
			ImportStatus = "";
			ErrorMessage = "Couldn't create the book.";
		}
		finally
		{
			IsImporting = false;
		}
	}

	[RelayCommand]
	private void RequestDelete(LibraryBookItem? item)
	{
		// Rows the viewer can't manage never open the dialog.
		if (item is null || !item.CanManage) return;
		ShowDeleteDialog = true;
		DeleteTarget = item;
		// The checkbox is cleared on every open, so a confirmation is never carried over from an
		// earlier book.
		DeleteConfirmChecked = false;
	}

	[RelayCommand]
	private async Task ConfirmDelete()
	{
		if (!CanConfirmDelete) return;
		await _books.DeleteAsync(DeleteTarget!.Model.Id);
		CancelDelete();
		await LoadAsync();
	}

	[RelayCommand]
	private void CancelDelete()
	{
		ShowDeleteDialog = false;
		DeleteTarget = null;
		DeleteConfirmChecked = false;
	}

	partial void OnIsLoadingChanged(bool value) => OnPropertyChanged(nameof(IsNotLoading));

	partial void OnIsGridViewChanged(bool value)
	{
		// Switching between grid and list changes no rows, so the choice is only stored.
		if (_suppressRebuild) return;
		RememberSelection();
	}

	partial void OnSortFieldIndexChanged(int value)
	{
		if (_suppressRebuild) return;
		RebuildView();
		RememberSelection();
	}

	partial void OnSortDescendingChanged(bool value)
	{
		if (_suppressRebuild) return;
		RebuildView();
		RememberSelection();
	}

	partial void OnSearchTextChanged(string value)
	{
		if (_suppressRebuild) return;
		RebuildView();
		RememberSelection();
	}

	partial void OnSelectedLevelChanged(string value)
	{
		if (_suppressRebuild) return;
		RebuildView();
		RememberSelection();
	}

	partial void OnSelectedUploaderChanged(UploaderOption? value)
	{
		if (_suppressRebuild) return;
		RebuildView();
		RememberSelection();
	}

	partial void OnSelectedTypeChanged(TypeOption? value)
	{
		if (_suppressRebuild) return;
		RebuildView();
		RememberSelection();
	}

	partial void OnSelectedLanguageChanged(BookLanguageOption? value)
	{
		if (_suppressRebuild) return;
		RebuildView();
		RememberSelection();
	}

	partial void OnSelectedReadStatusChanged(ReadStatusOption? value)
	{
		if (_suppressRebuild) return;
		RebuildView();
		RememberSelection();
	}

	partial void OnSelectedReadStatusReaderChanged(UploaderOption? value)
	{
		if (_suppressRebuild) return;
		RebuildView();
		RememberSelection();
	}

	partial void OnDeleteTargetChanged(LibraryBookItem? value)
	{
		OnPropertyChanged(nameof(DeleteTargetTitle));
		OnPropertyChanged(nameof(CanConfirmDelete));
	}

	partial void OnIsImportingChanged(bool value) => OnPropertyChanged(nameof(CanImportMultiple));

	/// <summary>A resolved cover address and when it was resolved.</summary>
	private readonly record struct CoverEntry(string ResolvedFor, string Url, DateTimeOffset At)
	{
		/// <summary>
		/// An empty Url marks an entry that is not usable.
		/// </summary>
		public bool IsUsable => !string.IsNullOrEmpty(Url);
	}

	/// <summary>One finished read of the library.</summary>
	internal sealed record LibraryLoad(
		Guid? FamilyId,
		Guid? UserId,
		UserRole? Role,
		IReadOnlyList<User> Members,
		bool HideOtherParentNames,
		IReadOnlyList<GrantedReader> GrantedReaders,
		IReadOnlyDictionary<Guid, BookReadingGrade> ViewerGrades,
		IReadOnlyList<Book> Books);

	/// <summary>Keeps the last library read so the shelf can be drawn again at once.</summary>
	internal static class LibraryShelfSnapshot
	{
		/// <summary>
		/// Static, so one read is shared by every instance in the process until Clear runs.
		/// </summary>
		private static LibraryLoad? _last;

		public static void Store(LibraryLoad load) => _last = load;

		internal static void Clear() => _last = null;
	}

	/// <summary>One book row in the library.</summary>
	public partial class LibraryBookItem : ObservableObject
	{
		/// <summary>
		/// Rows are rebuilt on every load; only PageCount, CoverImageUrl and TextGap can change on
		/// an existing row.
		/// </summary>
		public required Book Model { get; init; }

		[ObservableProperty]
		private int pageCount;

		public string Title => Model.Title;
		public string TitleTranslated => Model.TitleTranslated ?? "";
		public bool HasTitleTranslated => BookTitleLabel.HasTranslation(Model.Title, Model.TitleTranslated);
		public string Author => Model.Author ?? "";
		public bool ShowsPageCount => Model.ContentType == BookContentType.NonStory;
		public string StatusLabel => LibraryBookStatus.Label(Model.Status);
		public string LevelLabel { get; init; } = "";
		public string LevelDetail { get; init; } = "";
		public int? LevelGrade { get; init; }
		public string UploaderName { get; init; } = "";
		public string AddedAtDisplay { get; init; } = "";
		/// <summary>
		/// True for an admin or the book's uploader; RequestDelete checks it.
		/// </summary>
		public bool CanManage { get; init; }
		public bool CanShare { get; init; }
		public string? ShareLabel { get; init; }
		public string DeleteLabel => $"Delete {Title}";
		public string ReadActionLabel => $"Read {Title}";
		public bool HasCover => !string.IsNullOrEmpty(CoverImageUrl);
		public bool HasTextGap => TextGap is not null;
		public string TextGapLabel => TextGap?.Label ?? "";
		public string TextGapName => TextGap?.Name ?? "";

		[ObservableProperty]
		[NotifyPropertyChangedFor(nameof(HasCover))]
		private string? coverImageUrl;

		[ObservableProperty]
		[NotifyPropertyChangedFor(nameof(HasTextGap))]
		[NotifyPropertyChangedFor(nameof(TextGapLabel))]
		[NotifyPropertyChangedFor(nameof(TextGapName))]
		private BookTextGap? textGap;
	}

	public sealed partial record UploaderOption(Guid? Id, string Name);

	public sealed record ReadStatusOption(string Code, string Name);

	public sealed record TypeOption(BookContentType? Type, string Name);

	public sealed record BookLanguageOption(string Code, string Name);
}
