/*
 * Shows one photo with zoom and pan, and hosts four exclusive edit modes (crop, rotate,
 * perspective, erase) selected by _mode; UpdateControlButtons derives the whole toolbar and
 * overlay visibility from that state. Each edit mode starts by resetting the zoom and turning
 * manipulation off, so pointer input goes to the mode's overlay, and each one is left through
 * ExitCropMode. The crop selection is kept normalised to the photo in CropBox.Tag, and the
 * perspective quad in _quadNorm; both are projected into viewport pixels whenever the layout
 * changes. Erase marks stay in viewport pixels until Apply. Rotation, perspective and erase are
 * not performed here: OnApplyCorrection packs them into a PhotoEditRequest and raises
 * CorrectionRequested, and undo raises UndoRequested for the host window to re-render.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using AlmeBex.Core.Imaging;

namespace AlmeBex.Controls;

/// <summary>
/// Shows a photo page with zoom and pan, and lets the reader crop it, rotate or straighten it,
/// correct its perspective by dragging the page corners, and erase marks to white.
/// </summary>
public sealed partial class ZoomableImage : UserControl
{
    /// <summary>
    /// The zoom floor; at this scale pan is zeroed and the photo sits unmoved in the viewport.
    /// </summary>
    private const double MinScale = 1;
    private const double MaxScale = 8;
    /// <summary>
    /// Multiplier for one zoom button press or one wheel notch: from 1, presses give 1.6, 2.56,
    /// 4.096, 6.5536, and then 8, because MaxScale clamps 10.49.
    /// </summary>
    private const double ZoomStep = 1.6;
    private const double DoubleTapScale = 2.5;
    private const double MinCropSize = 12;
    /// <summary>
    /// How far, in viewport pixels, a press may fall from a crop edge and still grab that edge
    /// rather than moving or redrawing the box.
    /// </summary>
    private const double GrabSlop = 28;

    /// <summary>A wider zone at the crop's corners so you can grab those, not just the edges.</summary>
    private const double CornerGrabRadius = 44;

    /// <summary>Spacing of the straightening guide lines: one centimetre at 96 dpi.</summary>
    private const double GridPitchEpx = 37.795275590551185;

    /// <summary>Under this, a drag is a tap - a finger jitters a pixel or two between press and release.</summary>
    private const double TapSlop = 8;

    #region pan state
    /// <summary>
    /// Set only by a left mouse press while zoomed in and viewing; touch pans through the
    /// manipulation events instead.
    /// </summary>
    private bool _isPanning;
    private Point _lastPanPoint;
    #endregion

    #region crop state
    /// <summary>Whether the reader has told us anything about the selection - without it, the crop
    /// starts out as the whole photo.</summary>
    private bool _selectionTouched;
    /// <summary>
    /// The single edit in progress; None means viewing, which is the only state in which zoom, pan
    /// and double tap respond.
    /// </summary>
    private EditMode _mode;
    /// <summary>
    /// Which part of the crop box the current drag changes; None when no crop drag is under way.
    /// </summary>
    private CropHandle _grab;
    /// <summary>
    /// Viewport position of the press; for a Move drag it is advanced on each move, so each step
    /// applies only the new offset.
    /// </summary>
    private Point _grabStart;
    /// <summary>
    /// True when the press landed outside the box and its grips, so the drag draws a new box from
    /// the press point.
    /// </summary>
    private bool _pressStartedNew;
    #endregion

    #region photo correction state

    /// <summary>The photo's pixel size, read when it opens.</summary>
    private Size _naturalSize;

    /// <summary>
    /// Kept in 0..3 by TurnQuarter.
    /// </summary>
    private int _quarterTurns;
    /// <summary>
    /// Straightening angle in degrees, taken from the rotation slider.
    /// </summary>
    private double _pendingRotation;
    /// <summary>
    /// The perspective corners in viewport pixels, rebuilt from _quadNorm by LayoutQuadOverlay and
    /// used to hit-test presses.
    /// </summary>
    private Quad _quad;
    /// <summary>
    /// Index of the dragged quad corner in the order top-left, top-right, bottom-right,
    /// bottom-left, or -1 when none is dragged.
    /// </summary>
    private int _quadGrab = -1;
    /// <summary>
    /// Perspective corners normalised to the photo (0..1); null until perspective mode starts, and
    /// cleared again on apply, cancel and a new Source.
    /// </summary>
    private Quad? _quadNorm;
    /// <summary>
    /// Decides whether undo raises UndoRequested; the host can also set it through
    /// CorrectionsApplied.
    /// </summary>
    private bool _correctionsApplied;
    /// <summary>
    /// Keeps ImageReady to at most one raise per Source value; OnSourceChanged resets it.
    /// </summary>
    private bool _imageReadyRaised;

    /// <summary>
    /// Erase-to-white marks, in viewport pixels - what the reader sees. They are converted to
    /// photo pixels when the correction is applied.
    /// </summary>
    private readonly List<EraseStrokeVp> _eraseStrokes = new();

    /// <summary>
    /// The stroke still being drawn; it joins _eraseStrokes only on release.
    /// </summary>
    private EraseStrokeVp? _eraseCurrent;
    private bool _erasing;

    #endregion

    /// <summary>One erase mark in viewport pixels; <c>Width</c> is the brush diameter.</summary>
    private sealed record EraseStrokeVp(List<Point> Points, double Width);

    /// <summary>
    /// Only one mode is active at a time, and it decides which overlay and toolbar buttons are
    /// shown.
    /// </summary>
    private enum EditMode
    {
        None,
        Crop,
        Rotate,
        Perspective,
        Erase,
    }

    #region data + documents

    /// <summary>The photo shown.</summary>
    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.Register(
            nameof(Source),
            typeof(object),
            typeof(ZoomableImage),
            new PropertyMetadata(null, OnSourceChanged));

    /// <summary>
    /// Text for the image's accessible name.
    /// </summary>
    public static readonly DependencyProperty AccessibleNameProperty =
        DependencyProperty.Register(
            nameof(AccessibleName),
            typeof(string),
            typeof(ZoomableImage),
            new PropertyMetadata(null));

    /// <summary>
    /// Forwarded to Img.Stretch, after which every overlay is re-laid out because the photo's
    /// on-screen rectangle may change.
    /// </summary>
    public static readonly DependencyProperty StretchProperty =
        DependencyProperty.Register(
            nameof(Stretch),
            typeof(Stretch),
            typeof(ZoomableImage),
            new PropertyMetadata(Stretch.Uniform, OnStretchChanged));

    /// <summary>Whether the crop toolbar button is available.</summary>
    public static readonly DependencyProperty AllowCropProperty =
        DependencyProperty.Register(
            nameof(AllowCrop),
            typeof(bool),
            typeof(ZoomableImage),
            new PropertyMetadata(false, OnAllowCropChanged));

    /// <summary>
    /// Crop-only mode: the toolbar is reduced to cropping and resetting, and cropping starts as
    /// soon as the photo opens.
    /// </summary>
    public static readonly DependencyProperty CropOnlyProperty =
        DependencyProperty.Register(
            nameof(CropOnly),
            typeof(bool),
            typeof(ZoomableImage),
            new PropertyMetadata(false, OnAllowCropChanged));

    /// <summary>
    /// Crop-only mode implies the crop button even when AllowCrop is false.
    /// </summary>
    private bool IsCropTool => AllowCrop || CropOnly;

    /// <summary>
    /// Accepts an ImageSource directly or a Uri, which is wrapped in a BitmapImage; any other value
    /// clears the image.
    /// </summary>
    public object Source
    {
        get => GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    public string AccessibleName
    {
        get => (string)GetValue(AccessibleNameProperty);
        set => SetValue(AccessibleNameProperty, value);
    }

    public Stretch Stretch
    {
        get => (Stretch)GetValue(StretchProperty);
        set => SetValue(StretchProperty, value);
    }

    public bool AllowCrop
    {
        get => (bool)GetValue(AllowCropProperty);
        set => SetValue(AllowCropProperty, value);
    }

    public bool CropOnly
    {
        get => (bool)GetValue(CropOnlyProperty);
        set => SetValue(CropOnlyProperty, value);
    }

    /// <summary>Raised when the reader confirms a new crop.</summary>
    public event EventHandler? CropChanged;

    /// <summary>Whether the reader has cropped this image away from the whole of it.</summary>
    public bool HasCrop => CropBox.Tag is CropRect crop && !crop.IsFullImage;

    /// <summary>Whether an edit is in progress right now.</summary>
    public bool IsEditing => _mode is not EditMode.None;

    /// <summary>The element to snapshot for export: it shows the photo as cropped.</summary>
    public FrameworkElement CaptureSurface => Root;

    /// <summary>Sets the selection, in coordinates normalised to the photo.</summary>
    public void SetInitialCrop(CropRect normalised)
    {
        // Stored without entering crop mode; because the mode is None, ApplyCropTransform then
        // shows only this region.
        CropBox.Tag = normalised;
        _selectionTouched = true;
        ApplyCropTransform();
        UpdateControlButtons();
    }

    /// <summary>Opens the crop box at exactly the rectangle handed over.</summary>
    public void StartWindowEdit(CropRect initial)
    {
        // Marking the selection as touched stops BeginCrop from replacing it with the whole photo.
        CropBox.Tag = initial;
        _selectionTouched = true;
        BeginCrop();
    }

    /// <summary>True once the reader has applied a correction to this page.</summary>
    public bool CorrectionsApplied
    {
        get => _correctionsApplied;
        set => _correctionsApplied = value;
    }

    /// <summary>Shows a spinner over the photo and stops the buttons working - set while a new crop is rendering, so a second Apply can't be queued behind it.</summary>
    public bool IsBusy
    {
        // The overlay's visibility is the busy state itself; there is no separate field.
        get => BusyOverlay.Visibility == Visibility.Visible;
        set
        {
            BusyOverlay.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            BusyRing.IsActive = value;
            // Turning hit testing off on the toolbar container blocks every button at once.
            Controls.IsHitTestVisible = !value;
        }
    }

    /// <summary>Raised when a correction is applied - the window should render the corrected photo.</summary>
    public event EventHandler<PhotoEditRequest>? CorrectionRequested;

    /// <summary>Raised when corrections are undone - the window should restore the original photo and re-render.</summary>
    public event EventHandler? UndoRequested;

    /// <summary>Raised once the photo has opened and its size is known.</summary>
    public event EventHandler? ImageReady;

    /// <summary>Raised if the photo fails to open - the window should clear the spinner it was showing.</summary>
    public event EventHandler<string>? ImageLoadFailed;

    #endregion

    #region construction

    public ZoomableImage()
    {
        // The labels, buttons and manipulation mode are set for viewing before any photo loads.
        InitializeComponent();
        UpdateBrushLabel();
        UpdateRotationLabel();
        UpdateControlButtons();
        UpdateManipulationMode();
    }

    private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ZoomableImage self)
            return;
        // A new photo drops the per-photo edits: rotation, quad and erase marks. The crop
        // selection in CropBox.Tag, _selectionTouched, _mode and _correctionsApplied are left as
        // they are.
        self._imageReadyRaised = false;
        self._naturalSize = default;
        self._quarterTurns = 0;
        self._pendingRotation = 0;
        self._quadNorm = null;
        self._eraseStrokes.Clear();
        self.EraseOverlay.Children.Clear();
        self.Img.Source = e.NewValue switch
        {
            ImageSource source => source,
            Uri uri => new BitmapImage(uri),
            _ => null,
        };
        // The zoom goes back to 1 so the new photo opens unzoomed.
        self.ResetView();
    }

    private static void OnAllowCropChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ZoomableImage self)
            self.UpdateControlButtons();
    }

    private void OnImageFailed(object sender, ExceptionRoutedEventArgs e)
    {
        // The host receives this fixed message; the exception details in e are not passed on.
        ImageLoadFailed?.Invoke(this, "The page image could not be loaded.");
    }

    private void OnImageOpened(object sender, RoutedEventArgs e)
    {
        // Only a BitmapSource reports a pixel size; otherwise the size stays as OnSourceChanged
        // reset it, and OnApplyCorrection scales points by it.
        if (Img.Source is BitmapSource bitmap)
            _naturalSize = new Size(bitmap.PixelWidth, bitmap.PixelHeight);
        // Forces a layout pass so Img.ActualWidth and ActualHeight describe the new photo before
        // RemeasureImage maps through them.
        UpdateLayout();
        RemeasureImage();
        // Crop-only hosts start cropping right away, but not if an edit is already open.
        if (CropOnly && _mode is EditMode.None)
            BeginCrop();
        if (!_imageReadyRaised)
        {
            _imageReadyRaised = true;
            ImageReady?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Re-derives everything held in viewport pixels after the photo's on-screen size changes: the
    /// pan limits, the crop clip, the rotation preview, the crop box (only while cropping), the
    /// perspective quad and the guide grid.
    /// </summary>
    private void RemeasureImage()
    {
        ClampTranslation();
        ApplyCropTransform();
        ApplyRotationPreview();
        if (_mode is EditMode.Crop)
            ReprojectSelection();
        LayoutQuadOverlay();
        BuildRotateGrid();
    }

    private static void OnStretchChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ZoomableImage self)
            return;
        self.Img.Stretch = (Stretch)e.NewValue;
        self.RemeasureImage();
    }

    #endregion

    #region zoom + pan

    private void OnZoomIn(object sender, RoutedEventArgs e)
    {
        // SetScale clamps the product into 1..8, so pressing at 8 does nothing.
        SetScale(Xform.ScaleX * ZoomStep);
    }

    private void OnZoomOut(object sender, RoutedEventArgs e)
    {
        // Dividing at scale 1 is clamped back to 1, which also recentres the pan.
        SetScale(Xform.ScaleX / ZoomStep);
    }

    private void OnResetZoom(object sender, RoutedEventArgs e)
    {
        ResetView();
    }

    private void OnDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        // Double tap only zooms while viewing, so it can't disturb an edit.
        if (_mode is not EditMode.None)
            return;
        // Toggles: any zoom above 1 resets; at 1 it jumps to 2.5.
        if (Xform.ScaleX > MinScale)
            ResetView();
        else
            SetScale(DoubleTapScale);
        e.Handled = true;
    }

    private void OnManipulationDelta(object sender, ManipulationDeltaRoutedEventArgs e)
    {
        if (_mode is not EditMode.None)
            return;
        // A zero, negative, infinite or NaN scale delta (NaN fails the pattern) is treated as no
        // zoom.
        double factor = e.Delta.Scale is > 0 and < float.PositiveInfinity ? e.Delta.Scale : 1;
        // The pan is clamped once, after the translation below, rather than twice.
        SetScale(Xform.ScaleX * factor, clampPan: false);
        // At scale 1 SetScale has already zeroed the pan, so finger translation is ignored there.
        if (Xform.ScaleX > MinScale)
        {
            Xform.TranslateX += e.Delta.Translation.X;
            Xform.TranslateY += e.Delta.Translation.Y;
            ClampTranslation();
        }
        e.Handled = true;
    }

    private void OnManipulationCompleted(object sender, ManipulationCompletedRoutedEventArgs e)
    {
        ClampTranslation();
    }

    private void OnPointerWheelChanged(object sender, PointerRoutedEventArgs e)
    {
        if (_mode is not EditMode.None)
            return;
        // MouseWheelDelta is 120 per notch.
        double delta = e.GetCurrentPoint(Img).Properties.MouseWheelDelta;
        if (delta == 0)
            return;

        // Each notch multiplies or divides by 1.6; a half notch of 60 gives a factor of 1.6^0.5,
        // about 1.26.
        SetScale(Xform.ScaleX * Math.Pow(ZoomStep, delta / 120.0));

        // At scale 1 the wheel is left unhandled, so an enclosing element can still act on it.
        if (Xform.ScaleX > MinScale)
            e.Handled = true; // only consume the wheel while there is something to zoom
    }

    private void OnPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // Mouse panning needs a zoom above 1 and no edit in progress.
        if (Xform.ScaleX <= MinScale || _mode is not EditMode.None)
            return;
        if (e.Pointer.PointerDeviceType is not PointerDeviceType.Mouse)
            return; // touch pans through the manipulation events
        var point = e.GetCurrentPoint(Viewport);
        if (!point.Properties.IsLeftButtonPressed)
            return;

        _isPanning = true;
        _lastPanPoint = point.Position;
        // Capture keeps the drag panning when the pointer leaves the viewport.
        Viewport.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void OnPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_isPanning)
            return;
        Point point = e.GetCurrentPoint(Viewport).Position;
        // Moves by the change since the last event, then clamps so the photo can't slide out of
        // view.
        Xform.TranslateX += point.X - _lastPanPoint.X;
        Xform.TranslateY += point.Y - _lastPanPoint.Y;
        _lastPanPoint = point;
        ClampTranslation();
        e.Handled = true;
    }

    private void OnPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!_isPanning)
            return;
        _isPanning = false;
        Viewport.ReleasePointerCapture(e.Pointer);
        e.Handled = true;
    }

    private void OnViewportSizeChanged(object sender, SizeChangedEventArgs args)
    {
        RemeasureImage();
    }

    /// <summary>
    /// Clamps into MinScale..MaxScale; e.g. 12 becomes 8 and 0.5 becomes 1.
    /// </summary>
    private void SetScale(double scale, bool clampPan = true)
    {
        scale = Math.Max(MinScale, Math.Min(MaxScale, scale));
        Xform.ScaleX = scale;
        Xform.ScaleY = scale;
        // At the floor there is nothing to pan over, so any leftover offset is cleared.
        if (scale <= MinScale)
        {
            Xform.TranslateX = 0;
            Xform.TranslateY = 0;
        }
        else if (clampPan)
        {
            ClampTranslation();
        }
        // The allowed gestures depend on whether the view is zoomed.
        UpdateManipulationMode();
    }

    private void UpdateManipulationMode()
    {
        // Edit modes take raw pointer events on their overlays, so manipulation is switched off
        // entirely.
        if (_mode is not EditMode.None)
        {
            Viewport.ManipulationMode = ManipulationModes.None;
            return;
        }
        // At scale 1 only pinching is allowed; finger translation is enabled once there is zoom to
        // pan over.
        Viewport.ManipulationMode = Xform.ScaleX > MinScale
            ? ManipulationModes.Scale | ManipulationModes.TranslateX | ManipulationModes.TranslateY
            : ManipulationModes.Scale;
    }

    /// <summary>
    /// Limits each offset to plus or minus size × (scale − 1) / 2; e.g. an 800-wide viewport at
    /// scale 2 may shift from −400 to 400. Math.Max keeps the range from going negative.
    /// </summary>
    private void ClampTranslation()
    {
        double maxX = Math.Max(0, Viewport.ActualWidth * (Xform.ScaleX - 1) / 2);
        double maxY = Math.Max(0, Viewport.ActualHeight * (Xform.ScaleY - 1) / 2);
        Xform.TranslateX = Math.Max(-maxX, Math.Min(maxX, Xform.TranslateX));
        Xform.TranslateY = Math.Max(-maxY, Math.Min(maxY, Xform.TranslateY));
    }

    private void ResetView()
    {
        // Also ends any mouse pan, so a later move is not treated as a drag.
        _isPanning = false;
        Xform.ScaleX = MinScale;
        Xform.ScaleY = MinScale;
        Xform.TranslateX = 0;
        Xform.TranslateY = 0;
        UpdateManipulationMode();
    }

    #endregion

    #region crop editing

    private void OnStartCrop(object sender, RoutedEventArgs e)
    {
        // The crop button toggles: a second press confirms the crop.
        if (_mode is EditMode.Crop)
            OnApplyCrop(sender, e);
        else
            BeginCrop();
    }

    /// <summary>
    /// Discards the pending rotation, quad and erase marks. A box dragged but not confirmed is
    /// dropped too, because only OnApplyCrop writes it back to CropBox.Tag.
    /// </summary>
    private void OnCancelEditing(object sender, RoutedEventArgs e)
    {
        _quarterTurns = 0;
        _pendingRotation = 0;
        // Setting the slider also raises OnRotationChanged when its value was not already 0, which
        // refreshes the label.
        RotationSlider.Value = 0;
        _quadNorm = null;
        _eraseStrokes.Clear();
        EraseOverlay.Children.Clear();
        ExitCropMode();
    }

    private void OnApplyCrop(object sender, RoutedEventArgs e)
    {
        if (_mode is not EditMode.Crop)
            return;
        // Must come before ExitCropMode, whose ApplyCropTransform reads CropBox.Tag to clip the
        // view to the new crop.
        RememberSelection();
        ExitCropMode();
        CropChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnUndoEdits(object sender, RoutedEventArgs e)
    {
        // Read before CropBox.Tag is cleared, so CropChanged fires only when there was a crop to
        // remove.
        bool hadCrop = HasCrop;
        ExitCropMode();
        CropBox.Tag = null;
        _selectionTouched = false;
        ApplyCropTransform();
        if (hadCrop)
            CropChanged?.Invoke(this, EventArgs.Empty);
        // UndoRequested is raised only when a correction had been applied.
        if (_correctionsApplied)
        {
            _correctionsApplied = false;
            UndoRequested?.Invoke(this, EventArgs.Empty);
        }
        UpdateControlButtons();
    }

    private void BeginCrop()
    {
        // Editing starts unzoomed, at the photo's plain on-screen size.
        ResetView();
        _mode = EditMode.Crop;
        // An untouched or missing selection starts as the whole photo.
        if (!_selectionTouched || CropBox.Tag is not CropRect)
            CropBox.Tag = new CropRect(0, 0, 1, 1);
        // In crop mode this removes the clip and scale, so the whole photo is shown to select
        // from.
        ApplyCropTransform();
        ApplyRotationPreview();
        UpdateManipulationMode();
        UpdateControlButtons();
        // Comes after the transform changes because TransformToVisual includes the image's render
        // transform; placed earlier, the box would be laid over the cropped view.
        ReprojectSelection();
    }

    /// <summary>Leaves whatever edit is in progress and goes back to viewing.</summary>
    private void ExitCropMode()
    {
        // Used to leave every mode, so every in-progress drag and stroke is dropped here.
        _mode = EditMode.None;
        _grab = CropHandle.None;
        _quadGrab = -1;
        _erasing = false;
        _eraseCurrent = null;
        ApplyCropTransform();
        ApplyRotationPreview();
        UpdateManipulationMode();
        UpdateControlButtons();
    }

    /// <summary>Where a press first lands is how the drag starts: on a corner or an edge it
    /// resizes from there, inside the box it moves it, anywhere else it begins a new box.</summary>
    private void OnCropPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (_mode is not EditMode.Crop)
            return;
        // Press position in viewport pixels, the same space as the crop box's Canvas position.
        _grabStart = e.GetCurrentPoint(Viewport).Position;
        double left = Canvas.GetLeft(CropBox);
        double top = Canvas.GetTop(CropBox);
        double right = left + CropBox.Width;
        double bottom = top + CropBox.Height;
        double x = _grabStart.X;
        double y = _grabStart.Y;

        // Corners use a circle of radius 44, larger than the 28-pixel edge band.
        bool NearCorner(double cx, double cy) =>
            (x - cx) * (x - cx) + (y - cy) * (y - cy) <= CornerGrabRadius * CornerGrabRadius;
        // The edge bands run past the box ends by GrabSlop, so an edge can be grabbed slightly
        // beyond its corner.
        bool withinX = x >= left - GrabSlop && x <= right + GrabSlop;
        bool withinY = y >= top - GrabSlop && y <= bottom + GrabSlop;

        // Tested in priority order: corners, then edges, then the interior. With the box at
        // (100,100), a press at (130,110) is 31.6 from the top-left corner, within 44, so it grabs
        // NorthWest even though it is also within 28 of the top edge.
        _grab = NearCorner(left, top) ? CropHandle.NorthWest
            : NearCorner(right, top) ? CropHandle.NorthEast
            : NearCorner(right, bottom) ? CropHandle.SouthEast
            : NearCorner(left, bottom) ? CropHandle.SouthWest
            : withinX && Math.Abs(y - top) <= GrabSlop ? CropHandle.North
            : withinX && Math.Abs(y - bottom) <= GrabSlop ? CropHandle.South
            : withinY && Math.Abs(x - left) <= GrabSlop ? CropHandle.West
            : withinY && Math.Abs(x - right) <= GrabSlop ? CropHandle.East
            : x > left && x < right && y > top && y < bottom ? CropHandle.Move
            : CropHandle.None;
        // A press on nothing grabbable draws a new box; SouthEast is only a placeholder so the
        // move handler's None check lets the drag through.
        _pressStartedNew = _grab is CropHandle.None;
        if (_pressStartedNew)
            _grab = CropHandle.SouthEast;

        // Capture so a drag that leaves the overlay keeps moving the box
        CropOverlay.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void OnCropPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (_mode is not EditMode.Crop || _grab is CropHandle.None)
            return;
        Point p = e.GetCurrentPoint(Viewport).Position;
        // A single tap is not a destroy action: a new box only starts once the drag is real.
        if (_pressStartedNew && Math.Abs(p.X - _grabStart.X) < TapSlop && Math.Abs(p.Y - _grabStart.Y) < TapSlop)
            return;

        // The photo's rectangle in viewport pixels; the pointer is clamped into it so the box
        // never leaves the photo.
        Rect bounds = Img.TransformToVisual(Viewport).TransformBounds(new Rect(0, 0, Img.ActualWidth, Img.ActualHeight));
        double x = Math.Max(bounds.Left, Math.Min(bounds.Right, p.X));
        double y = Math.Max(bounds.Top, Math.Min(bounds.Bottom, p.Y));
        double left = Canvas.GetLeft(CropBox);
        double top = Canvas.GetTop(CropBox);
        double right = left + CropBox.Width;
        double bottom = top + CropBox.Height;

        if (_pressStartedNew)
        {
            double startX = Math.Max(bounds.Left, Math.Min(bounds.Right, _grabStart.X));
            double startY = Math.Max(bounds.Top, Math.Min(bounds.Bottom, _grabStart.Y));
            left = Math.Min(startX, x);
            right = Math.Max(startX, x);
            top = Math.Min(startY, y);
            bottom = Math.Max(startY, y);
        }
        else if (_grab is CropHandle.Move)
        {
            // The offset is clamped so the whole box stays on the photo, using the raw pointer
            // rather than the clamped one.
            double dx = Math.Max(bounds.Left - left, Math.Min(bounds.Right - right, p.X - _grabStart.X));
            double dy = Math.Max(bounds.Top - top, Math.Min(bounds.Bottom - bottom, p.Y - _grabStart.Y));
            left += dx;
            right += dx;
            top += dy;
            bottom += dy;
            _grabStart = p;
        }
        else
        {
            // A resized edge stays at least MinCropSize from the opposite edge: with bottom at
            // 300, dragging the top to 295 leaves it at 288.
            if (_grab is CropHandle.North or CropHandle.NorthEast or CropHandle.NorthWest)
                top = Math.Min(y, bottom - MinCropSize);
            if (_grab is CropHandle.South or CropHandle.SouthEast or CropHandle.SouthWest)
                bottom = Math.Max(y, top + MinCropSize);
            if (_grab is CropHandle.West or CropHandle.NorthWest or CropHandle.SouthWest)
                left = Math.Min(x, right - MinCropSize);
            if (_grab is CropHandle.East or CropHandle.NorthEast or CropHandle.SouthEast)
                right = Math.Max(x, left + MinCropSize);
        }

        Place(CropBox, left, top, right - left, bottom - top);
        LayoutOverlay();
        e.Handled = true;
    }

    private void OnCropPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (_grab is CropHandle.None)
            return;
        _grab = CropHandle.None;
        CropOverlay.ReleasePointerCapture(e.Pointer);
        e.Handled = true;

        // A box under 12 pixels, such as one drawn from a drag just beyond TapSlop, is replaced by
        // the stored selection.
        if (CropBox.Width < MinCropSize || CropBox.Height < MinCropSize)
            ReprojectSelection();
    }

    /// <summary>Lays the stored selection out over the photo as it is shown now.</summary>
    private void ReprojectSelection()
    {
        // Maps the normalised selection into viewport pixels: with the photo at (50,20) sized
        // 400×300, a crop of (0.25,0.1,0.5,0.5) is placed at (150,50) with size 200×150.
        Rect bounds = Img.TransformToVisual(Viewport).TransformBounds(new Rect(0, 0, Img.ActualWidth, Img.ActualHeight));
        // Before layout the photo has no size, so the box is left where it is.
        if (bounds.Width <= 0 || bounds.Height <= 0)
            return;
        CropRect crop = CropBox.Tag is CropRect stored ? stored : new CropRect(0, 0, 1, 1);
        Place(
            CropBox,
            bounds.X + crop.X * bounds.Width,
            bounds.Y + crop.Y * bounds.Height,
            crop.Width * bounds.Width,
            crop.Height * bounds.Height);
        LayoutOverlay();
    }

    /// <summary>Stores the box as drawn, normalised to the photo.</summary>
    private void RememberSelection()
    {
        Rect bounds = Img.TransformToVisual(Viewport).TransformBounds(new Rect(0, 0, Img.ActualWidth, Img.ActualHeight));
        if (bounds.Width <= 0 || bounds.Height <= 0)
            return;
        // Inverse of ReprojectSelection, clamped so the rectangle stays inside 0..1 and its width
        // and height never pass the photo's far edges.
        double left = Math.Max(0, Math.Min(1, (Canvas.GetLeft(CropBox) - bounds.X) / bounds.Width));
        double top = Math.Max(0, Math.Min(1, (Canvas.GetTop(CropBox) - bounds.Y) / bounds.Height));
        double width = Math.Max(0, Math.Min(1 - left, CropBox.Width / bounds.Width));
        double height = Math.Max(0, Math.Min(1 - top, CropBox.Height / bounds.Height));
        CropBox.Tag = new CropRect(left, top, width, height);
        _selectionTouched = true;
    }

    /// <summary>Shows the whole photo while editing, and only the crop otherwise.</summary>
    private void ApplyCropTransform()
    {
        // A default CropRect has zero size, which SetCropTransform treats as no crop; while
        // editing, the whole photo is shown.
        SetCropTransform(1, 0, 0, _mode is EditMode.None && CropBox.Tag is CropRect crop ? crop : default);
    }

    /// <summary>Scales the cropped part of the photo to fill the image's box and clips the rest away.</summary>
    private void SetCropTransform(double scale, double translateX, double translateY, CropRect crop = default)
    {
        // The scale is about the image's centre, so translating by the crop centre's offset times
        // the scale brings the crop to the middle.
        double width = Img.ActualWidth;
        double height = Img.ActualHeight;
        CropXform.CenterX = width / 2;
        CropXform.CenterY = height / 2;
        // Without a usable crop or image size, the plain scale and offset are applied and the clip
        // is removed.
        if (crop.Width <= 0 || crop.Height <= 0 || width <= 0 || height <= 0)
        {
            CropXform.ScaleX = scale;
            CropXform.ScaleY = scale;
            CropXform.TranslateX = translateX;
            CropXform.TranslateY = translateY;
            Img.Clip = null;
            return;
        }
        // Takes the smaller fill factor so the crop fits both ways: a crop 0.5 wide and 0.25 high
        // gives min(2, 4) = 2.
        double fit = Math.Min(1 / crop.Width, 1 / crop.Height) * scale;
        // Offset of the crop's centre from the image centre; on a 400×300 image, a crop at
        // (0.25,0.1) sized 0.5×0.25 gives offsets 0 and −82.5, so TranslateY becomes 165.
        double offsetX = (crop.X + crop.Width / 2 - 0.5) * width;
        double offsetY = (crop.Y + crop.Height / 2 - 0.5) * height;
        CropXform.ScaleX = fit;
        CropXform.ScaleY = fit;
        CropXform.TranslateX = -offsetX * fit + translateX;
        CropXform.TranslateY = -offsetY * fit + translateY;
        // The clip is in the image's own coordinates, so the render transform scales and moves it
        // with the photo.
        Img.Clip = new RectangleGeometry
        {
            Rect = new Rect(crop.X * width, crop.Y * height, crop.Width * width, crop.Height * height)
        };
    }

    private void LayoutOverlay()
    {
        double width = Viewport.ActualWidth;
        double height = Viewport.ActualHeight;
        if (width <= 0 || height <= 0)
            return;
        double left = Canvas.GetLeft(CropBox);
        double top = Canvas.GetTop(CropBox);
        double right = left + CropBox.Width;
        double bottom = top + CropBox.Height;
        double midX = (left + right) / 2;
        double midY = (top + bottom) / 2;

        // Top and bottom masks run the full width; the side masks span only the box's height, so
        // the four tile around the box without overlapping.
        Place(MaskTop, 0, 0, width, top);
        Place(MaskBottom, 0, bottom, width, height - bottom);
        Place(MaskLeft, 0, top, left, bottom - top);
        Place(MaskRight, right, top, width - right, bottom - top);

        // Grips are centred on the four corners and the four edge midpoints.
        PlaceGrip(GripTopLeft, left, top);
        PlaceGrip(GripTop, midX, top);
        PlaceGrip(GripTopRight, right, top);
        PlaceGrip(GripRight, right, midY);
        PlaceGrip(GripBottomRight, right, bottom);
        PlaceGrip(GripBottom, midX, bottom);
        PlaceGrip(GripBottomLeft, left, bottom);
        PlaceGrip(GripLeft, left, midY);
    }

    private static void Place(FrameworkElement element, double x, double y, double width, double height)
    {
        Canvas.SetLeft(element, x);
        Canvas.SetTop(element, y);
        // Negative sizes become 0, which happens for a mask when the box touches the viewport's
        // edge.
        element.Width = Math.Max(0, width);
        element.Height = Math.Max(0, height);
    }

    /// <summary>
    /// Centres the grip using its own size.
    /// </summary>
    private static void PlaceGrip(FrameworkElement grip, double centreX, double centreY)
    {
        Canvas.SetLeft(grip, centreX - grip.Width / 2);
        Canvas.SetTop(grip, centreY - grip.Height / 2);
    }

    #endregion

    #region photo correction

    /// <summary>What the rotation adds up to: the quarter turns plus the straightening.</summary>
    private double TotalRotation => _quarterTurns * 90 + _pendingRotation;

    private void OnRotateLeft(object sender, RoutedEventArgs e)
    {
        TurnQuarter(-1);
    }

    private void OnRotateRight(object sender, RoutedEventArgs e)
    {
        TurnQuarter(1);
    }

    private void TurnQuarter(int direction)
    {
        // C# % keeps the sign, so adding 4 keeps the result in 0..3: 0 turned left gives −1 % 4 =
        // −1, then (−1 + 4) % 4 = 3.
        _quarterTurns = ((_quarterTurns + direction) % 4 + 4) % 4;
        ApplyRotationPreview();
    }

    private void OnStartRotate(object sender, RoutedEventArgs e)
    {
        ResetView();
        // The mode must be Rotate before ApplyRotationPreview, which shows rotation only in that
        // mode.
        _mode = EditMode.Rotate;
        ApplyCropTransform();
        UpdateManipulationMode();
        UpdateControlButtons();
        UpdateRotationLabel();
        ApplyRotationPreview();
        BuildRotateGrid();
    }

    private void OnStartPerspective(object sender, RoutedEventArgs e)
    {
        ResetView();
        _mode = EditMode.Perspective;
        // An existing quad is kept; otherwise the corners start at the photo's four corners.
        _quadNorm ??= new Quad(
            new ImagePoint(0, 0),
            new ImagePoint(1, 0),
            new ImagePoint(1, 1),
            new ImagePoint(0, 1));
        _quadGrab = -1;
        ApplyCropTransform();
        ApplyRotationPreview();
        UpdateManipulationMode();
        UpdateControlButtons();
        LayoutQuadOverlay();
    }

    /// <summary>Draws the straightening guide lines over the viewport.</summary>
    private void BuildRotateGrid()
    {
        // The grid belongs to the viewport, not the photo, so its lines stay level while the photo
        // turns. An 800-wide viewport gets 21 vertical lines, the first at 37.8.
        RotateGrid.Children.Clear();
        double width = Viewport.ActualWidth;
        double height = Viewport.ActualHeight;
        if (width <= 0 || height <= 0)
            return;
        var brush = new SolidColorBrush(ColorHelper.FromArgb(0x60, 0xFF, 0xFF, 0xFF));
        for (double x = GridPitchEpx; x < width; x += GridPitchEpx)
            RotateGrid.Children.Add(new Line { X1 = x, Y1 = 0, X2 = x, Y2 = height, Stroke = brush, StrokeThickness = 1 });
        for (double y = GridPitchEpx; y < height; y += GridPitchEpx)
            RotateGrid.Children.Add(new Line { X1 = 0, Y1 = y, X2 = width, Y2 = y, Stroke = brush, StrokeThickness = 1 });
    }

    private void OnRotationChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        _pendingRotation = e.NewValue;
        UpdateRotationLabel();
        ApplyRotationPreview();
    }

    private void UpdateRotationLabel()
    {
        if (RotationValue is null)
            return;
        double value = _pendingRotation;
        // Values that would round to zero print as 0° rather than as −0.0°.
        RotationValue.Text = Math.Abs(value) < 0.05 ? "0°" : $"{value:0.0}°";
    }

    /// <summary>Turns the photo on screen while the rotation is being chosen.</summary>
    private void ApplyRotationPreview()
    {
        // Named elements are null until InitializeComponent assigns them, and slider events can
        // run during it.
        if (CropXform is null)
            return;
        CropXform.Rotation = _mode is EditMode.Rotate ? TotalRotation : 0;
    }

    private void OnApplyCorrection(object sender, RoutedEventArgs e)
    {
        // Only the three correction modes have anything to apply.
        if (_mode is not (EditMode.Rotate or EditMode.Perspective or EditMode.Erase))
            return;

        // Maps a viewport point to photo pixels: with the photo shown at (50,20) sized 400×300 and
        // a natural size of 4000×3000, (250,170) becomes (2000,1500).
        Func<Point, ImagePoint> toImage = p =>
        {
            Rect bounds = Img.TransformToVisual(Viewport).TransformBounds(new Rect(0, 0, Img.ActualWidth, Img.ActualHeight));
            return new ImagePoint(
                (p.X - bounds.X) / bounds.Width * _naturalSize.Width,
                (p.Y - bounds.Y) / bounds.Height * _naturalSize.Height);
        };

        // Built before the state below is cleared, since clearing destroys the strokes and the
        // quad. Only the current mode's part is filled. The perspective quad is passed still
        // normalised, while erase points are in pixels.
        var request = new PhotoEditRequest(
            RotationDegrees: _mode is EditMode.Rotate ? TotalRotation : 0,
            Perspective: _mode is EditMode.Perspective ? _quadNorm : null,
            Erase: _mode is EditMode.Erase
                ? _eraseStrokes.Select(stroke => new EraseMark(
                    stroke.Points.Select(toImage).ToList(),
                    (toImage(new Point(stroke.Width, 0)).X - toImage(new Point(0, 0)).X) / 2)).ToList()
                : new List<EraseMark>());

        _quarterTurns = 0;
        _pendingRotation = 0;
        RotationSlider.Value = 0;
        _quadNorm = null;
        _eraseStrokes.Clear();
        EraseOverlay.Children.Clear();
        // The mode is left before the event is raised, so a handler sees the control back in
        // viewing mode.
        _correctionsApplied = true;
        ExitCropMode();
        CorrectionRequested?.Invoke(this, request);
    }

    /// <summary>
    /// Hit-tests against _quad, the corners' current viewport positions.
    /// </summary>
    private void OnQuadPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (_mode is not EditMode.Perspective)
            return;
        Point p = e.GetCurrentPoint(Viewport).Position;
        ImagePoint[] corners = { _quad.TopLeft, _quad.TopRight, _quad.BottomRight, _quad.BottomLeft };
        // The nearest corner within 44 pixels wins; because the test is <=, a later corner at an
        // equal distance replaces an earlier one.
        double best = CornerGrabRadius;
        _quadGrab = -1;
        for (int i = 0; i < corners.Length; i++)
        {
            double dx = p.X - corners[i].X;
            double dy = p.Y - corners[i].Y;
            double distance = Math.Sqrt(dx * dx + dy * dy);
            if (distance <= best)
            {
                best = distance;
                _quadGrab = i;
            }
        }
        // A miss is left unhandled and the pointer is not captured.
        if (_quadGrab < 0)
            return;
        QuadOverlay.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void OnQuadPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (_quadGrab < 0 || _quadNorm is not Quad norm)
            return;
        Rect bounds = Img.TransformToVisual(Viewport).TransformBounds(new Rect(0, 0, Img.ActualWidth, Img.ActualHeight));
        if (bounds.Width <= 0 || bounds.Height <= 0)
            return;
        Point p = e.GetCurrentPoint(Viewport).Position;
        // The dragged corner is normalised and clamped to 0..1, so it can't leave the photo.
        var corner = new ImagePoint(
            Math.Max(0, Math.Min(1, (p.X - bounds.X) / bounds.Width)),
            Math.Max(0, Math.Min(1, (p.Y - bounds.Y) / bounds.Height)));
        // The index order matches the corners array in OnQuadPointerPressed.
        _quadNorm = _quadGrab switch
        {
            0 => norm with { TopLeft = corner },
            1 => norm with { TopRight = corner },
            2 => norm with { BottomRight = corner },
            _ => norm with { BottomLeft = corner },
        };
        LayoutQuadOverlay();
        e.Handled = true;
    }

    private void OnQuadPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (_quadGrab < 0)
            return;
        _quadGrab = -1;
        QuadOverlay.ReleasePointerCapture(e.Pointer);
        e.Handled = true;
    }

    private void LayoutQuadOverlay()
    {
        // Nothing is drawn until perspective mode has created a quad.
        if (_quadNorm is not Quad norm)
            return;
        Rect bounds = Img.TransformToVisual(Viewport).TransformBounds(new Rect(0, 0, Img.ActualWidth, Img.ActualHeight));
        if (bounds.Width <= 0 || bounds.Height <= 0)
            return;

        ImagePoint ToViewport(ImagePoint p) => new(bounds.X + p.X * bounds.Width, bounds.Y + p.Y * bounds.Height);

        // Refreshed here so presses hit-test against where the corners are drawn now.
        _quad = new Quad(
            ToViewport(norm.TopLeft),
            ToViewport(norm.TopRight),
            ToViewport(norm.BottomRight),
            ToViewport(norm.BottomLeft));

        QuadOutline.Points = new PointCollection
        {
            new Point(_quad.TopLeft.X, _quad.TopLeft.Y),
            new Point(_quad.TopRight.X, _quad.TopRight.Y),
            new Point(_quad.BottomRight.X, _quad.BottomRight.Y),
            new Point(_quad.BottomLeft.X, _quad.BottomLeft.Y),
        };
        PlaceGrip(QuadCorner0, _quad.TopLeft.X, _quad.TopLeft.Y);
        PlaceGrip(QuadCorner1, _quad.TopRight.X, _quad.TopRight.Y);
        PlaceGrip(QuadCorner2, _quad.BottomRight.X, _quad.BottomRight.Y);
        PlaceGrip(QuadCorner3, _quad.BottomLeft.X, _quad.BottomLeft.Y);
    }

    private void OnStartErase(object sender, RoutedEventArgs e)
    {
        ResetView();
        _mode = EditMode.Erase;
        // Each erase session starts with no marks.
        _eraseStrokes.Clear();
        _eraseCurrent = null;
        EraseOverlay.Children.Clear();
        ApplyCropTransform();
        ApplyRotationPreview();
        UpdateManipulationMode();
        UpdateBrushLabel();
        UpdateControlButtons();
    }

    private void OnBrushSizeChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        UpdateBrushLabel();
    }

    private void UpdateBrushLabel()
    {
        if (BrushValue is null || BrushSlider is null)
            return;
        BrushValue.Text = $"{BrushSlider.Value:0}";
    }

    private void OnUndoStroke(object sender, RoutedEventArgs e)
    {
        if (_eraseStrokes.Count == 0)
            return;
        // Removes the newest committed stroke, then redraws and updates the undo button's enabled
        // state.
        _eraseStrokes.RemoveAt(_eraseStrokes.Count - 1);
        LayoutEraseOverlay();
        UpdateControlButtons();
    }

    private void OnErasePointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (_mode is not EditMode.Erase)
            return;
        Point point = e.GetCurrentPoint(Viewport).Position;
        _erasing = true;
        // The brush width is fixed at the press, so moving the slider mid-stroke doesn't change
        // this stroke.
        _eraseCurrent = new EraseStrokeVp(new List<Point> { point }, BrushSlider.Value);
        // A dot shows at once, before any movement.
        AddEraseShape(_eraseCurrent);
        EraseOverlay.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void OnErasePointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_erasing || _eraseCurrent is null)
            return;
        // Each move appends a point and rebuilds every mark through LayoutEraseOverlay.
        _eraseCurrent.Points.Add(e.GetCurrentPoint(Viewport).Position);
        LayoutEraseOverlay();
        e.Handled = true;
    }

    private void OnErasePointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!_erasing)
            return;
        _erasing = false;
        EraseOverlay.ReleasePointerCapture(e.Pointer);
        // The stroke joins the undoable list only on release.
        if (_eraseCurrent is not null)
            _eraseStrokes.Add(_eraseCurrent);
        _eraseCurrent = null;
        UpdateControlButtons();
        e.Handled = true;
    }

    /// <summary>Redraws every erase mark, including the one being drawn.</summary>
    private void LayoutEraseOverlay()
    {
        // Rebuilds every shape from the stroke lists, so removing a stroke is just a redraw.
        EraseOverlay.Children.Clear();
        foreach (EraseStrokeVp stroke in _eraseStrokes)
            AddEraseShape(stroke);
        if (_eraseCurrent is not null)
            AddEraseShape(_eraseCurrent);
    }

    /// <summary>
    /// A new brush is made on each access.
    /// </summary>
    private static Brush ErasePreviewBrush => new SolidColorBrush(Colors.White);

    private void AddEraseShape(EraseStrokeVp stroke)
    {
        if (stroke.Points.Count == 0)
            return;
        // A single point has no segment to stroke, so it is drawn as a filled circle of the brush
        // diameter.
        if (stroke.Points.Count == 1)
        {
            var dot = new Ellipse { Fill = ErasePreviewBrush };
            Point centre = stroke.Points[0];
            Place(dot, centre.X - stroke.Width / 2, centre.Y - stroke.Width / 2, stroke.Width, stroke.Width);
            EraseOverlay.Children.Add(dot);
            return;
        }
        var points = new PointCollection();
        foreach (Point point in stroke.Points)
            points.Add(point);
        // Round caps and joins make the ends and bends match the dot's shape.
        EraseOverlay.Children.Add(new Polyline
        {
            Points = points,
            Stroke = ErasePreviewBrush,
            StrokeThickness = stroke.Width,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
        });
    }

    #endregion

    #region toolbar

    /// <summary>
    /// Derives every toolbar button's visibility, and each overlay's and panel's, from _mode,
    /// CropOnly, the crop and correction flags and the stroke count; it must run after any of them
    /// changes.
    /// </summary>
    private void UpdateControlButtons()
    {
        static Visibility Show(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;
        bool viewing = _mode is EditMode.None;

        // In crop-only mode, zooming and the correction tools are hidden, but reset still shows
        // while viewing.
        ZoomOutButton.Visibility = Show(viewing && !CropOnly);
        ZoomInButton.Visibility = Show(viewing && !CropOnly);
        ResetButton.Visibility = Show(viewing);
        CropButton.Visibility = Show(IsCropTool && (viewing || _mode is EditMode.Crop));
        RotateButton.Visibility = Show(viewing && !CropOnly);
        PerspectiveButton.Visibility = Show(viewing && !CropOnly);
        EraseButton.Visibility = Show(viewing && !CropOnly);
        // Undo appears only while viewing, and only when there is a crop or an applied correction
        // to undo.
        UndoCropButton.Visibility = Show(viewing && (HasCrop || _correctionsApplied));
        ApplyCropButton.Visibility = Show(_mode is EditMode.Crop);
        ApplyCorrectionButton.Visibility = Show(_mode is EditMode.Rotate or EditMode.Perspective or EditMode.Erase);
        UndoStrokeButton.Visibility = Show(_mode is EditMode.Erase);
        // Enabled only when there is a committed stroke.
        UndoStrokeButton.IsEnabled = _eraseStrokes.Count > 0;
        // Cancel is available in every edit mode.
        CancelCropButton.Visibility = Show(!viewing);

        CropOverlay.Visibility = Show(_mode is EditMode.Crop);
        QuadOverlay.Visibility = Show(_mode is EditMode.Perspective);
        RotateGrid.Visibility = Show(_mode is EditMode.Rotate);
        RotatePanel.Visibility = Show(_mode is EditMode.Rotate);
        EraseOverlay.Visibility = Show(_mode is EditMode.Erase);
        ErasePanel.Visibility = Show(_mode is EditMode.Erase);

        // The same button starts cropping and finishes it, so its tooltip follows the mode.
        ToolTipService.SetToolTip(CropButton, _mode is EditMode.Crop ? "Finish cropping" : "Crop the photo");
    }

    #endregion
}
