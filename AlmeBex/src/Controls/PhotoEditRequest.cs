using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using AlmeBex.Core.Imaging;
using Windows.Foundation;
using Ellipse = Microsoft.UI.Xaml.Shapes.Ellipse;
using Line = Microsoft.UI.Xaml.Shapes.Line;

namespace AlmeBex.Controls;

/// <summary>
/// What to do to one page: crop (the quad), rotate, heal.
/// </summary>
public sealed record PhotoEditRequest(
    Quad? Perspective, double RotationDegrees, IReadOnlyList<EraseMark>? Erase = null);
