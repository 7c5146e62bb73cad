/*
 * Ties a transport bar to a RecordingPlaybackController taken from the DataContext, either a
 * BookReadingRow's Playback or the controller itself. Controller property changes are queued onto
 * the UI dispatcher and redrawn by Show. Two flags keep Show's own slider writes and in-progress
 * drags from causing seeks, so a drag seeks once on release and other slider changes seek at once.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using AlmeBex.ViewModels;

namespace AlmeBex.Controls;

public sealed partial class RecordingTransport : UserControl
{
	private RecordingPlaybackController _vm;
	/// <summary>
	/// True while Show writes the slider, so OnSliderValueChanged does not turn those writes into
	/// seeks.
	/// </summary>
	private bool _settingSliderFromCode;
	private bool _userDraggingSlider;
	/// <summary>
	/// Slider value at pointer press; the release seeks only if the value has moved from it.
	/// </summary>
	private double _seekPressValue;

	public static readonly DependencyProperty StackedSliderProperty = DependencyProperty.Register("StackedSlider", typeof(global::System.Boolean), typeof(global::AlmeBex.Controls.RecordingTransport), new PropertyMetadata(false, (d, a) => ((RecordingTransport)d).ApplyLayout()));

	public RecordingTransport()
	{
		this.InitializeComponent();
		DataContextChanged += (_, _) => Attach((DataContext as BookReadingRow)?.Playback ?? DataContext as RecordingPlaybackController);
		PlayButton.Click += (_, _) => _vm?.PlayPauseCommand.Execute(null);
		PositionSlider.ValueChanged += OnSliderValueChanged;
		// Passing true for handledEventsToo lets the press be seen even when the slider has
		// already handled it.
		PositionSlider.AddHandler(PointerPressedEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler((_, _) =>
		{
			_userDraggingSlider = true;
			_seekPressValue = PositionSlider.Value;
		}), true);
		PositionSlider.AddHandler(PointerReleasedEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler(async (_, _) =>
		{
			_userDraggingSlider = false;
			if (_vm is not null && PositionSlider.Value != _seekPressValue) await _vm.SeekToAsync(PositionSlider.Value);
		}), true);
	}

	/// <summary>Follows the recording's playback controller: its clock, its position and whether it is loading.</summary>
	private void Attach(RecordingPlaybackController? playback)
	{
		if (_vm is not null) _vm.PropertyChanged -= OnPlaybackChanged;
		// Null is stored too, so the null checks elsewhere then stop play commands and seeks.
		_vm = playback!;
		Visibility = playback is { HasRecording: true } ? Visibility.Visible : Visibility.Collapsed;
		if (playback is null) return;
		playback.PropertyChanged += OnPlaybackChanged;
		Show();
	}

	/// <summary>
	/// The redraw is queued on this control's dispatcher rather than run on the thread that raised
	/// the event.
	/// </summary>
	private void OnPlaybackChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) =>
		DispatcherQueue.TryEnqueue(Show);

	private void Show()
	{
		if (_vm is not { } playback) return;
		ElapsedLabel.Text = playback.ElapsedText;
		TotalLabel.Text = playback.TotalText;
		BusyRing.IsActive = playback.IsBusy;
		PlayButton.Content = new SymbolIcon(playback.IsPlaying ? Symbol.Pause : Symbol.Play);
		// During a drag the slider keeps the user's value, while the labels, busy ring and button
		// still update.
		if (_userDraggingSlider) return;
		_settingSliderFromCode = true;
		// The floor of 0.1 keeps the range valid when the duration is zero or less; for example, a
		// duration of 0 gives a range of 0 to 0.1.
		PositionSlider.Maximum = Math.Max(playback.DurationSeconds, 0.1);
		PositionSlider.Value = playback.PositionSeconds;
		_settingSliderFromCode = false;
	}

	/// <summary>A keyboard change of the slider seeks at once; a drag seeks when it is let go.</summary>
	private async void OnSliderValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
	{
		if (_settingSliderFromCode || _userDraggingSlider || _vm is null) return;
		await _vm.SeekToAsync(e.NewValue);
	}

	public bool StackedSlider
	{
		set
		{
			this.SetValue(StackedSliderProperty, value);
		}
	}

	/// <summary>Stacked: the slider takes a row of its own under the buttons; otherwise it keeps its column.</summary>
	private void ApplyLayout()
	{
		// Rows are added only once; turning stacking off later keeps them but puts the slider back
		// in row 0, column 2.
		var stacked = (bool)GetValue(StackedSliderProperty);
		if (stacked && RootGrid.RowDefinitions.Count == 0)
		{
			RootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			RootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		}
		Grid.SetRow(PositionSlider, stacked ? 1 : 0);
		Grid.SetColumn(PositionSlider, stacked ? 0 : 2);
		Grid.SetColumnSpan(PositionSlider, stacked ? 4 : 1);
	}
}
