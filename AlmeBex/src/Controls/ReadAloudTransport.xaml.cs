using System;
using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using AlmeBex.Models;
using AlmeBex.ViewModels;

namespace AlmeBex.Controls;

public sealed partial class ReadAloudTransport : UserControl
{
    private IReadAloudTransport? _vm;

    // Slider value is owned by the VM's BookProgress, but we also need a
    // local "user-dragging" guard so programmatic updates flow without a
    // tight feedback loop, and TTS-driven updates don't yank the thumb out
    // from under the user's finger.
    private bool _settingSliderFromCode;
    private bool _userDraggingSlider;
    private double _seekPressValue;

    public ReadAloudTransport()
    {
        InitializeComponent();
        // The slider handles its own pointer events, so the drag guard is hooked for handled ones too.
        BookSeekSlider.AddHandler(PointerPressedEvent, new PointerEventHandler(OnSeekPointerPressed), true);
        BookSeekSlider.AddHandler(PointerReleasedEvent, new PointerEventHandler(OnSeekPointerReleased), true);
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        DataContextChanged += (_, _) => Rebind();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Re-subscribes after a reload, since OnUnloaded drops the subscription.
        Rebind();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_vm is INotifyPropertyChanged npc)
            npc.PropertyChanged -= OnVmPropertyChanged;
        _vm = null;
    }

    private void Rebind()
    {
        // Unsub from any prior VM so a navigation swap doesn't double-fire.
        if (_vm is INotifyPropertyChanged prev)
            prev.PropertyChanged -= OnVmPropertyChanged;

        _vm = DataContext as IReadAloudTransport;
        if (_vm is INotifyPropertyChanged npc)
            npc.PropertyChanged += OnVmPropertyChanged;

        SyncSliderToBookProgress();
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(IReadAloudTransport.BookProgress))
            SyncSliderToBookProgress();
    }

    private void SyncSliderToBookProgress()
    {
        if (_vm is null) return;

        // Slider range: book span minus characters already read, never
        // smaller than one.
        var bookSpan = _vm.BookSpanChars;
        var consumed = _vm.ConsumedCharsBeforeCursor;
        // Floor of one keeps Maximum above Minimum, so a finished book (span 1000, consumed 1000)
        // gives a range of 0–1 rather than 0–0; span 5000 with 1200 consumed gives 3800.
        var remaining = Math.Max(1, bookSpan - consumed);

        // Range is set before any Value assignment below, so the new value is clamped against this
        // range and not the old one; the flag stops that clamp from reaching OnSeekValueChanged as a user seek.
        _settingSliderFromCode = true;
        BookSeekSlider.Minimum = 0;
        BookSeekSlider.Maximum = remaining;
        _settingSliderFromCode = false;

        if (!_vm.HasBookProgress || _vm.TtsTotalChars == 0)
        {
            BookSeekSlider.IsEnabled = false;
            // Flag stops the reset to 0 from reaching OnSeekValueChanged as a user seek.
            _settingSliderFromCode = true;
            BookSeekSlider.Value = 0;
            _settingSliderFromCode = false;
            BookSeekLabel.Text = "Book progress: —";
            return;
        }

        BookSeekSlider.IsEnabled = true;

        // Don't yank the thumb out from under a dragging user.
        if (_userDraggingSlider) return;

        _settingSliderFromCode = true;
        try
        {
            BookSeekSlider.Value = _vm.BookProgress;
            BookSeekLabel.Text = $"Book progress: {_vm.BookRemainingDisplay}";
        }
        finally
        {
            // Cleared in finally so a throwing setter can't leave every later user change ignored.
            _settingSliderFromCode = false;
        }
    }

    private void OnSeekValueChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_vm is null) return;

        // Ignore the programmatic path (slider value already matches BookProgress).
        if (_settingSliderFromCode) return;

        // While the user is mid-drag we don't seek yet; the slider drives us on
        // release.
        if (_userDraggingSlider) return;

        _vm.SeekToBookProgress(e.NewValue);
    }

    private void OnSeekPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // Start of a user drag — suppress VM pushes until we get the release.
        _userDraggingSlider = true;
        // Kept so a press and release without movement causes no seek.
        _seekPressValue = BookSeekSlider.Value;
    }

    private void OnSeekPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (_vm is null) return;
        // A release with no matching press here is ignored.
        if (!_userDraggingSlider) return;
        // Cleared before seeking so the BookProgress change the seek raises can reach the thumb.
        _userDraggingSlider = false;

        // Seek once to where the drag ended, unless the thumb didn't move.
        if (BookSeekSlider.Value != _seekPressValue)
            _vm.SeekToBookProgress(BookSeekSlider.Value);
    }
}
