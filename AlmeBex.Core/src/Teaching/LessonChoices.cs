namespace AlmeBex.Core.Teaching;

/// <summary>
/// The composer's lesson dropdowns, as pure data.
/// </summary>
public static class LessonChoices
{
}
