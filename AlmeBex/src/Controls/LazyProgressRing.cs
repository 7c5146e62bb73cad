namespace AlmeBex.Controls;

public sealed partial class LazyProgressRing
{
    private const double SpinnerSize = 32;

    /// <summary>
    /// Builds the ring after the page has drawn, and drops it when inactive. The generation makes
    /// a build queued before a later change do nothing.
    /// </summary>
    private void OnIsActiveChangedPartial(object newValue, object oldValue)
    {
        _generation++;
        if (newValue is true)
        {
            if (!Resources.ContainsKey("ProgrammaticSpinnerSize"))
                Resources["ProgrammaticSpinnerSize"] = SpinnerSize;
            BuildRing(_generation);
        }
        else
        {
            Content = null;
        }
    }
}
