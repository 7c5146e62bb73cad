namespace AlmeBex.Core.Spelling;

/// <summary>
/// The rules of picking up to <see cref="MaxPhotos"/> school test photos,
/// testable with no file dialog.
/// </summary>
public static class SchoolTestPhotos
{
    /// <summary>
    /// How many photos one practice may use.
    /// </summary>
    public const int MaxPhotos = 6;
}
