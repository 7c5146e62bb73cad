namespace AlmeBex.Views;

/// <summary>The two width states of the responsive pages.</summary>
public static class LayoutStateConstants
{
    public const string WideState = "Wide";
    public const string NarrowState = "Narrow";
}

public static class LayoutStateResolver
{
    /// <summary>
    /// Picks the wide state from <paramref name="wideMinWidth"/> up, applies it through
    /// <paramref name="goToState"/> only when it differs from <paramref name="current"/>, and returns it.
    /// </summary>
    public static string Apply(double width, string current, string wideState, string narrowState, double wideMinWidth, Action<string> goToState)
    {
        var state = width >= wideMinWidth ? wideState : narrowState;
        if (state != current) goToState(state);
        return state;
    }
}
