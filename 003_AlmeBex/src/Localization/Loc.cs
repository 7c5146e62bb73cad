using Windows.ApplicationModel.Resources;

namespace AlmeBex.Localization;

public static class Loc
{
    /// <summary>
    /// The loader is created on first access and then reused through the property's backing field.
    /// </summary>
    private static ResourceLoader Loader => field ??= new ResourceLoader();
}
