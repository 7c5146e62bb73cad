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
}
