using Microsoft.UI.Xaml;

namespace AlmeBex.Services;

/// <summary>
/// Hard requirement: render with ink dark enough to read on paper, regardless of the
/// device theme. Sets only <c>RequestedTheme</c> and <c>PaletteOverride</c> for the
/// scope and restores both.
/// </summary>
internal static class PrintTheme
{
    /// <summary>
    /// Holds the root's previous theme and palette flag. Dispose puts both back, only once.
    /// </summary>
    private sealed class Scope : IDisposable
    {
        private readonly FrameworkElement _root;
        private readonly ElementTheme _previous;
        private readonly bool _previousPalette;
        private bool _restored;

        public Scope(FrameworkElement root, ElementTheme previous, bool previousPalette)
        {
            _root = root;
            _previous = previous;
            _previousPalette = previousPalette;
        }

        public void Dispose()
        {
            if (_restored)
                return;
            _restored = true;
            _root.RequestedTheme = _previous;
            _root.PaletteOverride = _previousPalette;
        }
    }
}
