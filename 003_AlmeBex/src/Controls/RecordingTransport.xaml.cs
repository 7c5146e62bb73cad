using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using AlmeBex.ViewModels;

namespace AlmeBex.Controls;

public sealed partial class RecordingTransport : UserControl
{
	private RecordingPlaybackController _vm;
	private bool _settingSliderFromCode;
	private bool _userDraggingSlider;
	private double _seekPressValue;

	/// <summary>
	/// The callback runs only when the value changes, so leaving the default false never calls
	/// ApplyLayout and the XAML column layout stands.
	/// </summary>
	public static readonly DependencyProperty StackedSliderProperty = DependencyProperty.Register("StackedSlider", typeof(global::System.Boolean), typeof(global::AlmeBex.Controls.RecordingTransport), new PropertyMetadata(false, (d, a) => ((RecordingTransport)d).ApplyLayout()));

	public RecordingTransport()
	{
		this.InitializeComponent();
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
