using Windows.ApplicationModel.Resources;

namespace AlmeBex.Localization;

public static class Loc
{
    /// <summary>
    /// The loader is created on first access and then reused through the property's backing field.
    /// </summary>
    private static ResourceLoader Loader => field ??= new ResourceLoader();

    /// <summary>The resource text for <paramref name="key"/>; empty when there is none.</summary>
    public static string Get(string key) => Loader.GetString(key);
}
